using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>Deletes the redundant element of each pair the Overkill dialog queued.</summary>
    public class OverkillDeleteHandler : IExternalEventHandler
    {
        private List<OverkillPair> _pending = new List<OverkillPair>();

        public void SetPendingDeletes(List<OverkillPair> pairs) { _pending = pairs ?? new List<OverkillPair>(); }

        public void Execute(UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            // A redundant element that is already gone (deleted by an earlier pair) is skipped.
            var ids = _pending.Select(p => p.RedundantId).Where(id => id != null && doc.GetElement(id) != null).Distinct().ToList();
            _pending = new List<OverkillPair>();
            if (ids.Count == 0) return;
            int deleted = 0;
            using (var t = new Transaction(doc, "DRABEBEX – Overkill"))
            {
                t.Start();
                foreach (var id in ids)
                {
                    try { if (doc.GetElement(id) != null) { doc.Delete(id); deleted++; } } catch { }
                }
                t.Commit();
            }
            DrabebexMsg.Task("Overkill", $"Deleted: {deleted}");
        }

        public string GetName() => "DRABEBEX Overkill Delete";
    }
}
