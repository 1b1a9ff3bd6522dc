// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Dynamic model updaters: registered updaters run when a transaction commits elements that
// pass one of their triggers, inside that transaction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps registered updaters and their filter-and-change-type triggers in a static list. When a
    /// transaction ends, Run gathers, for each updater, the added, modified and deleted ids its
    /// triggers pass. It drops modified ids already counted as added, and calls Execute once if any
    /// ids remain.
    /// </summary>
    public class AddInId { public AddInId(Guid g) { Guid = g; } public Guid Guid { get; } public Guid GetGUID() => Guid; }

    public class UpdaterId : IEquatable<UpdaterId>
    {
        public UpdaterId(AddInId addIn, Guid g) { AddInId = addIn; Guid = g; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
        public bool Equals(UpdaterId o) => o is not null && o.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as UpdaterId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum ChangePriority { Annotations, FloorsRoofsStructuralWalls, FreeFormElements, GridsLevelsReferencePlanes, MEPAccessoriesFittingsSegmentsWires, MEPCalculations, MEPFixtures, MEPSystems, Connections, DoorsOpeningsWindows, InteriorWalls, Rebar, RoomsSpacesZones, Structure, Views }

    /// <summary>What kind of change fires a trigger.</summary>
    public class ChangeType
    {
        internal enum K { Addition, Deletion, Geometry, Any, Parameter }
        internal K Kind; internal ElementId Param;
        private ChangeType(K k) { Kind = k; }
        internal static ChangeType Of(K k) => new ChangeType(k);
        internal static ChangeType OfParameter(ElementId p) => new ChangeType(K.Parameter) { Param = p };
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Of(ChangeType.K.Addition);
        public static ChangeType GetChangeTypeElementDeletion() => ChangeType.Of(ChangeType.K.Deletion);
        public static ChangeType GetChangeTypeGeometry() => ChangeType.Of(ChangeType.K.Geometry);
        public static ChangeType GetChangeTypeAny() => ChangeType.Of(ChangeType.K.Any);
        public static ChangeType GetChangeTypeParameter(ElementId p) => ChangeType.OfParameter(p);
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document _doc;
        private readonly List<ElementId> _a, _m, _d;
        internal UpdaterData(Document d, List<ElementId> a, List<ElementId> m, List<ElementId> x) { _doc = d; _a = a; _m = m; _d = x; }
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _a.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _m.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _d.ToList();
    }

    public static class UpdaterRegistry
    {
        private sealed class Reg { public IUpdater U; public readonly List<(ElementFilter f, ChangeType t)> Triggers = new(); }
        private static readonly List<Reg> _regs = new List<Reg>();
        public static void RegisterUpdater(IUpdater u) => RegisterUpdater(u, false);
        /// <summary>
        /// isOptional is ignored in this stub, whereas Revit uses it to decide whether a document
        /// edited without the updater present gives a warning.
        /// </summary>
        public static void RegisterUpdater(IUpdater u, bool isOptional)
        {
            if (IsUpdaterRegistered(u.GetUpdaterId())) throw new Exceptions.ArgumentException("The updater is already registered.");
            _regs.Add(new Reg { U = u });
        }
        public static bool IsUpdaterRegistered(UpdaterId id) => _regs.Any(r => r.U.GetUpdaterId().Equals(id));
        public static void UnregisterUpdater(UpdaterId id) => _regs.RemoveAll(r => r.U.GetUpdaterId().Equals(id));
        public static void AddTrigger(UpdaterId id, ElementFilter f, ChangeType t)
        {
            var r = _regs.FirstOrDefault(x => x.U.GetUpdaterId().Equals(id)) ?? throw new Exceptions.ArgumentException("The updater is not registered.");
            r.Triggers.Add((f, t));
        }
        /// <summary>Runs the updaters whose triggers the transaction's changes pass (called before it ends).</summary>
        internal static void Run(Document doc, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted, List<(ElementId id, ElementId param)> paramChanges)
        {
            // Updaters run in registration order here and GetChangePriority is never consulted,
            // whereas Revit orders updater execution by change priority.
            foreach (var r in _regs.ToList())
            {
                var a = new List<ElementId>(); var m = new List<ElementId>(); var d = new List<ElementId>();
                foreach (var (f, t) in r.Triggers)
                {
                    bool Pass(ElementId i) { var e = doc.GetElement(i); return e != null && (f == null || f.PassesElement(e)); }
                    if (t.Kind == ChangeType.K.Addition || t.Kind == ChangeType.K.Any) a.AddRange(added.Where(Pass));
                    if (t.Kind == ChangeType.K.Deletion || t.Kind == ChangeType.K.Any) d.AddRange(deleted);
                    if (t.Kind == ChangeType.K.Geometry || t.Kind == ChangeType.K.Any) m.AddRange(modified.Where(Pass));
                    if (t.Kind == ChangeType.K.Parameter) m.AddRange(paramChanges.Where(p => p.param == t.Param).Select(p => p.id).Where(Pass));
                }
                a = a.Distinct().ToList(); m = m.Distinct().Except(a).ToList(); d = d.Distinct().ToList();
                if (a.Count + m.Count + d.Count > 0) r.U.Execute(new UpdaterData(doc, a, m, d));
            }
        }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly long _c; private readonly bool _inv;
        public ElementCategoryFilter(BuiltInCategory c) : this(c, false) { }
        public ElementCategoryFilter(BuiltInCategory c, bool inverted) { _c = (long)c; _inv = inverted; }
        public override bool PassesElement(Element e) => (e.Category != null && e.Category.Id.Value == _c) != _inv;
    }
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _t;
        public ElementClassFilter(Type t) { _t = t; }
        public override bool PassesElement(Element e) => _t.IsInstanceOfType(e);
    }
    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _f;
        public LogicalOrFilter(IList<ElementFilter> f) { _f = f.ToList(); }
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _f = new List<ElementFilter> { a, b }; }
        public override bool PassesElement(Element e) => _f.Any(x => x.PassesElement(e));
    }
}
