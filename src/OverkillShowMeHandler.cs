using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>Shows the queued redundant elements: 3D ones isolated in the "DRABEBEX Overkill"
    /// 3D view, 2D ones selected in the view that holds them.</summary>
    public class OverkillShowMeHandler : IExternalEventHandler
    {
        private const string ViewName = "DRABEBEX Overkill";
        private List<OverkillPair> _pending = new List<OverkillPair>();

        public void SetPending(List<OverkillPair> pairs) { _pending = pairs ?? new List<OverkillPair>(); }

        public void Execute(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc.Document;
            // Pairs whose redundant element no longer exists are dropped before they are split
            // into 3D and 2D.
            var live = _pending.Where(p => doc.GetElement(p.RedundantId) != null).ToList();
            var ids3d = live.Where(p => p.Is3D).Select(p => p.RedundantId).ToList();
            var ids2d = live.Where(p => !p.Is3D).ToList();
            if (ids3d.Count > 0)
            {
                var v3 = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.Name == ViewName);
                using (var t = new Transaction(doc, "DRABEBEX – Overkill Show Me"))
                {
                    t.Start();
                    if (v3 == null)
                    {
                        // The first 3D view family type found is used. With none, no view is made
                        // and the 3D elements are only selected.
                        var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        if (vft != null) { v3 = View3D.CreateIsometric(doc, vft.Id); v3.Name = ViewName; }
                    }
                    // Temporary isolation, so the view's saved visibility settings stay unchanged.
                    if (v3 != null) v3.IsolateElementsTemporary(ids3d);
                    t.Commit();
                }
                // Requested after the commit, so a view created above already exists in the
                // document.
                if (v3 != null) uiDoc.RequestViewChange(v3);
            }
            // 2D elements: each containing view is opened, the first one last so it ends up active.
            var views = ids2d.Select(p => p.ViewId).Where(id => id != null && id != ElementId.InvalidElementId).Distinct().ToList();
            foreach (var vid in views.AsEnumerable().Reverse())
                if (doc.GetElement(vid) is View v) uiDoc.RequestViewChange(v);
            // One selection holds both the 3D and the 2D redundant elements. It is set after the
            // view requests.
            uiDoc.Selection.SetElementIds(ids3d.Concat(ids2d.Select(p => p.RedundantId)).ToList());
        }

        public string GetName() => "DRABEBEX Overkill Show Me";
    }
}
