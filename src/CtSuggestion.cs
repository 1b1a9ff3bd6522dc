using System.Globalization;

namespace DRABEBEX
{
    /// <summary>
    /// One cable suggestion shown in the list; Label is also its ToString so list controls show it
    /// directly.
    /// </summary>
    public sealed class CtSuggestion
    {
        public string Src = "";
        public string Panel = "";
        public string Desc = "";
        public string From = "";
        public string To = "";
        public string EarthName = "";

        // What identifies the route itself, independent of the wording of its from/to cells.
        public string SrcKey = "";
        public string PanelKey = "";

        public double Dia = 0;       // cable OD (mm); 0 when not found
        public double Earth = 0;     // earthing-cable OD if one was found

        public string Label
        {
            get
            {
                string d = Desc.Length == 0 ? "(no cable text)" : Desc;
                // The size(s) found for it: the cable's OD + the earthing cable OD, if there is one.
                string found = "";
                // The earthing size shows only alongside a cable size; an earthing OD with no
                // cable OD is not shown.
                if (Dia > 0) found = "    Ø " + Dia.ToString("0.##", CultureInfo.InvariantCulture)
                    + (Earth > 0 ? " / E " + Earth.ToString("0.##", CultureInfo.InvariantCulture) : "");
                else if (Desc.Length > 0) found = "    (no Ø in the catalog)";
                return Src + "  →  " + Panel + "      " + d + found;
            }
        }

        public override string ToString() => Label;
    }
}
