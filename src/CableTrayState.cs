using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>
    /// Session-wide state for the cable-tray tabs, plus the per-machine preferences file that backs
    /// most of it.
    /// </summary>
    internal static class CableTrayState
    {
        internal static bool SeparateViews = false;   // "separate view + sheet for each route"

        internal static ElementId PickedEid;
        internal static XYZ PickedP0, PickedP1;   // the picked tray's own end points

        internal static bool Ladder;              // ladder-style drawing
        internal static double AutoMinWidthMm;
        internal static double ForceWidthMm;
        internal static double DrawWidthMm;       // width when drawing your own route (mm)
        internal static bool DrawWholeLayer;      // show the whole cable-tray layer on the plan, not just the route being drawn
        internal static bool ConnectTab;
        internal static double LastWidthMm;

        private static bool _prefsLoaded;

        private static string PrefsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "cable_tray_settings.json");
        }

        // Row tracking: each drawn route's cable and where it sits.
        internal class Saved
        {
            public string Desc;        // cable description as read            e.g. "1x6.0Cu"
            public string From;        // from panel
            public string To;          // to panel
            public string EarthName;   // e.g. "1x6mm Cu Earth"
            public double Dia = 0;     // cable OD  mm
            public double Earth = 0;   // earthing-cable OD  mm
            public int Layer = 1;   // which tray tier on that wall (1 = the first, lowest one)
        }

        /// <summary>
        /// Most newer settings are strings, so a missing or unparsable value falls back to a
        /// default below instead of failing the whole file.
        /// </summary>
        [DataContract]
        internal class Prefs
        {
            [DataMember] public double Gap;
            [DataMember] public double Side;
            [DataMember] public double GapH;
            [DataMember] public double GapV;
            [DataMember] public string Widths;
            [DataMember] public int PerRow;
            [DataMember] public bool Ladder;    // ladder-style drawing
            [DataMember] public bool SeparateViews;   // per-route view + sheet
            [DataMember] public double DrawWidth;   // width when drawing your own route (mm)
            [DataMember] public double DrawHeight;    // height when drawing your own route (mm)
            [DataMember] public double DrawOffset;
            [DataMember] public bool DrawWholeLayer;   // show the whole cable-tray layer on the plan, not just the route being drawn
            [DataMember] public string PlanLabels;   // plan labels for Cable Tray: "ask" / "yes" (always) / "no" (never)
            [DataMember] public string Formation;    // single-core grouping: "trefoil" or "flat"
            [DataMember] public string DrawType;         // cable-tray TYPE to draw with (by name)
            [DataMember] public string ConnectOp;
            [DataMember] public string ConnectRoute;
            [DataMember] public string ConnectElev;    // route height (mm)
            [DataMember] public string ConnectTrayElev;   // (0/1)
            [DataMember] public string ConnectChain;    // "off" / "first" / "prev"
            [DataMember] public string ConnectPreview;    // Connect tab's Preview (0/1)
            [DataMember] public string ConnectAvoid;    // "off"/"over"/"under"
            [DataMember] public string AutoAvoidTray;    // Auto tab: around cable trays — "off"/"over"/"under"
            [DataMember] public string AutoAvoidEquip;   // Auto tab: equipment behaviour — "off"/"over"/"under"/"skip"
            [DataMember] public string AutoClear;         // Auto tab: clearance from cable trays (mm)
            [DataMember] public string AutoSlope;          // Auto tab: equipment-detour slope (deg)
            [DataMember] public string DrawAvoidTray;   // Draw Cable Tray tab: around cable trays — "off"/"over"/"under"
            [DataMember] public string DrawAvoidEquip;  // ...and around equipment — "off"/"over"/"under"/"skip"
            [DataMember] public string DrawClear;        // ...clearance, mm
            [DataMember] public string DrawSlope;         // ...the equipment detour's slope, degrees
            [DataMember] public string DrawPreview;       // Draw Cable Tray tab's preview (0/1)
            [DataMember] public string DrawJoin;         // "Join over .. mm"
            [DataMember] public string DrawReplace;       // (0/1)
            [DataMember] public string DrawArc;          // arc degrees (5-90)
            [DataMember] public string DrawCross;     // "cross" / "over" / "under"
            [DataMember] public string DrawAutoEl;        // (0/1)
            [DataMember] public string DrawAutoElMm;      // extra height (mm)
            [DataMember] public string DrawAutoCut;       // (0/1)
        }

        // Per-route layout bookkeeping, keyed by the drafting view (each one gets its own layout).
        internal sealed class Grid
        {
            public List<double[]> Items = new List<double[]>();  // one entry per drawn route: left, right, bottom, top (mm)
            public int Cols;                                     // how many per row for this view
        }

        /// <summary>Loads this machine's remembered tab settings once.</summary>
        internal static void LoadPrefs()
        {
            // Set before reading, so a broken file is tried once per session and the defaults
            // stay.
            if (_prefsLoaded) return;
            _prefsLoaded = true;
            try
            {
                var path = PrefsPath();
                if (!File.Exists(path)) return;
                Prefs p;
                using (var fs = File.OpenRead(path))
                    p = (Prefs)new DataContractJsonSerializer(typeof(Prefs)).ReadObject(fs);
                if (p == null) return;

                Gap = Math.Max(0, p.Gap);
                Side = Math.Max(0, p.Side);
                if (!string.IsNullOrWhiteSpace(p.Widths)) Widths = p.Widths;
                GapH = Math.Max(0, p.GapH);
                GapV = Math.Max(0, p.GapV);
                PerRow = Math.Max(0, p.PerRow);
                Ladder = p.Ladder;
                SeparateViews = p.SeparateViews;
                // The draw fields are taken only when a height was saved; a zero height means they
                // were never written, so their defaults stay.
                if (p.DrawHeight > 0)
                {
                    DrawWidthMm = Math.Max(0, p.DrawWidth);
                    DrawHeightMm = p.DrawHeight;
                    DrawOffsetMm = p.DrawOffset;
                    DrawWholeLayer = false;     // switched off each time you start
                    DrawTypeName = p.DrawType ?? "";
                }
                if (!string.IsNullOrEmpty(p.ConnectOp)) ConnectOp = p.ConnectOp;
                // Old files may say "straight"; it maps to "hv".
                if (!string.IsNullOrEmpty(p.ConnectRoute)) ConnectRoute = p.ConnectRoute == "straight" ? "hv" : p.ConnectRoute; // "straight" hasn't got its own option any more
                double ce;
                if (!string.IsNullOrEmpty(p.ConnectElev) && double.TryParse(p.ConnectElev, NumberStyles.Float, CultureInfo.InvariantCulture, out ce)) ConnectElevMm = ce;
                ConnectTrayElev = p.ConnectTrayElev == "1";
                ConnectPreview = p.ConnectPreview == "1";
                DrawPreview = p.DrawPreview == "1";
                DrawReplace = p.DrawReplace == "1";
                DrawAutoEl = p.DrawAutoEl == "1";
                DrawAutoCut = false;   // always off, whatever was saved
                // Only 0 or 50-20000 mm is kept; e.g. 30 is dropped and the previous value stays.
                double dae; if (!string.IsNullOrEmpty(p.DrawAutoElMm) && double.TryParse(p.DrawAutoElMm, NumberStyles.Float, CultureInfo.InvariantCulture, out dae)) { if (dae == 0 || (dae >= 50 && dae <= 20000)) DrawAutoElMm = dae; }   // 0 or anything in a sensible range - anything else is just dropped
                DrawCross = (p.DrawCross == "over" || p.DrawCross == "under") ? p.DrawCross : "cross";
                double da; if (!string.IsNullOrEmpty(p.DrawArc) && double.TryParse(p.DrawArc, NumberStyles.Float, CultureInfo.InvariantCulture, out da) && da >= 5 && da <= 90) DrawArcDeg = da;
                double dj; if (!string.IsNullOrEmpty(p.DrawJoin) && double.TryParse(p.DrawJoin, NumberStyles.Float, CultureInfo.InvariantCulture, out dj) && dj >= 0 && dj <= 1000) DrawJoinMm = dj;   // same "keep a sensible value" check as DrawArc above
                ConnectAvoid = (p.ConnectAvoid == "over" || p.ConnectAvoid == "under") ? p.ConnectAvoid : "off";   // anything else just goes back to the default
                AutoAvoidTray = (p.AutoAvoidTray == "over" || p.AutoAvoidTray == "under") ? p.AutoAvoidTray : "off";
                DrawAvoidTray = (p.DrawAvoidTray == "over" || p.DrawAvoidTray == "under") ? p.DrawAvoidTray : "off";
                DrawAvoidEquip = (p.DrawAvoidEquip == "over" || p.DrawAvoidEquip == "under" || p.DrawAvoidEquip == "skip") ? p.DrawAvoidEquip : "off";
                // Unlike DrawArc and DrawJoin above, a bad or missing value here resets to the
                // default (50 mm, 30 degrees) instead of keeping the current one.
                double dc; DrawClearMm = (double.TryParse(p.DrawClear ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out dc) && dc >= 0 && dc <= 2000) ? dc : 50;
                double ds; DrawSlopeDeg = (double.TryParse(p.DrawSlope ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out ds) && ds >= 5 && ds <= 85) ? ds : 30;
                double da2; AutoSlopeDeg = (double.TryParse(p.AutoSlope ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out da2) && da2 >= 5 && da2 <= 85) ? da2 : 30;
                double ac; AutoClearMm = (double.TryParse(p.AutoClear ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out ac) && ac >= 0 && ac <= 2000) ? ac : 50;
                AutoAvoidEquip = (p.AutoAvoidEquip == "over" || p.AutoAvoidEquip == "under" || p.AutoAvoidEquip == "skip") ? p.AutoAvoidEquip : "off";
                ConnectChain = p.ConnectChain == "first" || p.ConnectChain == "prev" ? p.ConnectChain : "off";
                PlanLabels = p.PlanLabels == "yes" || p.PlanLabels == "no" ? p.PlanLabels : "ask";   // anything unrecognised = ask
                // Only "flat", in any case, gives flat; everything else, null included, is
                // trefoil.
                CableTrayCalc.Formation = string.Equals(p.Formation, "flat", StringComparison.OrdinalIgnoreCase) ? "flat" : "trefoil";
            } catch { }
        }

        internal static void SavePrefs()
        {
            try
            {
                var path = PrefsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var p = new Prefs
                {
                    DrawAvoidTray = DrawAvoidTray,
                    DrawAvoidEquip = DrawAvoidEquip,
                    DrawClear = DrawClearMm.ToString("0.#", CultureInfo.InvariantCulture),
                    DrawSlope = DrawSlopeDeg.ToString("0.#", CultureInfo.InvariantCulture),
                    AutoSlope = AutoSlopeDeg.ToString("0.#", CultureInfo.InvariantCulture),
                    AutoClear = AutoClearMm.ToString("0.#", CultureInfo.InvariantCulture),
                    AutoAvoidTray = AutoAvoidTray,
                    AutoAvoidEquip = AutoAvoidEquip,
                    PlanLabels = PlanLabels,
                    Formation = CableTrayCalc.Formation,
                    Gap = Gap,
                    Side = Side,
                    GapH = GapH,
                    GapV = GapV,
                    Widths = Widths,
                    PerRow = PerRow,
                    Ladder = Ladder,
                    SeparateViews = SeparateViews,
                    DrawWidth = DrawWidthMm,
                    DrawHeight = DrawHeightMm,
                    DrawOffset = DrawOffsetMm,
                    DrawWholeLayer = DrawWholeLayer,
                    DrawType = DrawTypeName,
                    ConnectOp = ConnectOp,
                    ConnectRoute = ConnectRoute,
                    ConnectElev = ConnectElevMm.ToString("0.#", CultureInfo.InvariantCulture),
                    ConnectTrayElev = ConnectTrayElev ? "1" : "0",
                    ConnectChain = ConnectChain,
                    ConnectPreview = ConnectPreview ? "1" : "0",
                    ConnectAvoid = ConnectAvoid,
                    DrawPreview = DrawPreview ? "1" : "0",
                    DrawJoin = DrawJoinMm.ToString("0.#", CultureInfo.InvariantCulture),
                    DrawReplace = DrawReplace ? "1" : "0",
                    DrawArc = DrawArcDeg.ToString("0.#", CultureInfo.InvariantCulture),
                    DrawCross = DrawCross,
                    DrawAutoEl = DrawAutoEl ? "1" : "0",
                    DrawAutoCut = DrawAutoCut ? "1" : "0",
                    DrawAutoElMm = DrawAutoElMm.ToString("0.#", CultureInfo.InvariantCulture),
                };
                // File.Create truncates, so an exception while writing can leave a partial file;
                // LoadPrefs then ignores it and keeps defaults.
                using (var fs = File.Create(path))
                    new DataContractJsonSerializer(typeof(Prefs)).WriteObject(fs, p);
            } catch { }
        }

        /// <summary>The layout bookkeeping for this view (created on first use).</summary>
        internal static Grid GridFor(ViewDrafting v)
        {
            // Keyed by UniqueId, so each drafting view keeps its own layout.
            var key = v.UniqueId;
            Grid g;
            if (!Grids.TryGetValue(key, out g)) { g = new Grid(); Grids[key] = g; }
            return g;
        }

        /// <summary>
        /// Where to draw the next route so it sits side by side with the previous one,
        /// as the rectangle's left and top edge; NaN/NaN = the first route in the view.
        /// </summary>
        internal static void Place(Grid g, out double left, out double top)
        {
            left = double.NaN;
            top = double.NaN;
            int n = g.Items.Count;
            if (n == 0) return;                                  // first one stays at the origin

            // Columns come from PerRow if set, else the count this view already used, else the
            // square root of the run's total rounded up (e.g. 10 routes gives 4), else 3.
            int cols = PerRow > 0 ? PerRow :
                       g.Cols > 0 ? g.Cols :
                       PlanTotal > 0 ? Math.Max(1, (int)Math.Ceiling(Math.Sqrt(PlanTotal))) : 3;
            // Stored so later routes in this view keep the same count even after PlanTotal
            // changes.
            g.Cols = cols;

            // E.g. with 4 columns the 6th route (n = 5) goes to row 1, column 1.
            int row = n / cols, col = n % cols;
            // A new row starts under the first route's left edge; otherwise it sits GapH past the
            // previous route's right edge. A negative gap counts as 0.
            left = col == 0 ? g.Items[0][0]                      // align lane 0 with the first route
                            : g.Items[n - 1][1] + Math.Max(0, GapH);

            if (row == 0) { top = g.Items[0][2]; return; }        // same row, so same top as route #1

            // Otherwise it goes past the previous row's lowest edge, GapV apart.
            double minTop = double.MaxValue;
            // Only the previous row is scanned; its lowest bottom edge sets the next row's top, so
            // a tall route pushes the whole row down.
            for (int i = (row - 1) * cols; i < row * cols && i < n; i++)
                minTop = Math.Min(minTop, g.Items[i][3]);
            // Items hold left, right, bottom, top, so [3] here is read as the edge the next row
            // must clear and the row steps down by GapV.
            top = minTop - Math.Max(0, GapV);
        }

        // The user's tray settings.
        internal static double Gap = 0, Side = 0;
        internal static string Widths = "100, 200, 300, 400, 500, 600, 700, 800, 900, 1000";
        internal static List<Saved> Rows = new List<Saved>();
        /// <summary>
        /// Compared without case, so panel names differing only in case share one riser link.
        /// </summary>
        internal static Dictionary<string, long> RiserFor = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);   // panel name -> ElementId value of the riser-link line
        internal static double DrawHeightMm = 100, DrawOffsetMm = 3000;   // the user's own-route tray height and offset (mm)
        internal static string DrawTypeName = "";   // which cable-tray TYPE to draw with (its name) — remembered across sessions
        internal static string ConnectOp = "tray", ConnectRoute = "hv";   // Connect tab's fitting style and route shape

        internal static bool DrawAutoCut = false;   // "Cut opening where the cable crosses the floor" - off by default
        internal static bool DrawAutoEl = false;    // "Adjust height automatically" on the Draw Cable Tray tab
        internal static double DrawAutoElMm = 0;    // "+/- extra height (mm)"
        internal static string AutoAvoidTray = "off", DrawAvoidTray = "off", DrawAvoidEquip = "off";   // each tab's own "Avoid cable tray" (Auto / Draw) and "Avoid equipment" (Draw)
        internal static double DrawClearMm = 50, DrawSlopeDeg = 30;   // Draw Cable Tray tab's own Clearance/Slope
        internal static double AutoSlopeDeg = 30, AutoClearMm = 50;   // Auto tab's own Slope/Clearance
        internal static string AutoAvoidEquip = "off"; // Auto tab's own "Avoid equipment" behaviour - separate from Draw's
        internal static string ConnectAvoid = "off";   // Connect Cable Tray tab: stay above/below tray+equipment - default off
        internal static bool ConnectPreview = false;    // Connect tab's Preview button
        internal static bool ConnectReal = false, ConnectPickPt = false;   // Connect's runtime-only checkboxes
        internal static bool DrawReal = false;   // Draw Cable Tray tab's runtime-only checkbox
        internal static bool AutoReal = false;   // Auto tab's own - same idea
        internal static string ConnectChain = "off";   // Connect tab's chaining: "off" / "first" / "prev"
        internal static bool DrawPreview = false;
        internal static bool ConnectTrayElev = false;
        internal static double ConnectElevMm = 3000;   // Connect tab's own Elevation field - remembered per machine like the other tabs
        internal static string DrawCross = "cross";    // the three "Auto crossing" choices - "cross" (flat) / "over" (raised) / "under" (dipped)
        internal static double DrawArcDeg = 15;        // degrees of arc (5..90, default 15)
        internal static bool DrawReplace = false;      // "Replace last selected tray"
        internal static double DrawJoinMm = 15;   // "Join over .. mm" - the overlap at each fitting
        internal static string PlanLabels = "ask";   // plan labels: "ask" / "yes" / "no"

        internal static List<CtRoute> Routes = new List<CtRoute>();   // the routes chosen for this run
        internal static int PlanTotal = 0;   // how many routes the run is drawing, so the lanes can be sized to the actual count
        internal static Dictionary<string, Grid> Grids = new Dictionary<string, Grid>();   // layout memory per drafting view (keyed by its UniqueId)
        internal static double GapH = 300, GapV = 300;     // space between routes side by side / stacked (mm)
        internal static int PerRow = 0;   // how many per row (0 = pick a tidy number)
    }
}
