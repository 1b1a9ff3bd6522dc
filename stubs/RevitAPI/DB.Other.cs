// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The smaller DB namespaces: plumbing, mechanical, structure, architecture, visual.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { public Pipe(Document d) : base(d) { } }
}
namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement { public Space(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_MEPSpaces); } public bool IsPointInSpace(XYZ p) => Inside(p); }
    public class Duct : MEPCurve { public Duct(Document d) : base(d) { } }
    /// <summary>An HVAC zone: a group of spaces.</summary>
    public class Zone : Element { public Zone(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_HVAC_Zones); } public List<Space> Spaces { get; } = new List<Space>(); }
}
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
    public class Rebar : Element { public Rebar(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Rebar); } internal ElementId Host = ElementId.InvalidElementId; public ElementId GetHostId() => Host; }
}
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { public Room(Document d) : base(d) { _category = d.Cat(BuiltInCategory.OST_Rooms); } public bool IsPointInRoom(XYZ p) => Inside(p); }
}
namespace Autodesk.Revit.DB.Visual
{
    public class Asset { }
}
