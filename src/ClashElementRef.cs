using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// A pairable clash element: either an element in the active host document,
    /// or an element inside a loaded Revit link instance (with its file and the
    /// link-to-host transform).
    /// </summary>
    public class ClashElementRef
    {
        public Element           Elem;
        public Document          SourceDoc;      // the document containing Elem (host or linked)
        public RevitLinkInstance LinkInstance;   // null when the element lives in the host
        public Transform         XForm;          // maps SourceDoc coordinates into the host; identity for host elements
        /// <summary>
        /// Refreshed keeps Uid unchanged, so the fresh copy still matches the original ref.
        /// </summary>
        public int               Uid;            // unique across all refs

        public bool   IsLink   => LinkInstance != null;
        public string LinkName => LinkInstance?.Name ?? "";

        /// <summary>
        /// The underlying Element can go stale if the owning document is
        /// closed/reloaded mid-run. Returns a copy holding a fresh Element from
        /// SourceDoc, or null if it is no longer valid.
        /// </summary>
        public ClashElementRef Refreshed()
        {
            // Any exception, such as one from a closed document, is treated the same as a deleted
            // element: the method returns null.
            try
            {
                // The copy reuses the old Id, link instance and transform. Only Elem is fetched
                // again, and a null SourceDoc gives null.
                var fresh = SourceDoc?.GetElement(Elem.Id);
                if (fresh == null) return null;
                return new ClashElementRef
                {
                    Elem          = fresh,
                    SourceDoc     = SourceDoc,
                    LinkInstance  = LinkInstance,
                    XForm         = XForm,
                    Uid           = Uid
                };
            }
            catch { return null; }
        }
    }
}
