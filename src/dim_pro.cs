using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// Attached to a transaction's failure options so that warnings raised while dimensions are
    /// created do not interrupt the user.
    /// </summary>
    internal class DimProFailureSuppressor : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (var fm in a.GetFailureMessages())
            {
                DimProActions.Log($"DimProFailureSuppressor: {fm.GetSeverity()} — {fm.GetDescriptionText()}");
                // Only warnings are deleted; errors are logged but left in place, so they still
                // reach the normal failure handling after Continue.
                if (fm.GetSeverity() == FailureSeverity.Warning)
                    a.DeleteWarning(fm);
            }
            return FailureProcessingResult.Continue;
        }
    }

    internal class DimProCategoryFilter : ISelectionFilter
    {
        private readonly Document _doc;
        private readonly HashSet<int> _catIds;
        public DimProCategoryFilter(Document doc, HashSet<int> catIds)
        {
            _doc    = doc;
            _catIds = catIds;
        }

        /// <summary>
        /// Elements without a category, such as some internal or view-specific objects, never pass,
        /// even if the id set is empty.
        /// </summary>
        public bool AllowElement(Element elem)
            => elem?.Category != null
            && _catIds.Contains((int)Util.EidVal(elem.Category.Id));

        public bool AllowReference(Reference r, XYZ pt)
        {
            try
            {
                // If the reference points into a linked document, resolve
                // the linked element's category from that document — do NOT
                // re-query the host doc by the linked ElementId.
                if (_doc.GetElement(r) is RevitLinkInstance linkInstance)
                {
                    // A link instance may have no loaded document (the link is unloaded), so there
                    // is nothing to read a category from and the reference is refused.
                    var linkDoc = linkInstance.GetLinkDocument();
                    if (linkDoc == null) return false;
                    var linkedElem = linkDoc.GetElement(r.LinkedElementId);
                    return linkedElem?.Category != null
                        && _catIds.Contains((int)Util.EidVal(linkedElem.Category.Id));
                }

                // Native host reference — r.ElementId is a valid host id here.
                var elem = _doc.GetElement(r.ElementId);
                return elem?.Category != null
                    && _catIds.Contains((int)Util.EidVal(elem.Category.Id));
            }
            catch { return false; }
        }
    }

    internal class DimProAnyElementFilter : ISelectionFilter
    {
        /// <summary>
        /// Accepts every non-null element; AllowReference accepts everything, so faces and edges
        /// inside links are pickable too.
        /// </summary>
        public bool AllowElement(Element elem) => elem != null;
        public bool AllowReference(Reference r, XYZ pt) => true;
    }

    /// <summary>
    /// Broad selection filter that accepts any non-null element and any
    /// reference. Kept separate from <see cref="DimProAnyElementFilter"/>.
    /// </summary>
    internal class DimPlacementFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem != null;

        public bool AllowReference(Reference r, XYZ pt) => true;
    }
}
