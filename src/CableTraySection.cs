/*
 * Draws one cable tray or cable ladder cross-section into a drafting view, inside a single
 * transaction or sub-transaction, and returns that view. Create first resolves the view and its
 * SECTION number. It then measures the feeder table text to size columns and rows, and asks
 * CableTrayState for a placement slot; every millimetre coordinate is shifted through P by that
 * slot. Next it draws the slab, hangers and tray, packs the cables per layer with CableTrayCalc
 * and draws each one, copying an identical earlier drawing where possible, then adds tags,
 * dimensions, the table with filling ratio, and the framed section title that carries the packed
 * input from CtSecStore. Texts not created middle-aligned are measured after a regenerate and
 * moved into place, optional cable groups are created last, and timing lines are appended to a log
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace DRABEBEX
{
    /// <summary>
    /// Builds a cable tray / cable ladder cross-section on a drafting view:
    /// slab, hangers, tray, cables with core symbols and tags, dimensions,
    /// the feeder table (NO. | FROM | TO | FEEDER | O.D) with the filling ratio
    /// and the section title box.
    /// </summary>
    internal static class CableTraySection
    {
        /// <summary>
        /// Set by Create to the SECTION number it used, after any EditNo override, so a caller can
        /// read it once Create returns.
        /// </summary>
        internal static int LastNo;
        private const double MM = 0.0032808398950131233;   // 1 mm in feet
        /// <summary>
        /// View scale given to new views and enforced on target views; the cable tag size below is
        /// multiplied by this same factor 10 to turn paper size into model millimetres.
        /// </summary>
        private const int SCALE = 10;

        /// <summary>
        /// Keeps at least one decimal: 25 gives "25.0" and 16.25 gives "16.25"; used for diameters
        /// in the O.D column.
        /// </summary>
        private static string Fmt1(double v) => v.ToString("0.0#", CultureInfo.InvariantCulture);
        /// <summary>
        /// Drops a zero decimal: 60 gives "60" and 12.5 gives "12.5"; used for the centimetre sizes
        /// in the table title.
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // Dark canvas -> keep the bright colours; light canvas -> map them to readable ones.
        private static bool ZDarkBg(Document doc)
        {
            // The application's BackgroundColor is looked up by reflection; if the property is
            // absent, not a valid colour, or reading it throws, the canvas is treated as light.
            // Luminance uses the 0.2126/0.7152/0.0722 weights, so black (0) counts as dark while
            // white (255) and mid grey (128) do not.
            try
            {
                var app = doc.Application;
                var prop = app.GetType().GetProperty("BackgroundColor");
                if (prop != null)
                {
                    var c = prop.GetValue(app, null) as Color;
                    if (c != null && c.IsValid)
                        return 0.2126 * c.Red + 0.7152 * c.Green + 0.0722 * c.Blue < 128;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only three bright hues are remapped and the first match returns; for example cyan
        /// (0,255,255) becomes (0,140,160), while red (255,0,0) matches no rule and is left as it
        /// is.
        /// </summary>
        private static void ZLightMap(ref byte r, ref byte g, ref byte b)
        {
            if (r > 200 && g > 200 && b < 80) { r = 150; g = 105; b = 0; return; }   // yellow -> dark orange
            if (r < 80 && g > 200 && b > 200) { r = 0; g = 140; b = 160; return; }   // cyan -> teal
            if (r < 80 && g > 200 && b < 80) { r = 0; g = 150; b = 0; }               // green -> dark green
        }

        /// <summary>
        /// When true, each cable's drawing is grouped (named from its FROM/TO panels).
        /// Off by default; "Group cables" on the dialog turns it on.
        /// </summary>
        internal static bool GroupCables = false;
        /// <summary>
        /// When true, centred texts are created with middle vertical alignment instead of
        /// being measured and moved after the drawing.
        /// </summary>
        internal static bool FastCentre = true;
        /// <summary>SECTION number of a view being re-generated; 0 = new next number.</summary>
        internal static int EditNo = 0;
        /// <summary>Exact (xm,ym) of a re-generated section box; null = derive from packed row.</summary>
        internal static double[] EditAt = null;
        /// <summary>Run as a sub-transaction inside an already open transaction.</summary>
        internal static bool Batch = false;

        // ----------------------------------------------------------------
        class ZTxt
        {
            /// <summary>
            /// Record of one created text for the centring pass: X and Y are the target point in
            /// unshifted mm, Mode is 'M' (already middle-aligned, not moved), 'C' (centre on Y),
            /// 'B' (bottom on Y) or another letter that uses Fit and Y2.
            /// </summary>
            public ElementId Id; public double X, Y, Y2, Fit; public char Mode; public bool VMid;
        }

        /// <summary>
        /// Lets Create run either as its own named Transaction or as a SubTransaction nested in a
        /// transaction the caller already opened; the wrapper exposes only the calls Create uses.
        /// </summary>
        sealed class CtSecTx : IDisposable
        {
            readonly Transaction _t;
            readonly SubTransaction _s;
            public CtSecTx(Document doc, string name)
            {
                // A sub-transaction is used only when Batch is set and the document is already
                // modifiable; otherwise a normal transaction named by the caller is prepared.
                if (Batch && doc.IsModifiable) _s = new SubTransaction(doc);
                else _t = new Transaction(doc, name);
            }
            public TransactionStatus Start() => _s != null ? _s.Start() : _t.Start();
            public TransactionStatus Commit() => _s != null ? _s.Commit() : _t.Commit();
            /// <summary>
            /// A sub-transaction has no failure options of its own, so null is returned and the
            /// setter below ignores null.
            /// </summary>
            public FailureHandlingOptions GetFailureHandlingOptions() => _s != null ? null : _t.GetFailureHandlingOptions();
            public void SetFailureHandlingOptions(FailureHandlingOptions o) { if (_s == null && o != null) _t.SetFailureHandlingOptions(o); }
            public void Dispose()
            {
                // A sub-transaction still started when disposed, because Commit was never reached,
                // is rolled back before disposal, and errors from that rollback are swallowed.
                if (_s != null) { try { if (_s.HasStarted()) _s.RollBack(); } catch { } _s.Dispose(); }
                else _t.Dispose();
            }
        }

        /// <summary>
        /// widthMm is the tray width in mm; gapMm and sideMm go to the packing and filling
        /// calculations. When target is given the section is added to that view instead of a new
        /// one, and the view used is returned.
        /// </summary>
        internal static ViewDrafting Create(Document doc, List<CableTrayRow> cables, double widthMm, double gapMm, double sideMm = 0,
            bool ladder = false, ViewDrafting target = null)   // ladder = rungs/stiles view instead of the tray band
        {
            // The first drafting view family type found is used; without one nothing is created
            // and the exception reaches the caller.
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting)
                ?? throw new InvalidOperationException("No Drafting View family type found in this project.");
            // This first text note type is the template from which every DRABEBEX text type below
            // is duplicated, and the fallback whenever creating one fails.
            var tnt = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault()
                ?? throw new InvalidOperationException("No Text Note type found in this project.");
            GraphicsStyle medium = null;
            var cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // Line subcategories are matched by exact name; medium stays null if "<Medium Lines>"
            // is absent and is then only a null fallback style, which Ln treats as no style.
            if (cat != null) foreach (Category sub in cat.SubCategories) if (sub.Name == "<Medium Lines>") { medium = sub.GetGraphicsStyle(GraphicsStyleType.Projection); break; }
            GraphicsStyle thin = null;
            if (cat != null) foreach (Category sub in cat.SubCategories) if (sub.Name == "<Thin Lines>") { thin = sub.GetGraphicsStyle(GraphicsStyleType.Projection); break; }
            // Text size of the template's text TYPE (fallback 1/100 ft).
            double textFt = 1.0 / 100.0;
            // textFt is the template's text size; the size multipliers below are divided by it so
            // that textFt times the multiplier gives a fixed absolute size.
            try { textFt = tnt.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(); } catch { }

            // Cables without a positive diameter are left out of the drawing and the table;
            // positions in dias give the NO. column and the tag numbers.
            var dias = cables.Where(c => c.Dia > 0).ToList();
            // Fixed tray height in mm, used for the title, the ladder stiles and the minimum
            // height of the overall width dimension.
            double trayHmm = 100;

            // ONE transaction: table + dimensions + section box are shown at once.
            using (var tx = new CtSecTx(doc, "DRABEBEX – Cable Tray Section"))
            {
                tx.Start();
                try
                {
                    // In batch mode the wrapper returns null here, so the next call throws and the
                    // empty catch skips the warning preprocessor for the sub-transaction.
                    FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
                    tx.SetFailureHandlingOptions(fho);
                }
                catch { }
                var zSw = Stopwatch.StartNew();
                var zLog = new StringBuilder();
                // Each log line starts with the elapsed seconds padded to seven characters, e.g. "
                // 2.3 s  view ready (5 cables)".
                void log(string zm) => zLog.AppendLine(zSw.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(7) + " s  " + zm);
                long accDraw = 0, accGroup = 0;

                // Key by SECTION number; the number also stamps a visible text on the drawing.
                int no = 1;
                string sectionName;
                ViewDrafting view;
                double fixMaxX = double.NaN;
                if (target == null)
                {
                    // Existing view names are compared with the ladder or tray form of the name;
                    // if "CABLE TRAY SECTION 1-1" and "...2-2" exist, no becomes 3.
                    var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
                    while (taken.Contains((ladder ? "CABLE LADDER SECTION " : "CABLE TRAY SECTION ") + no + "-" + no)) no++;
                    sectionName = "SECTION " + no + "-" + no;
                    // A new view gets the SECTION name built from the free number; a failure to
                    // set the scale is ignored.
                    view = ViewDrafting.Create(doc, vft.Id);
                    view.Name = (ladder ? "CABLE LADDER " : "CABLE TRAY ") + sectionName;
                    try { view.Scale = SCALE; } catch { }
                }
                else
                {
                    view = target;
                    try
                    {
                        if (view.Scale != SCALE)              // only assign when it differs -
                            view.Scale = SCALE;               // an assignment marks views "changed"
                    }
                    catch { }
                    // Continue after the highest SECTION number already in this view.
                    no = 0;
                    // Every text note in the target view is scanned for a leading "SECTION n-";
                    // with "SECTION 2-2" and "SECTION 5-5" present, no ends at 5 and the new
                    // section becomes 6, and with none it becomes 1.
                    foreach (TextNote tn in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
                    {
                        // The pattern tolerates leading spaces and reads only the digits before
                        // the first hyphen.
                        var m = Regex.Match(tn.Text ?? "", @"^\s*SECTION\s+(\d+)-");
                        if (m.Success && int.TryParse(m.Groups[1].Value, out int nv)) no = Math.Max(no, nv);
                    }
                    no++;
                    sectionName = "SECTION " + no + "-" + no;

                    // Elements drawn without the placement grid: place the new section right of them.
                    if (CableTrayState.GridFor(view).Items.Count == 0)
                        foreach (Element zk in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
                        {
                            // Used only when the placement grid of this view has no items: the
                            // largest bounding-box right edge among all its elements is kept in
                            // feet, and stays NaN if none has a box.
                            BoundingBoxXYZ zb = null;
                            try { zb = zk.get_BoundingBox(view); } catch { }
                            if (zb != null && (double.IsNaN(fixMaxX) || zb.Max.X > fixMaxX)) fixMaxX = zb.Max.X;
                        }
                }
                // LastNo is written before the EditNo check and again inside it, so it ends as
                // whichever number the drawing is stamped with.
                LastNo = no;
                // A re-generated section keeps its earlier number for the title text and for the
                // data packed into it.
                if (EditNo > 0) { no = EditNo; LastNo = no; sectionName = "SECTION " + no + "-" + no; }
                log("view ready (" + dias.Count + " cables)");
                double textMm = 16;
                // k scales all table and title sizes with the 16 mm text; here k is 1.6, and the
                // lower bound 0.2 applies only for text under 2 mm.
                double k = Math.Max(0.2, textMm / 10.0);

                // With k = 1.6 the header and body rows start at 54.4 mm and the section title
                // band is 76.8 mm high.
                double hdrH = 34 * k, rowH = 34 * k, secH = 48 * k;
                // 5 columns: NO. | FROM | TO | FEEDER | O.D
                string[] zf_hdr = new string[] { "NO.", "FROM", "TO", "FEEDER (mm\u00B2)", "O.D (mm)" };
                // For a 600 mm tray this gives "CABLE TRAY WIDTH (60cmx10cm)".
                string zf_title = (ladder ? "CABLE LADDER WIDTH (" : "CABLE TRAY WIDTH (") + Fmt(widthMm / 10.0) + @"cm" + "x" + Fmt(trayHmm / 10.0) + @"cm)";
                // Earth shown as "(sectional+earth)" INSIDE the O.D cell; earth panel name measured with the feeder.
                string[][] zf_rowsData = Enumerable.Range(0, dias.Count).Select(zi =>
                { var c = dias[zi]; string feeder = c.Earth > 0 ? "(" + Fmt1(c.Dia) + "+" + Fmt1(c.Earth) + ")" : Fmt1(c.Dia);
                  // When an earth panel name exists and the normalised description does not
                  // already contain it, it is appended after a "|" line break, e.g. Desc "4x95"
                  // with EarthName "E1" becomes "4x95|+ E1".
                  string desc0 = c.Desc;
                  if (!string.IsNullOrWhiteSpace(c.EarthName) &&
                      CableTrayPanelSuggest.NormName(c.Desc ?? "").IndexOf(CableTrayPanelSuggest.NormName(c.EarthName), StringComparison.Ordinal) < 0)
                      desc0 = c.Desc + "|" + "+ " + c.EarthName.Trim();
                  // Cell order matches the header: row number, FROM, TO, the description with any
                  // earth name, and the diameter text such as "(40.0+16.0)".
                  return new string[] { (zi+1).ToString(), c.From, c.To, desc0, feeder }; }).ToArray();
                // Column widths: bounded by measured text (so nothing exceeds its cell),
                // with a practical minimum and a total wide enough for the title.
                double[] zf_minW = new double[] { 24*k, 60*k, 80*k, 190*k, 55*k };
                // Estimates text width from per-character factors times textMm; "NO." counts 1.0 +
                // 1.0 + 0.5 = 2.5, i.e. 40 mm.
                double zTw(string zs9) {                 // drafting-font width estimate
                    double w = 0;
                    foreach (char zc in zs9 ?? "") {
                        if (zc=='M'||zc=='W') w+=1.25; else if (zc=='m'||zc=='w') w+=1.3;
                        else if (zc=='I'||zc=='i'||zc=='l'||zc=='1'||zc=='.'||zc==','||zc==' '||zc=='('||zc==')'||zc=='/'||zc=='|') w+=0.5;
                        else if (zc=='-'||zc=='+') w+=0.62; else if (char.IsUpper(zc)) w+=1.0; else if (char.IsDigit(zc)) w+=0.9; else w+=0.85; }
                    return w * textMm; }
                // A cell broken by "|" is as wide as its widest line, so "A|BB" is measured as
                // "BB".
                double zTwMax(string zs8) => (zs8 ?? "").Replace("|", "\r").Split('\r').Select(zTw).DefaultIfEmpty(0).Max();
                double[] zf_colW = new double[5];
                for (int zk=0; zk<5; zk++) {
                    double zw = zTwMax(zf_hdr[zk]);
                    for (int zr=0; zr<dias.Count; zr++) zw = Math.Max(zw, zTwMax(zf_rowsData[zr][zk]));
                    // Width is the larger of the minimum and the widest text plus 4 % and 14k
                    // padding; "NO." gives 40 × 1.04 + 22.4 = 64 mm, above its 38.4 mm minimum.
                    zf_colW[zk] = Math.Max(zf_minW[zk], zw*1.04 + 14*k); }
                // The title is estimated at 0.62 text heights per character plus 10 %, with 24k
                // padding.
                double zf_tneed = zf_title.Length * 0.62 * textMm * 1.1 + 24 * k;
                double zf_ct0 = zf_colW.Sum();
                // Only the FEEDER column takes the shortfall; columns summing 400 mm against a 460
                // mm need widen FEEDER by 60 mm.
                if (zf_ct0 < zf_tneed) zf_colW[3] += zf_tneed - zf_ct0;   // widen FEEDER so the title fits
                double tableW = zf_colW.Sum();
                // Counts the wrapped lines of a cell: each "|" segment needs ceil(width × 1.04 /
                // usable width), at least one, where usable width is the column minus 14k and
                // never below 10 mm.
                Func<string,double,int> zf_cellRows = (s2, cw3) => {
                    if (string.IsNullOrEmpty(s2)) return 1; int tot=0;
                    // With k = 1.6 a 150 mm column leaves 127.6 mm, so a 200 mm segment needs 208
                    // / 127.6 = 1.63, rounded up to 2 lines.
                    foreach (var zp in s2.Replace("|", "\r").Split('\r')) tot += Math.Max(1, (int)Math.Ceiling(zTw(zp)*1.04 / Math.Max(10.0, cw3 - 14*k)));
                    return tot; };
                // Row heights: the tallest cell in each row wraps to measured text.
                double[] zf_rowsH = new double[dias.Count];
                for (int zi=0; zi<dias.Count; zi++) {
                    int zmr = 1; for (int zk=0; zk<5; zk++) zmr = Math.Max(zmr, zf_cellRows(zf_rowsData[zi][zk], zf_colW[zk]));
                    // Each extra wrapped line adds 1.3 text heights, so a two-line row is 54.4 +
                    // 20.8 = 75.2 mm high.
                    zf_rowsH[zi] = rowH + (zmr-1)*textMm*1.3; }
                int zf_hrows = 1;                          // header display rows
                for (int zk=0; zk<5; zk++) zf_hrows = Math.Max(zf_hrows, zf_cellRows(zf_hdr[zk], zf_colW[zk]));
                // The header band grows by the same 20.8 mm for every extra line in its tallest
                // header cell.
                hdrH += (zf_hrows-1)*textMm*1.3;
                // Left edge of the section frame relative to the tray's left end, using the same
                // half-extent as the section box; for a 600 mm tray, a 500 mm table and k = 1.6
                // the extent is max(359.84, 432.25), so the edge sits at -132.25 mm.
                double view_L_mm = widthMm/2 - Math.Max(tableW/2 + 68.65*k, widthMm/2 + 72.25 + 60);
                // ---------- AUTO-LAYOUT ----------
                var zfGrid = CableTrayState.GridFor(view);
                // The grid supplies the next free slot in mm; a NaN x is treated below as having
                // no slot.
                CableTrayState.Place(zfGrid, out double zAx, out double zAy);
                // A re-generated section goes back to the exact slot recorded for it instead of
                // the next free one.
                if (EditAt != null)                         // re-generated: exact slot
                {
                    zAx = EditAt[0];
                    zAy = EditAt[1];
                }
                double offMm = 0, offYmm = 0;
                // The horizontal offset puts the frame's left edge on the slot x; with a slot at
                // 1000 mm and the edge at -132.25 mm every point moves 1132.25 mm right. Without a
                // slot, a target view with elements places the section GapH to the right of them,
                // and otherwise the offset stays 0.
                if (!double.IsNaN(zAx)) offMm = zAx - view_L_mm;
                else if (target != null && !double.IsNaN(fixMaxX))
                    offMm = fixMaxX / MM + Math.Max(0, CableTrayState.GapH) - view_L_mm;   // blind placement right of existing elements

                // Converts drawing millimetres to feet after adding the section's offsets; every
                // curve and text of the section goes through here.
                XYZ P(double x, double y) => new XYZ((x + offMm) * MM, (y + offYmm) * MM, 0);
                void Ln(double x1, double y1, double x2, double y2, GraphicsStyle st) {
                    var curve = doc.Create.NewDetailCurve(view, Line.CreateBound(P(x1,y1),P(x2,y2)));
                    if (st != null) curve.LineStyle = st;
                }
                bool zColors = true;
                bool zDark = ZDarkBg(doc);
                int zr_txt = zDark ? 0xF0F0F0 : 0x202020;   // table TEXT (BGR)
                int zr_dim = zDark ? 0x00FFFF : 0x005A8C;   // dimension text/lines (BGR)

                // Finds or creates a Lines subcategory of this name and sets its colour and weight
                // 2 on every run, so an existing subcategory is recoloured for the current canvas;
                // any failure falls back to the medium style.
                GraphicsStyle zs(string znm, byte zr,byte zg,byte zb) {
                    try {
                    if (!zColors || cat==null) return medium;
                    Category sub = null;
                    foreach (Category sc in cat.SubCategories)
                        if (sc.Name==znm) { sub = sc; break; }
                    if (sub == null) sub = doc.Settings.Categories.NewSubcategory(cat, znm);
                    // The bright colour is kept on a dark canvas and mapped to a darker one on a
                    // light canvas.
                    if (!zDark) ZLightMap(ref zr,ref zg,ref zb);
                    sub.LineColor = new Color(zr,zg,zb);
                    sub.SetLineWeight(2, GraphicsStyleType.Projection);
                    return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    } catch { return medium; }
                }
                // Finds a text type by name or duplicates the template; the size is only written
                // when the multiplier differs from 1, and the colour integer is written on every
                // run.
                TextNoteType zt(string znm, double zmult, int zrgb) {
                    try {
                        TextNoteType ztn = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                            .Cast<TextNoteType>().FirstOrDefault(q => q.Name == znm);
                        if (ztn == null)
                        {
                            ztn = tnt.Duplicate(znm) as TextNoteType;
                            if (zmult != 1.0)                       // duplicate INHERITS the template size
                                ztn.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(textFt * zmult);
                        }
                        if (zmult != 1.0)                           // apply the size on EVERY run, not just creation
                            try { ztn.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(textFt * zmult); } catch { }
                        if (zColors) { var zp = ztn.get_Parameter(BuiltInParameter.LINE_COLOR); if (zp != null) zp.Set(zrgb); }
                        return ztn;
                    } catch { return tnt; }
                }
                // table text types: size, width factor 1, colour, bold
                TextNoteType ztb(string zTSn, double zTSm, int zTSc, bool zTSb) {
                    try {
                        TextNoteType ztn = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                            .Cast<TextNoteType>().FirstOrDefault(q => q.Name == zTSn);
                        if (ztn == null)
                        {
                            ztn = tnt.Duplicate(zTSn) as TextNoteType;
                            ztn.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(textFt * zTSm);
                        }
                        try {
                            ztn.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(textFt * zTSm);
                            var zwp = ztn.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
                            if (zwp != null) zwp.Set(1.0);
                        } catch { }
                        var zcp = ztn.get_Parameter(BuiltInParameter.LINE_COLOR);
                        if (zcp != null) zcp.Set(zTSc);
                        var zbp = ztn.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD);
                        if (zbp != null) zbp.Set(zTSb ? 1 : 0);
                        return ztn;
                    } catch { return tnt; }
                }
                // table line styles: fixed colour and weight (no light/dark mapping)
                GraphicsStyle zlw(string zlwn, byte zlr, byte zlg, byte zlb, int zlwt) {
                    try {
                        if (cat == null) return medium;
                        Category sub = null;
                        foreach (Category sc in cat.SubCategories)
                            if (sc.Name == zlwn) { sub = sc; break; }
                        if (sub == null) sub = doc.Settings.Categories.NewSubcategory(cat, zlwn);
                        sub.LineColor = new Color(zlr, zlg, zlb);
                        sub.SetLineWeight(zlwt, GraphicsStyleType.Projection);
                        return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    } catch { return medium; }
                }
                var sRed = zs("DRABEBEX-CT-RED",255,0,0);
                var sGreen = zs("DRABEBEX-CT-GREEN",0,255,0);
                var sCyan = zs("DRABEBEX-CT-CYAN",0,255,255);
                zs("DRABEBEX-CT-YELLOW",255,255,0);
                // Each multiplier is a constant divided by textFt, so textFt × multiplier inside
                // zt and ztb sets that constant size whatever the template's own size is.
                var titleType = zt("DRABEBEX-CT-TITLE2", 0.011482939632545932 / textFt, 255);
                zt("DRABEBEX-CT-TBL", 1.0, zDark ? 0x00FF00 : 0x008000);
                // Body and header share one size and colour and differ only in bold.
                var bodyType = ztb("DRABEBEX-CT-TBLBODY3", 0.005249343832020997 / textFt, zr_txt, false);
                var hdrType = ztb("DRABEBEX-CT-TBLHDR3", 0.005249343832020997 / textFt, zr_txt, true);
                var ttlType = ztb("DRABEBEX-CT-TBLTTL3", 0.005905511811023622 / textFt, zr_txt, true);
                var gridSt = zlw("DRABEBEX-CT-TBLGRID", 140, 150, 170, 1);
                // The frame subcategory has one name, so its colour is set to the variant for the
                // current canvas on each run.
                var frameSt = zDark ? zlw("DRABEBEX-CT-TBLFRAME", 110, 160, 230, 4) : zlw("DRABEBEX-CT-TBLFRAME", 31, 56, 100, 4);

                double zdH = Math.Max(0, trayHmm - 100);   // taller tray shifts the upper blocks up only
                double zf_mx(double zx) => zx < 0 ? zx + 250 : widthMm + zx - 250;   // B: -250..0  C: W..W+250
                double zf_my(double zy) => (zy >= 50 ? zy + zdH : zy) - 2;           // -2 keeps vertices off the seam
                // The vertical offset makes the slot y fall on by0, the top frame line computed
                // with the same expression in the section box below.
                if (!double.IsNaN(zAy)) offYmm = zAy - (zf_my(245.4) + 86.2 * k);
                // An open polyline draws n-1 edges; a closed one also joins the last point back to
                // the first, with all points mapped through zf_mx and zf_my.
                void zf_frame(double[][] zpts, bool zclosed, GraphicsStyle zst) {
                    int n64 = zpts.Length;
                    for (int zk = 0; zk < (zclosed ? n64 : n64 - 1); zk++) {
                        var A = zpts[zk]; var B = zpts[(zk + 1) % n64];
                        double x1 = zf_mx(A[0]), y1 = zf_my(A[1]), x2 = zf_mx(B[0]), y2 = zf_my(B[1]);
                        if (Math.Abs(x1-x2)+Math.Abs(y1-y2) < 0.5) continue;   // drop the 2 mm stub
                        Ln(x1,y1,x2,y2, zst);
                    }
                }
                // Builds a closed loop for a filled region from the same mapped points; edges
                // shorter than 0.002 ft (about 0.6 mm) are dropped so the loop has no zero-length
                // lines.
                CurveLoop zf_loop(double[][] zpts) {
                    var lp = new CurveLoop(); int n64 = zpts.Length;
                    for (int zk = 0; zk < n64; zk++) {
                        var A = zpts[zk]; var B = zpts[(zk + 1) % n64];
                        var A3 = P(zf_mx(A[0]), zf_my(A[1])); var B3 = P(zf_mx(B[0]), zf_my(B[1]));
                        if (A3.DistanceTo(B3) < 0.002) continue;     // skip stubs
                        lp.Append(Line.CreateBound(A3, B3));
                    }
                    return lp;
                }
                // tray band (U profile with lips)
                double[][] zf_tray = new double[][] {
                    new double[]{-252,0}, new double[]{-252,103.87}, new double[]{-246.33,103.87}, new double[]{-242.92,99.42},
                    new double[]{-244.5,98.2}, new double[]{-247.32,101.87}, new double[]{-250,101.87}, new double[]{-250,2},
                    new double[]{250,2}, new double[]{250,101.87}, new double[]{247.32,101.87}, new double[]{244.5,98.2},
                    new double[]{242.92,99.42}, new double[]{246.33,103.87}, new double[]{252,103.87}, new double[]{252,0} };
                // slab above the hangers
                double[][] zf_slab = new double[][] {
                    new double[]{-318.17,230.4}, new double[]{-304.21,230.4}, new double[]{-311.33,238.21}, new double[]{-311.33,245.4},
                    new double[]{316.09,245.4}, new double[]{316.09,238.21}, new double[]{309.18,230.4}, new double[]{322.25,230.4},
                    new double[]{316.09,222.59}, new double[]{316.09,215.4}, new double[]{-311.33,215.4}, new double[]{-311.33,222.59} };
                // support strip under the tray
                double[][] zf_strip = new double[][] {
                    new double[]{-300,-10}, new double[]{300,-10}, new double[]{300,0}, new double[]{-300,0} };
                // Ladder view: a stile at each end with 20 mm returns at top and bottom pointing
                // inward, and a rung line between the bottom returns drawn thin when that style
                // exists.
                if (ladder)
                {
                    double mn = 20;
                    Ln(0, trayHmm, 0, 0, sGreen);
                    Ln(0, trayHmm, mn, trayHmm, sGreen);
                    Ln(0, 0, mn, 0, sGreen);
                    Ln(widthMm, trayHmm, widthMm, 0, sGreen);
                    Ln(widthMm, trayHmm, widthMm - mn, trayHmm, sGreen);
                    Ln(widthMm, 0, widthMm - mn, 0, sGreen);
                    Ln(mn, 0, widthMm - mn, 0, thin ?? sGreen);
                }
                // dimension text type
                TextNoteType tntD = tnt;
                // The dimension text type is found or duplicated; its size is written only when it
                // is first created.
                try {
                    var zdt = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                        .Cast<TextNoteType>().FirstOrDefault(t => t.Name == "DRABEBEX-CT-DIM2");
                    if (zdt == null)
                    {
                        zdt = tnt.Duplicate("DRABEBEX-CT-DIM2") as TextNoteType;
                        zdt.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(0.004921259842519685);
                    }
                    tntD = zdt;
                } catch { }
                try {
                    // The colour is written on every run so it follows the current canvas.
                    if (zColors) { var zp = tntD.get_Parameter(BuiltInParameter.LINE_COLOR); if (zp != null) zp.Set(zr_dim); }
                } catch { }
                // cable tag text type (transparent, red)
                TextNoteType tagType = tntD;
                // Tag text type: found or duplicated, then size, background and colour are each
                // written on every run; if anything outside the inner tries fails, tags use the
                // dimension text type.
                try {
                    var ztg = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                        .Cast<TextNoteType>().FirstOrDefault(t => t.Name == "DRABEBEX-CT-TAG");
                    if (ztg == null) ztg = tnt.Duplicate("DRABEBEX-CT-TAG") as TextNoteType;
                    try { ztg.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(0.003937007874015748); } catch { }
                    try { var zbg = ztg.get_Parameter(BuiltInParameter.TEXT_BACKGROUND); if (zbg != null) zbg.Set(1); } catch { }
                    try { var zcl = ztg.get_Parameter(BuiltInParameter.LINE_COLOR); if (zcl != null) zcl.Set(255); } catch { }
                    tagType = ztg;
                } catch { }
                double cableTextMm0 = 12;
                // Converts the tag type's size from feet to millimetres (304.8 mm per foot) and
                // multiplies by the view scale 10; a 2 mm text gives 20 mm in drawing units.
                try { cableTextMm0 = tagType.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble() * 10 * 304.8; } catch { }

                // ---- texts: created now, centred (measure -> move) after the drawing ----
                var zPend = new List<ZTxt>();
                // Creates a horizontally centred text and records it for the centring pass. Middle
                // vertical alignment is set by reflection when the mode asks for it, and a
                // positive wrap width (mm) makes the note wrap at that width.
                ElementId ZT(string ztext, TextNoteType ztp, double zx0, double zy0, char zmd, double zfit, double zy2, double zwm) {
                    var tno = new TextNoteOptions(ztp.Id) { HorizontalAlignment = HorizontalTextAlignment.Center };
                    bool madeMid = false;
                    if (zmd=='M' || (FastCentre && zmd=='C'))   // middle alignment: no measuring needed afterwards
                        try {
                            var zvpar = typeof(TextNoteOptions).GetProperty("VerticalAlignment");
                            if (zvpar != null) { zvpar.SetValue(tno, Enum.Parse(zvpar.PropertyType, "Middle"), null); madeMid = true; }
                        } catch { }
                    // A wrapping width (mm) auto-wraps long strings onto several lines.
                    TextNote tn = null;
                    // The wrap width in drawing mm is divided by the view scale 10 and converted
                    // to feet, but is kept at least 1.05 × the type's minimum allowed width; e.g.
                    // a 120 mm cell gives a 12 mm note width.
                    if (zwm > 0) try {
                        double zmw = 0; try { zmw = TextElement.GetMinimumAllowedWidth(doc, ztp.Id); } catch { }
                        // If the wrapped creation throws, tn stays null and the note is created
                        // without a width on the next line.
                        tn = TextNote.Create(doc, view.Id, P(zx0, zy0), Math.Max(zwm*MM/10.0, zmw*1.05), ztext, tno);
                    } catch { tn = null; }
                    if (tn==null) tn = TextNote.Create(doc, view.Id, P(zx0, zy0), ztext, tno);
                    // The stored mode is 'M' when middle alignment was applied and 'C' when it was
                    // requested but not set, so that text is still centred later; 'B' and other
                    // modes are stored as given.
                    zPend.Add(new ZTxt{ Id=tn.Id, X=zx0, Y=zy0, Y2=zy2, Fit=zfit, Mode=(zmd=='M'||(FastCentre&&zmd=='C'))?(madeMid?'M':'C'):zmd, VMid=madeMid });
                    return tn.Id; }
                void DT(string str, double xm, double yb) => ZT(str, tntD, xm, yb, 'B', 0, 0, 0);   // dimension text: BOTTOM edge above the line
                double tick = 5;
                void Tick(double xm, double ym) => Ln(xm - tick, ym - tick, xm + tick, ym + tick, sRed);   // 45-degree tick

                // PER-CABLE layout: units (single cables or 3-core groups) packed per layer from the left;
                // a trefoil group puts the 3rd core ON TOP of the two bottom ones.
                var cabs = CableTrayCalc.Expand(dias);
                var cabD = cabs.Select(c => c.Dia).ToList();
                var dx = new double[cabs.Count]; var dyW = new double[cabs.Count];
                var layerOf = cabs.Select(c => c.Layer).ToList();
                // The lowest layer is the one whose tags hang below the tray and whose gaps make
                // the bottom dimension chain; with no cables it defaults to 1.
                int minLay = layerOf.Count > 0 ? layerOf.Min() : 1;
                double yCum = 0;
                // Per layer, the y of the line that carries its diameter dimensions.
                var straySpan = new Dictionary<int,double>();
                var layOrder = layerOf.Distinct().OrderBy(v => v).ToList();
                // 0 for a single cable; 1, 2 and 3 for bottom-left, bottom-right and third core of
                // a 3-core unit.
                var cIdx = new int[cabs.Count];
                bool trefoil = CableTrayCalc.IsTrefoil;
                foreach (int lay in layOrder)
                {
                    var lidx0 = Enumerable.Range(0, cabs.Count).Where(q => layerOf[q] == lay).ToList();
                    var rows = lidx0.Select(q => cabs[q]).ToList();
                    // Units are arrays of indexes into this layer's rows; Lefts turns the unit
                    // widths, the gap and the side margin into each unit's left x.
                    var units = CableTrayCalc.Units(rows);
                    var starts = CableTrayCalc.Lefts(units.Select(zf_u => CableTrayCalc.UnitWidth(rows, zf_u)).ToList(),
                                                     gapMm, sideMm);
                    double my = 0;
                    for (int u = 0; u < units.Count; u++)
                    {
                        var unit = units[u];
                        if (unit.Length == 3)
                        {
                            // Unit indexes are local to the layer and are mapped through lidx0 to
                            // positions in cabs.
                            int bt = lidx0[unit[0]], th = lidx0[unit[1]], tp = lidx0[unit[2]];
                            double d = cabD[bt];
                            cIdx[bt]=1; cIdx[th]=2; cIdx[tp]=3;
                            dx[bt]  = starts[u];          dyW[bt]  = yCum;                // bottom LEFT
                            dx[th]  = starts[u] + d;      dyW[th]  = yCum;                // bottom RIGHT
                            if (trefoil) {
                                dx[tp]  = starts[u] + d/2; dyW[tp]  = yCum + d*0.8660254;   // ON TOP of the bottom pair
                                my = Math.Max(my, d*1.8660254);
                            } else { dx[tp]  = starts[u] + 2*d; dyW[tp]  = yCum;         my = Math.Max(my, d); }
                        }
                        else { int ii = lidx0[unit[0]]; dx[ii] = starts[u]; dyW[ii] = yCum; my = Math.Max(my, cabD[ii]); }
                    }
                    // The dimension line sits 14 mm above the layer's tallest unit, and the next
                    // layer starts 28 mm above it; layers 40 and 30 mm high give spans at 54 and
                    // 112 and a final yCum of 98.
                    straySpan[lay] = yCum + my + 14; yCum = yCum + my + (lay != layOrder[layOrder.Count - 1] ? 28 : 0);
                }

                // tag bubbles below the tray
                double feG = -48;                        // bottom dimension line height
                int m0 = 2;                              // min. tag characters reserved
                // The number of reserved tag characters is the digit count of the cable count, at
                // least 2: 12 cables give 2 and 150 give 3.
                int mc0 = Math.Max(m0, dias.Count.ToString().Length);
                // Tag radius grows with text size and digit count and is at least 7 mm; 20 mm text
                // with 2 digits gives 20 × (0.56 + 0.35) = 18.2 mm.
                double tg0 = Math.Max(7, cableTextMm0 * (0.28 * mc0 + 0.35));   // tag radius (mm)
                // With a radius of 18.2 mm the tag centre is at -48 - 58 - 18.2 = -124.2 mm.
                double e_tag = feG - 58 - tg0;           // tag CENTRE
                var ends = new List<double> { 0 };       // bottom dimension extents (gap pairs)

                // ---- cable symbols (tracked so identical cables can be copied) ----
                var zTrk = new List<ElementId>(); bool zTrkOn = false;
                // Only elements created while tracking is on are collected, so one cable's ids can
                // later be copied or grouped.
                void zAdd(Element e3eq) { if (zTrkOn && e3eq != null) zTrk.Add(e3eq.Id); }
                // A full circle is drawn as two half arcs, both tracked for copying and grouping.
                void Circ(double cx, double cy, double r) {
                    var cc = P(cx, cy);
                    zAdd(doc.Create.NewDetailCurve(view, Arc.Create(cc, r*MM, 0, Math.PI, XYZ.BasisX, XYZ.BasisY)));
                    zAdd(doc.Create.NewDetailCurve(view, Arc.Create(cc, r*MM, Math.PI, 2*Math.PI, XYZ.BasisX, XYZ.BasisY))); }
                // Like Circ but red and untracked, used for tag bubbles.
                void Ring(double cx, double cy, double r) {
                    var cc = P(cx, cy);
                    foreach (var arc in new[] { Arc.Create(cc, r*MM, 0, Math.PI, XYZ.BasisX, XYZ.BasisY),
                                                Arc.Create(cc, r*MM, Math.PI, 2*Math.PI, XYZ.BasisX, XYZ.BasisY) })
                    { var dcl = doc.Create.NewDetailCurve(view, arc);
                      if (sRed != null) dcl.LineStyle = sRed; } }
                // solid filled-region type of a given colour
                ElementId zfill(string nm, byte cr, byte cg, byte cb) {
                    try {
                        var frts = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                        var frt = frts.FirstOrDefault(q => q.Name == nm);
                        if (frt == null)
                        {
                            var src = frts.FirstOrDefault();
                            if (src == null) return ElementId.InvalidElementId;
                            frt = src.Duplicate(nm) as FilledRegionType;
                            var solid = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, "<Solid fill>");
                            if (solid != null) frt.ForegroundPatternId = solid.Id;
                            frt.ForegroundPatternColor = new Color(cr, cg, cb);
                        }
                        return frt.Id;
                    } catch { return ElementId.InvalidElementId; }
                }
                var fCyan = zfill("DRABEBEX-CT-CYAN", 0,255,255);
                var fBlue = zfill("DRABEBEX-CT-BLUE2", 0,0,255);
                var fRed = zfill("DRABEBEX-CT-RED", 255,0,0);
                // Regions with an invalid type are skipped, and creation errors are ignored so one
                // bad region does not stop the drawing.
                void FR(ElementId fid, IList<CurveLoop> loops) {
                    if (fid == ElementId.InvalidElementId) return;
                    try { zAdd(FilledRegion.Create(doc, fid, view.Id, loops)); } catch { } }
                // A circle as a closed loop of two three-point arcs through its top and bottom
                // points.
                CurveLoop CL(double qx, double qy, double qr) {
                    var lp=new CurveLoop();
                    lp.Append(Arc.Create(P(qx+qr,qy),P(qx-qr,qy),P(qx,qy+qr)));
                    lp.Append(Arc.Create(P(qx-qr,qy),P(qx+qr,qy),P(qx,qy-qr)));
                    return lp; }
                // core outlines (unit radius): sector core and reduced (square-ish) core, with bulges per edge
                var zCoreT=new double[6][]{new double[]{-0.4067,0.7376},new double[]{0.4589,0.7063},new double[]{0.5047,0.5521},new double[]{0.0755,0.1529},new double[]{-0.0665,0.1603},new double[]{-0.4635,0.5871}};
                var zCoreTb=new double[]{-0.2768,-0.3969,0,-0.2614,0,-0.3969};
                var zCoreS=new double[6][]{new double[]{0.6262,-0.3717},new double[]{0.6516,0.3294},new double[]{0.5297,0.3754},new double[]{0.1821,0.0521},new double[]{0.1798,-0.0631},new double[]{0.5013,-0.4088}};
                var zCoreSb=new double[]{0.2768,0.3969,0,0.2614,0,0.3969};
                // Rotates each unit vertex by zk_zrot, scales it by the radius and moves it to the
                // centre, then builds the loop edge by edge, drawing each edge as a tracked detail
                // curve as well.
                CurveLoop zCore(double zk_zcx, double zk_zcy, double zk_zR, double[][] zk_zpts, double[] zk_zbul, double zk_zrot) {
                    double zk_zc=Math.Cos(zk_zrot), zk_zs=Math.Sin(zk_zrot);
                    var zk_Pt=new double[zk_zpts.Length][];
                    for(int zk_zi=0;zk_zi<zk_zpts.Length;zk_zi++) zk_Pt[zk_zi]=new double[]{zk_zcx+zk_zR*(zk_zpts[zk_zi][0]*zk_zc-zk_zpts[zk_zi][1]*zk_zs),zk_zcy+zk_zR*(zk_zpts[zk_zi][0]*zk_zs+zk_zpts[zk_zi][1]*zk_zc)};
                    var zk_lp=new CurveLoop();
                    for(int zk_zi=0;zk_zi<zk_Pt.Length;zk_zi++){
                        var zk_a=zk_Pt[zk_zi]; var zk_b=zk_Pt[(zk_zi+1)%zk_Pt.Length];
                        double zk_dx=zk_b[0]-zk_a[0],zk_dy=zk_b[1]-zk_a[1],zk_len=Math.Sqrt(zk_dx*zk_dx+zk_dy*zk_dy);
                        var zk_p1=P(zk_a[0],zk_a[1]); var zk_p2=P(zk_b[0],zk_b[1]);
                        Curve zk_c;
                        // An edge stays straight when its bulge is near zero or it is shorter than
                        // 1.2 mm; otherwise it becomes an arc through the midpoint pushed sideways
                        // by bulge × length / 2, so a 10 mm edge with bulge 0.4 sags 2 mm.
                        if(Math.Abs(zk_zbul[zk_zi])<1e-9 || zk_len<1.2) zk_c=Line.CreateBound(zk_p1,zk_p2);
                        else zk_c=Arc.Create(zk_p1,zk_p2,P((zk_a[0]+zk_b[0])/2+zk_dy*zk_zbul[zk_zi]/2,(zk_a[1]+zk_b[1])/2-zk_dx*zk_zbul[zk_zi]/2));
                        zk_lp.Append(zk_c); zAdd(doc.Create.NewDetailCurve(view,zk_c)); }
                    return zk_lp; }
                // one cable: cyan sheath ring, blue single core or red filler with blue cores
                void DrawCable(double qx, double qy, double qR, CableTrayCalc.CoreKind kind) {
                    // The sheath ring lies between R and 0.9028 R (20 mm gives 18.056 mm) and is
                    // filled as one region of an outer loop with an inner hole.
                    double inner = qR * 0.9028;
                    FR(fCyan, new List<CurveLoop>{ CL(qx,qy,qR), CL(qx,qy,inner) });
                    Circ(qx,qy,qR);
                    Circ(qx,qy,inner);
                    if (kind == CableTrayCalc.CoreKind.Core1) { FR(fBlue, new List<CurveLoop>{ CL(qx,qy,inner) }); return; }
                    var cores = new List<CurveLoop>();
                    const double deg = Math.PI / 180;
                    if (kind == CableTrayCalc.CoreKind.Core3) {
                        // Three sector cores 120 degrees apart, starting at 3.65 degrees.
                        foreach (double a in new double[]{3.65, 123.65, 243.65}) cores.Add(zCore(qx,qy,qR,zCoreT,zCoreTb,a*deg));
                    } else {
                        // Four cores at 0, 90, 180 and 270 degrees, with the reduced outline at 0
                        // replacing the 270-degree core when the kind is Core4Reduced.
                        foreach (double a in new double[]{0, 90, 180}) cores.Add(zCore(qx,qy,qR,zCoreT,zCoreTb,a*deg));
                        if (kind == CableTrayCalc.CoreKind.Core4Reduced) cores.Add(zCore(qx,qy,qR,zCoreS,zCoreSb,0));
                        else cores.Add(zCore(qx,qy,qR,zCoreT,zCoreTb,270*deg));
                    }
                    // The red filler is the inner circle with every core as a hole; each core is
                    // then filled blue on its own.
                    var red = new List<CurveLoop>{ CL(qx,qy,inner) };
                    red.AddRange(cores);
                    FR(fRed, red);
                    foreach (var cl in cores) FR(fBlue, new List<CurveLoop>{ cl });
                }

                // ---- slab, hangers, tray ----
                try
                {
                    // The green fill is used for the tray band; the slab uses a concrete fill type
                    // made only when a drafting pattern with "Concrete", or failing that "Sand",
                    // in its name exists.
                    ElementId fGreen = zfill("DRABEBEX-CT-GREENFILL", 0,255,0);
                    ElementId fConc = ElementId.InvalidElementId;
                    try
                    {
                        var frts = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                        var conc = frts.FirstOrDefault(q => q.Name == "DRABEBEX-CT-CONC");
                        if (conc == null)
                        {
                            var pats = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                                .Where(q => q.GetFillPattern().Target == FillPatternTarget.Drafting).ToList();
                            var pat = pats.FirstOrDefault(q => q.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0)
                                   ?? pats.FirstOrDefault(q => q.Name.IndexOf("Sand", StringComparison.OrdinalIgnoreCase) >= 0);
                            var src = frts.FirstOrDefault();
                            if (pat != null && src != null)
                            {
                                conc = src.Duplicate("DRABEBEX-CT-CONC") as FilledRegionType;
                                conc.ForegroundPatternId = pat.Id;
                                conc.ForegroundPatternColor = new Color(128, 128, 128);
                            }
                        }
                        if (conc != null) fConc = conc.Id;
                    }
                    catch { }
                    zf_frame(zf_slab, true, sGreen);
                    FR(fConc, new List<CurveLoop>{ zf_loop(zf_slab) });
                    zf_frame(zf_strip, true, sCyan);
                    // Hanger parts are built at -1 and +1 sign, mirroring them in the block's
                    // coordinates; zf_mx then puts x = ±265.1 at -15.1 and W + 15.1.
                    foreach (double zsg in new double[]{ -1, 1 })
                    {
                        double[][] Rect(double zxa, double zxb, double zya, double zyb) =>
                            new double[][]{ new double[]{zsg*zxa, zya}, new double[]{zsg*zxb, zya}, new double[]{zsg*zxb, zyb}, new double[]{zsg*zxa, zyb} };
                        zf_frame(Rect(265.1, 278.74, 0, 7.3), true, sCyan);
                        zf_frame(Rect(265.1, 278.74, -10, -17.3), true, sCyan);
                        zf_frame(Rect(268.73, 275.11, -17.3, -24.72), true, sCyan);
                        // Two rods run from the top of the upper plate (7.3) to the slab underside
                        // (215.4).
                        zf_frame(new double[][]{ new double[]{zsg*268.73, 7.3}, new double[]{zsg*268.73, 215.4} }, false, sCyan);
                        zf_frame(new double[][]{ new double[]{zsg*275.11, 7.3}, new double[]{zsg*275.11, 215.4} }, false, sCyan);
                    }
                    // The tray band and its fill are drawn only for a tray; a ladder got its own
                    // lines earlier.
                    if (!ladder)
                    {
                        zf_frame(zf_tray, true, sGreen);
                        FR(fGreen, new List<CurveLoop>{ zf_loop(zf_tray) });
                    }
                }
                catch { }
                log("slab / hangers / tray drawn");

                // Existing group type names are read only once, when the first group name is
                // needed.
                HashSet<string> gNames = null;
                var groups = new List<KeyValuePair<string,List<ElementId>>>();
                // identical cables COPY the first drawing instead of regenerating arcs and fills
                var cabMemo = new Dictionary<string, KeyValuePair<List<ElementId>,double[]>>();
                // Earth diameter for one expanded entry: if EarthCount of the description is zero
                // or more, only that many occurrences of the same row object keep the earth. With
                // a count of 1 and three occurrences, the first keeps it and the others get 0; a
                // negative count keeps it for all.
                Func<int,double> zEarthFor = zf_i => {
                    double e = cabs[zf_i].Earth;
                    if (e > 0) { int en = CableTrayCalc.EarthCount(cabs[zf_i].Desc);
                        if (en >= 0) { int seen = 0; for (int zj = 0; zj < zf_i; zj++) if (ReferenceEquals(cabs[zj], cabs[zf_i])) seen++;
                            if (seen >= en) e = 0; } }
                    return e; };
                for (int j = 0; j < cabs.Count; j++)
                {
                    double d = cabs[j].Dia;
                    double rad = d/2;
                    // cx is the cable centre x; y0 is its bottom, so its centre is y0 + rad.
                    double cx = dx[j] + rad;
                    double y0 = dyW[j];
                    long t0 = zSw.ElapsedTicks;
                    zTrk.Clear(); zTrkOn = true;
                    double e = zEarthFor(j);
                    // Only the group member at position 2 (trefoil) or 3 (flat) draws an earth,
                    // taken from the entry one or two places earlier; the other members draw none.
                    if (cIdx[j] > 0)                     // 3-core group: the group's earth sits beside its last bottom core
                        e = cIdx[j] == (trefoil ? 2 : 3) ? zEarthFor(j - (trefoil ? 1 : 2)) : 0;
                    var kind = CableTrayCalc.Kind(cabs[j].Desc);
                    // Cables with the same rounded diameter, core kind and earth share a key, e.g.
                    // "40|Core3|0".
                    string memoKey = Math.Round(d, 3).ToString(CultureInfo.InvariantCulture) + "|" + kind + "|" + Math.Round(e, 3).ToString(CultureInfo.InvariantCulture);
                    bool copied = false;
                    // The memo entry holds the ids of the first drawing and its left and bottom
                    // position.
                    if (cabMemo.TryGetValue(memoKey, out var zmPrev) && zmPrev.Key.Count > 0)
                    {
                        try
                        {
                            // The copy is moved by the difference between this cable's left and
                            // bottom and the stored position, converted to feet.
                            var zCopy = ElementTransformUtils.CopyElements(doc, zmPrev.Key,
                                new XYZ((dx[j]-zmPrev.Value[0])*MM,(y0-zmPrev.Value[1])*MM,0));
                            // A copy counts only when it yields as many elements as the source; a
                            // partial copy is deleted and the cable is drawn fresh.
                            if (zCopy != null && zCopy.Count == zmPrev.Key.Count) { zTrk.AddRange(zCopy); copied = true; }
                            else if (zCopy != null) try { doc.Delete(zCopy); } catch { }
                        }
                        catch { copied = false; }
                        if (!copied) zTrk.Clear();               // failed copy -> fresh draw
                    }
                    if (!copied)
                    {
                        // The earth circle of diameter e sits right of the cable on the same
                        // bottom; a 40 mm cable at x 100 with a 16 mm earth gets its earth centred
                        // at (148, y0 + 8).
                        DrawCable(cx, y0 + rad, rad, kind);
                        if (e > 0) DrawCable(dx[j] + d + e/2, y0 + e/2, e/2, CableTrayCalc.CoreKind.Core1);
                        // A fresh drawing replaces the memo entry, so later identical cables copy
                        // from it.
                        cabMemo[memoKey] = new KeyValuePair<List<ElementId>,double[]>(new List<ElementId>(zTrk), new double[]{dx[j], y0});
                    }
                    zTrkOn = false;
                    long t1 = zSw.ElapsedTicks;
                    accDraw += t1 - t0;
                    try
                    {
                        var ids = new List<ElementId>(zTrk);
                        // Groups are only queued here and created after the texts are centred; the
                        // name is "FROM to TO", or "CABLE n" when both are blank.
                        if (GroupCables && ids.Count > 0)
                        {
                            string gName = ((cabs[j].From ?? "").Trim() + " to " + (cabs[j].To ?? "").Trim()).Trim();
                            if (string.IsNullOrWhiteSpace(cabs[j].From) && string.IsNullOrWhiteSpace(cabs[j].To))
                                gName = "CABLE " + (dias.IndexOf(cabs[j]) + 1);
                            // Each listed character is replaced by "-" so the name can be used as
                            // a group type name.
                            foreach (char bad in new char[]{ '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                                gName = gName.Replace(bad, '-');
                            if (gNames == null)
                                gNames = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<GroupType>().Select(q => q.Name));
                            // A taken name gets a counter: "DB-1 to MDB" becomes "DB-1 to MDB
                            // (2)", then "(3)", and each chosen name is added to the set.
                            string unique = gName;
                            int gi = 2;
                            while (gNames.Contains(unique)) unique = gName + " (" + (gi++) + ")";
                            gNames.Add(unique);
                            groups.Add(new KeyValuePair<string,List<ElementId>>(unique, ids));
                        }
                    }
                    catch { }
                    accGroup += zSw.ElapsedTicks - t1;

                    // tag bubble: bottom layer -> below the tray, upper layers -> above their layer
                    string tag = (dias.IndexOf(cabs[j]) + 1).ToString();
                    // The tag number is the row's first position in dias plus one, matching the
                    // table's NO. column; in a 3-core group only the first member draws the tag,
                    // centred under the whole unit.
                    if (cIdx[j] > 0)
                    {
                        if (cIdx[j] == 1)
                        {
                            // The unit is 2d wide as a trefoil and 3d wide when flat.
                            double span = trefoil ? 2*d : 3*d;
                            double mid = dx[j] + span/2;
                            if (layerOf[j] == minLay)
                            {
                                // A bottom-layer unit adds its left and right edges to the chain,
                                // and its tag hangs from the tray bottom to the top of the bubble.
                                ends.Add(dx[j]); ends.Add(dx[j] + span);
                                Ln(mid, 0, mid, e_tag + tg0, sRed);
                                Ring(mid, e_tag, tg0);
                                ZT(tag, tagType, mid, e_tag, 'M', 0, 0, 0);
                            }
                            else
                            {
                                // Upper-layer tags sit 8 mm plus the radius above the layer's
                                // dimension line, with a leader from the top of the unit.
                                double ty = straySpan[layerOf[j]] + 8 + tg0;
                                Ln(mid, y0 + (trefoil ? d*1.8660254 : d), mid, ty - tg0, sRed);
                                Ring(mid, ty, tg0);
                                ZT(tag, tagType, mid, ty, 'M', 0, 0, 0);
                            }
                        }
                    }
                    else if (layerOf[j] == minLay)
                    {
                        ends.Add(dx[j]); ends.Add(dx[j] + d);
                        Ln(cx, 0, cx, e_tag + tg0, sRed);
                        Ring(cx, e_tag, tg0);
                        ZT(tag, tagType, cx, e_tag, 'M', 0, 0, 0);
                    }
                    else
                    {
                        double ty = straySpan[layerOf[j]] + 8 + tg0;
                        Ln(cx, y0 + d, cx, ty - tg0, sRed);
                        Ring(cx, ty, tg0);
                        ZT(tag, tagType, cx, ty, 'M', 0, 0, 0);
                    }
                }
                // The chain closes at the tray's right end, so pairs run from 0 to the first left
                // edge, between neighbours, and from the last right edge to W.
                ends.Add(widthMm);                       // tray's own right end
                log("cables: drawing " + ((double)accDraw / Stopwatch.Frequency).ToString("0.0", CultureInfo.InvariantCulture)
                    + " s, NewGroup " + ((double)accGroup / Stopwatch.Frequency).ToString("0.0", CultureInfo.InvariantCulture) + " s");

                // ---- dimension type ----
                DimensionType zDimT = null;
                // Integer parameters get the value rounded, others the value as given; missing,
                // read-only or failing parameters are skipped.
                void SetDimParam(BuiltInParameter zbp, double zv) {
                    try {
                        var p = zDimT.get_Parameter(zbp);
                        if (p == null || p.IsReadOnly) return;
                        if (p.StorageType == StorageType.Integer) p.Set((int)Math.Round(zv));
                        else p.Set(zv);
                    } catch { }
                }
                try
                {
                    // Uses DRABEBEX-CT-DIM if it exists; otherwise duplicates the first linear
                    // type whose name does not start with DRABEBEX, or the first linear type,
                    // under that name.
                    var linear = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                        .Where(q => q.StyleType == DimensionStyleType.Linear).ToList();
                    zDimT = linear.FirstOrDefault(q => q.Name == "DRABEBEX-CT-DIM");
                    if (zDimT == null && linear.Count > 0)
                        zDimT = linear.FirstOrDefault(q => !q.Name.StartsWith("DRABEBEX")) ?? linear[0];
                    if (zDimT != null && zDimT.Name != "DRABEBEX-CT-DIM")
                        zDimT = zDimT.Duplicate("DRABEBEX-CT-DIM") as DimensionType;
                    if (zDimT != null)
                    {
                        SetDimParam(BuiltInParameter.TEXT_SIZE, 0.00426509186351706);
                        SetDimParam(BuiltInParameter.TEXT_WIDTH_SCALE, 0.65);
                        SetDimParam(BuiltInParameter.TEXT_BACKGROUND, 1);
                        SetDimParam((BuiltInParameter)(-1006304), 255);
                        SetDimParam(BuiltInParameter.LINE_COLOR, zr_dim);
                    }
                }
                catch { }
                // DrabebexDimFmt receives the possibly null type and the dimension colour.
                try { DrabebexDimFmt.ApplyAll(doc, zDimT, zr_dim); } catch { }

                // Same as Ln but returns the curve, whose reference Dim needs.
                DetailCurve DLn(double x1, double y1, double x2, double y2, GraphicsStyle st) {
                    var curve = doc.Create.NewDetailCurve(view, Line.CreateBound(P(x1,y1),P(x2,y2)));
                    if (st != null) curve.LineStyle = st;
                    return curve;
                }
                // real dimension between two extension lines; drawn line + ticks + text if that fails
                void Dim(DetailCurve c1, DetailCurve c2, double xa, double xb, double ym) {
                    try {
                        var refs = new ReferenceArray();
                        refs.Append(c1.GeometryCurve.Reference);
                        refs.Append(c2.GeometryCurve.Reference);
                        Dimension dim = zDimT != null
                            ? doc.Create.NewDimension(view, Line.CreateBound(P(xa, ym), P(xb, ym)), refs, zDimT)
                            : doc.Create.NewDimension(view, Line.CreateBound(P(xa, ym), P(xb, ym)), refs);
                        if (dim == null) throw new InvalidOperationException();
                        try { dim.Prefix = ""; dim.Suffix = ""; dim.Above = ""; dim.Below = ""; } catch { }
                    } catch {
                        Tick(xa, ym);
                        Tick(xb, ym);
                        Ln(xa, ym, xb, ym, sRed);
                        DT((xb - xa).ToString("0.##", CultureInfo.InvariantCulture), (xa + xb) / 2, ym + 3);
                    }
                }
                // bottom chain: gaps between the bottom-layer cables and the tray ends
                if (dias.Count > 0)
                {
                    var ext = new DetailCurve[ends.Count];
                    // Every chain point gets a red extension line from -8 down to 8 mm below the
                    // dimension line.
                    for (int q = 0; q < ends.Count; q++) ext[q] = DLn(ends[q], -8, ends[q], feG - 8, sRed);
                    // Points are read in pairs and gaps under 0.5 mm are not dimensioned; a 600 mm
                    // tray with cables at 50–90 and 110–150 gets 50, 20 and 450.
                    for (int q = 0; 2*q + 1 < ends.Count; q++)
                        if (!(ends[2*q+1] - ends[2*q] < 0.5)) Dim(ext[2*q], ext[2*q+1], ends[2*q], ends[2*q+1], feG);
                }
                // cable diameters above each layer
                if (dias.Count > 0)
                {
                    for (int q = 0; q < cabs.Count; q++)
                    {
                        double ly = straySpan[layerOf[q]];
                        // A trefoil group gets one dimension, made on its first member, between
                        // the centres of its two bottom cores, i.e. one diameter; singles and
                        // flat-group cables are each dimensioned edge to edge.
                        if (cIdx[q] > 0 & trefoil)
                        {
                            if (cIdx[q] == 1)
                            {
                                double xa = dx[q] + cabD[q]/2, xb = dx[q] + cabD[q]*1.5;
                                var c1 = DLn(xa, dyW[q] + cabD[q], xa, ly + 6, sRed);
                                var c2 = DLn(xb, dyW[q] + cabD[q], xb, ly + 6, sRed);
                                Dim(c1, c2, xa, xb, ly);
                            }
                        }
                        else
                        {
                            var c1 = DLn(dx[q], dyW[q], dx[q], ly + 6, sRed);
                            var c2 = DLn(dx[q] + cabD[q], dyW[q], dx[q] + cabD[q], ly + 6, sRed);
                            Dim(c1, c2, dx[q], dx[q] + cabD[q], ly);
                        }
                    }
                }
                // overall tray width
                double topY = Math.Max(trayHmm, yCum + 40 + (layOrder.Count > 1 ? 40 : 0));
                // topY is at least the tray height; one layer with yCum 40 gives max(100, 80) =
                // 100 and the width dimension at 117.
                double dimY = topY + 17;
                var wl = DLn(0, topY + 3, 0, dimY + 6, sRed);
                var wr = DLn(widthMm, topY + 3, widthMm, dimY + 6, sRed);
                Dim(wl, wr, 0, widthMm, dimY);
                log("dimensions done");

                // -- TABLE --
                double[] colX = new double[6];
                // colX holds the cumulative left edge of each column relative to the table's left
                // side, with the total width in colX[5].
                for (int q = 0; q < 5; q++) colX[q+1] = colX[q] + zf_colW[q];
                // The table is centred under the tray.
                double tblX = widthMm/2 - tableW/2;
                // The table starts at least 40 mm below the lowest tag bubble, e.g. -124.2 - 18.2
                // - 40 = -182.4 rather than -64.
                double yTop = Math.Min(-40*k, e_tag - tg0 - 40);
                double yHdrTop = yTop - secH;
                double yBodyTop = yHdrTop - hdrH;
                double yBodyBot = yBodyTop - zf_rowsH.Sum();
                double reqW = 0;
                try
                {
                    // The required width is the largest RequiredRows result over the layers; a
                    // failure leaves it 0 and the ratio shows 0 %.
                    foreach (var lg in CableTrayCalc.Expand(dias).GroupBy(q => q.Layer))
                        reqW = Math.Max(reqW, CableTrayCalc.RequiredRows(lg, gapMm, sideMm));
                }
                catch { }
                // For 450 mm required on a 600 mm tray this reads "FILLING RATIO = 75 %"; a zero
                // width also gives 0.
                double fillPct = widthMm > 0 ? reqW / widthMm * 100 : 0;
                string fillText = "FILLING RATIO = " + Math.Round(fillPct).ToString(CultureInfo.InvariantCulture) + " %";
                // The filling ratio row is one base row height below the last body row.
                double yBottom = yBodyBot - rowH;
                double[] rowY = new double[dias.Count + 1];
                rowY[0] = yBodyTop;
                for (int q = 0; q < dias.Count; q++) rowY[q+1] = rowY[q] - zf_rowsH[q];
                // Empty cells are skipped; "|" becomes a carriage return so the note shows
                // separate lines, wrapped to the cell width given.
                void Cell(string str, double x, double yc, double wmm, TextNoteType ztx) {
                    if (string.IsNullOrEmpty(str)) return;
                    str = str.Replace("|", "\r");
                    ZT(str, ztx, x, yc, 'C', 0, 0, wmm);
                }
                // Grid lines: body top, between rows, body bottom and header top; the verticals
                // run only from the header top to the body bottom, leaving the title band and the
                // ratio row undivided.
                Ln(tblX, yBodyTop, tblX + tableW, yBodyTop, gridSt);
                for (int q = 1; q < dias.Count; q++) Ln(tblX, rowY[q], tblX + tableW, rowY[q], gridSt);
                for (int q = 1; q < colX.Length - 1; q++) Ln(tblX + colX[q], yHdrTop, tblX + colX[q], yBodyBot, gridSt);
                Ln(tblX, yBodyBot, tblX + tableW, yBodyBot, gridSt);
                Ln(tblX, yHdrTop, tblX + tableW, yHdrTop, gridSt);
                Ln(tblX, yTop, tblX + tableW, yTop, frameSt);
                Ln(tblX, yBottom, tblX + tableW, yBottom, frameSt);
                Ln(tblX, yTop, tblX, yBottom, frameSt);
                Ln(tblX + tableW, yTop, tblX + tableW, yBottom, frameSt);
                // The title is centred in the band above the header, wrapped to the table width
                // less 14k.
                Cell(zf_title, tblX + tableW/2, yTop - secH/2, tableW - 14*k, ttlType);
                for (int q = 0; q < zf_hdr.Length; q++)
                    Cell(zf_hdr[q], tblX + (colX[q] + colX[q+1])/2, yHdrTop - hdrH/2, colX[q+1] - colX[q] - 14*k, hdrType);
                for (int r = 0; r < dias.Count; r++)
                {
                    var c = dias[r];
                    double ry = (rowY[r] + rowY[r+1]) / 2;
                    // Built the same way as the O.D text measured earlier, so it fits the column
                    // sized for it.
                    string feeder = c.Earth > 0 ? "(" + Fmt1(c.Dia) + "+" + Fmt1(c.Earth) + ")" : Fmt1(c.Dia);
                    // The table shows desc0, with any appended earth name. Row heights and
                    // column widths were measured with the same text.
                    string[] cells = new string[] { (r + 1).ToString(), c.From, c.To, zf_rowsData[r][3], feeder };
                    for (int q = 0; q < cells.Length; q++)
                        Cell(cells[q], tblX + (colX[q] + colX[q+1])/2, ry, colX[q+1] - colX[q] - 14*k, bodyType);
                }
                Cell(fillText, tblX + tableW/2, (yBodyBot + yBottom)/2, tableW - 14*k, hdrType);

                // -- SECTION BOX: frame around the whole section + rounded title box --
                try
                {
                    // Title box size and corner radius scale with k, e.g. 368 × 99.2 mm with a
                    // 19.2 mm radius at k = 1.6.
                    double boxW = 230*k;
                    double boxH = 62*k;
                    double zbr = 12*k;
                    double bx = tblX + tableW/2;
                    // The frame's top line runs through the title box centre, at the height the
                    // vertical slot offset was aligned to.
                    double by0 = zf_my(245.4) + 86.2*k;
                    double yBot = yBottom - 25.6*k;
                    double half = widthMm/2;
                    // Same half-extent as view_L_mm, so the frame's left edge is where the slot x
                    // placed it.
                    double ext = Math.Max(tableW/2 + 68.65*k, widthMm/2 + 72.25 + 60);
                    double xL = half - ext;
                    double xR = half + ext;
                    // The frame's left, right, top and bottom, including the offsets, are
                    // registered in the view's grid so the next section is placed clear of this
                    // one; the same four values are packed into the title below.
                    zfGrid.Items.Add(new double[]{ xL + offMm, xR + offMm, by0 + offYmm, yBot + offYmm });
                    double bL = bx - boxW/2, bR = bx + boxW/2, bB = by0 - boxH/2, bT = by0 + boxH/2;
                    // The top line is split around the title box and the box sides are shortened
                    // by the corner radius.
                    Ln(xL, by0, bL, by0, sRed);
                    Ln(bR, by0, xR, by0, sRed);
                    Ln(xR, by0, xR, yBot, sRed);
                    Ln(xR, yBot, xL, yBot, sRed);
                    Ln(xL, yBot, xL, by0, sRed);
                    Ln(bL + zbr, bT, bR - zbr, bT, sRed);
                    Ln(bL + zbr, bB, bR - zbr, bB, sRed);
                    Ln(bL, bB + zbr, bL, bT - zbr, sRed);
                    Ln(bR, bB + zbr, bR, bT - zbr, sRed);
                    // Each rounded corner is a quarter arc through its 45-degree point, offset
                    // from the corner centre by zsx and zsy.
                    void Corner(double zccx, double zccy, double zsx, double zsy) {
                        double d45 = zbr * 0.70710678;
                        var arc = Arc.Create(P(zccx + zsx*zbr, zccy), P(zccx, zccy + zsy*zbr), P(zccx + zsx*d45, zccy + zsy*d45));
                        var dcl = doc.Create.NewDetailCurve(view, arc);
                        if (sRed != null) dcl.LineStyle = sRed;
                    }
                    Corner(bR - zbr, bT - zbr, 1, 1);
                    Corner(bL + zbr, bT - zbr, -1, 1);
                    Corner(bL + zbr, bB + zbr, -1, -1);
                    Corner(bR - zbr, bB + zbr, 1, -1);
                    // Middle-aligned when FastCentre is on, otherwise measured and moved like the
                    // other 'C' texts.
                    ZT(sectionName, titleType, bx, by0, 'C', 0, 0, 0);
                    // the section title carries the packed input, so the section can be re-generated
                    try
                    {
                        // The title note is found among the created texts by its exact text; only
                        // the first match is written, and a missing or read-only Comments
                        // parameter stops the search.
                        foreach (ZTxt zq in zPend)
                        {
                            var stn = doc.GetElement(zq.Id) as TextNote;
                            if (stn == null) continue;
                            if ((stn.Text ?? "").Trim() != sectionName) continue;
                            var cp = stn.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (cp == null || cp.IsReadOnly) break;
                            cp.Set(CtSecStore.Pack(no, new double[]{ xL + offMm, xR + offMm, by0 + offYmm, yBot + offYmm }, widthMm, gapMm, sideMm, ladder, dias));
                            break;
                        }
                    }
                    catch { }
                }
                catch { }
                log("table + texts created (" + zPend.Count + " texts)");

                // ---- centre texts: measure -> move ----
                if (zPend.Any(zq => zq.Mode != 'M'))
                {
                    // A regenerate is needed so the bounding boxes reflect the new texts before
                    // they are measured.
                    doc.Regenerate();
                    log("  regenerate for measuring");
                    var moves = new List<KeyValuePair<ElementId, XYZ>>();
                    foreach (ZTxt zq in zPend)
                    {
                        try
                        {
                            if (zq.Mode == 'M') continue;
                            var el = doc.GetElement(zq.Id);
                            if (el == null) continue;
                            var bb = el.get_BoundingBox(view);
                            if (bb == null) continue;
                            // Measured centre and size of the text in drawing mm, offsets
                            // included.
                            double mx = (bb.Min.X + bb.Max.X) / 2 / MM;
                            double my = (bb.Min.Y + bb.Max.Y) / 2 / MM;
                            double bw = (bb.Max.X - bb.Min.X) / MM;
                            double bh = (bb.Max.Y - bb.Min.Y) / MM;
                            double ty;
                            // 'C' centres on Y, 'B' puts the bottom edge on Y, and other modes put
                            // the bottom on Y when there is no fit width or the text fits,
                            // otherwise the top edge on Y2.
                            if (zq.Mode == 'C') ty = zq.Y;
                            else if (zq.Mode == 'B') ty = zq.Y + bh/2;
                            else ty = (zq.Fit <= 0 || bw <= zq.Fit) ? zq.Y + bh/2 : zq.Y2 - bh/2;
                            // Each move is the target point plus offsets minus the measured
                            // centre; all moves are collected first and applied in a second loop.
                            moves.Add(new KeyValuePair<ElementId, XYZ>(zq.Id, new XYZ((zq.X + offMm - mx) * MM, (ty + offYmm - my) * MM, 0)));
                        }
                        catch { }
                    }
                    log("  boxes read (" + moves.Count + ")");
                    foreach (var mv in moves)
                    {
                        try { ElementTransformUtils.MoveElement(doc, mv.Key, mv.Value); } catch { }
                    }
                }
                log("texts centred");
                if (groups.Count > 0)
                {
                    foreach (var g in groups)
                    {
                        // Each queued cable's ids become one group whose type takes the unique
                        // name; a failing group is skipped.
                        try { doc.Create.NewGroup(g.Value).GroupType.Name = g.Key; } catch { }
                    }
                    log("cable groups created (" + groups.Count + ")");
                }
                // Commits only after texts are centred and groups are made, so the whole section
                // appears in one step.
                tx.Commit();
                log("COMMIT done");
                try
                {
                    // Timing lines are appended under the user's application data folder in
                    // DRABEBEX, headed by a timestamp and the section name; any file error is
                    // ignored.
                    string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "cable_tray_timing.log");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath));
                    System.IO.File.AppendAllText(logPath, "---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + sectionName + "\r\n" + zLog.ToString());
                }
                catch { }
                // Returns the new view or the target the section was added to.
                return view;
            }
        }
    }
}
