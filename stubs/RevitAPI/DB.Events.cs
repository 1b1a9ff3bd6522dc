// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Document events: raised when a transaction group of changes ends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _doc;
        private readonly List<ElementId> _added, _modified, _deleted;
        internal DocumentChangedEventArgs(Document d, IEnumerable<ElementId> a, IEnumerable<ElementId> m, IEnumerable<ElementId> x)
        { _doc = d; _added = a.Distinct().ToList(); _modified = m.Distinct().Except(_added).ToList(); _deleted = x.Distinct().ToList(); }
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
    }
}
