/*
 * Turns a clashing pair into display strings (category, family, type and link name for each side)
 * while keeping the original references in RefA and RefB.
 */
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    public class ClashInfo
    {
        internal ClashElementRef RefA;
        internal ClashElementRef RefB;

        public string CategoryA;
        public string FamilyA;
        public string TypeA;
        public string LinkA;
        public string CategoryB;
        public string FamilyB;
        public string TypeB;
        public string LinkB;

        public static ClashInfo Build(ClashElementRef refA, ClashElementRef refB)
        {
            var info = new ClashInfo { RefA = refA, RefB = refB };
            Describe(refA, out info.CategoryA, out info.FamilyA, out info.TypeA, out info.LinkA);
            Describe(refB, out info.CategoryB, out info.FamilyB, out info.TypeB, out info.LinkB);
            return info;
        }

        static void Describe(ClashElementRef r,
            out string cat, out string fam, out string typ, out string link)
        {
            // Fields start as "-" so a null element or failed lookup still gives printable values;
            // the link name is empty for host elements.
            cat = "-"; fam = "-"; typ = "-";
            link = r.IsLink ? r.LinkName : "";
            Element el = r.Elem;
            Document srcDoc = r.SourceDoc;
            if (el == null) return;

            cat = el.Category?.Name ?? "-";

            // Family/type lookup must use the element's own document (link or host)
            try
            {
                // The type id belongs to the element's own document; if SourceDoc is null, the
                // exception is caught and the type becomes the element name.
                ElementType et = srcDoc.GetElement(el.GetTypeId()) as ElementType;
                if (et != null)
                {
                    fam = string.IsNullOrEmpty(et.FamilyName) ? "-" : et.FamilyName;
                    // An unnamed type falls back to the element's own name.
                    string name = string.IsNullOrEmpty(et.Name) ? el.Name : et.Name;
                    typ = name ?? "-";
                }
                else
                {
                    typ = el.Name ?? "-";
                }
            }
            catch { typ = el.Name ?? "-"; }
        }
    }
}
