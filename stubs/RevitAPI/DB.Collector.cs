// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// FilteredElementCollector and the element filters: they really filter the document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesElement(Element e);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter() { }
        public ElementIsElementTypeFilter(bool inverted) { _inverted = inverted; }
        public override bool PassesElement(Element e) => (e is ElementType) != _inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _cats;
        private readonly bool _inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats) : this(cats, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats, bool inverted) { _cats = new HashSet<long>(cats.Select(c => (long)c)); _inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> cats) { _cats = new HashSet<long>(cats.Select(c => c.Value)); }
        public override bool PassesElement(Element e) => (e.Category != null && _cats.Contains(e.Category.Id.Value)) != _inverted;
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _o; private readonly double _tol; private readonly bool _inverted;
        public BoundingBoxIntersectsFilter(Outline o) : this(o, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline o, double tol) : this(o, tol, false) { }
        public BoundingBoxIntersectsFilter(Outline o, bool inverted) : this(o, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline o, double tol, bool inverted) { _o = o; _tol = tol; _inverted = inverted; }
        public override bool PassesElement(Element e)
        {
            var b = e.get_BoundingBox(null);
            if (b == null) return _inverted;
            return _o.Intersects(new Outline(b.Min, b.Max), _tol) != _inverted;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _q;
        /// <summary>
        /// A collector made this way can be enumerated with no filter applied and then yields every
        /// element, types included. Revit throws instead when a collector with no filter is
        /// iterated or extracted.
        /// </summary>
        public FilteredElementCollector(Document doc) { _q = doc.AllElements; }
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            // An id that is not a view leaves view null here, so the collector is simply empty.
            // Revit's constructor throws an ArgumentException for such an id.
            var view = doc.GetElement(viewId) as View;
            _q = doc.AllElements.Where(e => !(e is ElementType) && view != null && view.Shows(e));
        }
        public FilteredElementCollector(Document doc, ICollection<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            _q = doc.AllElements.Where(e => set.Contains(e.Id));
        }
        private FilteredElementCollector Where(Func<Element, bool> f) { _q = _q.Where(f).ToList(); return this; }
        public FilteredElementCollector OfClass(Type t) => Where(e => t.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory c) => Where(e => e.Category != null && e.Category.Id.Value == (long)c);
        public FilteredElementCollector OfCategoryId(ElementId c) => Where(e => e.Category != null && e.Category.Id == c);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter f) => Where(f.PassesElement);
        public FilteredElementCollector IntersectWith(FilteredElementCollector other) { var s = new HashSet<Element>(other._q); return Where(s.Contains); }
        public IList<Element> ToElements() => _q.ToList();
        public ICollection<ElementId> ToElementIds() => _q.Select(e => e.Id).ToList();
        public Element FirstElement() => _q.FirstOrDefault();
        public ElementId FirstElementId() => _q.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _q.Count();
        public IEnumerator<Element> GetEnumerator() => _q.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
