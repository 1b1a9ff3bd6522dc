// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Electrical elements: conduits, cable trays, wires, circuits, panel schedules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve { public Conduit(Document d) : base(d) { } }
    public class ConduitType : MEPCurveType { public ConduitType(Document d) : base(d) { } }
    public class ConduitSizeSettings { }
    public class CableTray : MEPCurve { public CableTray(Document d) : base(d) { } }
    public class CableTrayType : MEPCurveType { public CableTrayType(Document d) : base(d) { } }
    public class Wire : MEPCurve { public Wire(Document d) : base(d) { } }
    public class WireType : ElementType { public WireType(Document d) : base(d) { } }
    public enum WiringType { Arc, Chamfer }
    public class ElectricalSystem : Element { public ElectricalSystem(Document d) : base(d) { } }
    public enum ElectricalSystemType { UndefinedSystemType, PowerCircuit, Data }
    public class PanelScheduleView : TableView { public PanelScheduleView(Document d) : base(d) { } }
    public class PanelScheduleSheetInstance : Element { public PanelScheduleSheetInstance(Document d) : base(d) { } }
}
