// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable { private readonly List<Element> _l = new List<Element>(); public IEnumerator GetEnumerator() => _l.GetEnumerator(); }
    public interface IUpdater { }
    public class UpdaterId { }
    public class UpdaterData { }
    public static class UpdaterRegistry { }
    public class AddInId { }
    public static class LabelUtils { }
    public static class UnitUtils { }
    public static class UnitTypeId { }
}
