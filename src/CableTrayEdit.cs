using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX {
/* ==========================================================================
 * EDIT an existing cable-tray section in place.
 *
 * The user does not want a brand-new section when it turns out there are one
 * or two more cables: they want to change *that* section.  We reuse the whole
 * generator (CableTraySection is the single code path - nothing about the
 * drawing changes) and put the result back under the SAME number, at the
 * title's place, then remove the old geometry.  The only work here is to
 * recover the state the section was made from, and it reads the table that
 * is already drawn rather than any stored record: the drawing is the single
 * source of truth and it cannot drift out of step with what is on it.
 * ==================================================================== */
internal static class CableTrayEdit {
    static readonly Regex RxTitle =
        new Regex(@"^\s*SECTION\s+(\d+)-\s*\d+");

    // One millimetre, in feet.
    const double MM = 0.0032808398950131233;

    static string Flat(TextNote t) { return ((t.Text ?? "").Replace("\r", " ").Replace("\n", " ")).Trim(); }

    /* The strip a section owns is found from where the titles sit now: it is
     * centred on this section's title and reaches half way to the nearest
     * title of another section on the same row.  Downwards it stops just
     * above the next title below it in that column. */
    internal static bool TryBegin(UIDocument uidoc, out CtEditCtx ctx, ViewDrafting forceView = null,
                                   TextNote forceTitle = null, bool silent = false) {
        ctx = null;
        var doc = uidoc.Document;
        var view = forceView ?? (doc.ActiveView as ViewDrafting);
        if (view == null) return false;
        var texts = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
        var titles = texts.Where(t => RxTitle.IsMatch(t.Text ?? "")).ToList();
        if (titles.Count == 0) return false;

        // Centre of the bounding box of every element in the view, once.
        var elems = new List<KeyValuePair<Element, XYZ>>();
        foreach (var e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()) {
            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(view); } catch { }
            if (bb != null) elems.Add(new KeyValuePair<Element, XYZ>(e, (bb.Min + bb.Max) / 2.0));
        }

        // Strip bounds are returned as { xMin, xMax, yMin, yMax } in feet; a title counts as on
        // the same row within 50 mm in Y, and titles less than 1 mm apart in X are ignored.
        Func<TextNote, double[]> privateStrip = t => {
            double tx = t.Coord.X, ty = t.Coord.Y;
            var sameRow = titles.Where(o => !ReferenceEquals(o, t) && Math.Abs(o.Coord.Y - ty) < 50 * MM)
                                .Select(o => Math.Abs(o.Coord.X - tx)).Where(d => d > MM).ToList();

            // With no other title on the row, a fixed half-width of 2.0866 ft is used, which is
            // 636 mm at 304.8 mm per foot.
            double strip = sameRow.Count > 0 ? sameRow.Min() / 2.0 : 2.0866141732283463;

            // Lower edge: just above the next title below in this column.
            double bot = ty - 20000 * MM;
            foreach (var o in titles) {
                if (o.Coord.Y < ty - 100 * MM && Math.Abs(o.Coord.X - tx) < strip &&
                    o.Coord.Y + 200 * MM > bot)
                    bot = o.Coord.Y + 200 * MM;
            }
            return new[] { tx - strip, tx + strip, bot, ty + 200 * MM };
        };

        TextNote tTitle = forceTitle != null
            ? titles.FirstOrDefault(t0 => t0.Id == forceTitle.Id) : null;

        // Selection first, so a pick IS an intent even when the picked table
        // corresponds to no current title.
        var sel = forceTitle != null ? new List<ElementId>() : uidoc.Selection.GetElementIds().ToList();

        if (forceTitle == null) {
            if (sel.Count > 0) {
                XYZ ref0 = null;
                foreach (var id in sel) {
                    foreach (var kv in elems) if (kv.Key.Id == id) { ref0 = kv.Value; break; }
                    if (ref0 != null) break;
                }
                if (ref0 != null) {
                    foreach (var t in titles) {
                        var r = privateStrip(t);
                        // A picked element inside a strip chooses that title; if it is in none,
                        // the title with the least X plus Y distance is used instead.
                        if (ref0.X >= r[0] && ref0.X <= r[1] && ref0.Y >= r[2] && ref0.Y <= r[3]) { tTitle = t; break; }
                    }
                    if (tTitle == null)
                        tTitle = titles.OrderBy(t => Math.Abs(t.Coord.X - ref0.X) + Math.Abs(t.Coord.Y - ref0.Y)).First();
                }
            } else if (titles.Count == 1) tTitle = titles[0];
        }
        if (tTitle == null) return false;

        var rg = privateStrip(tTitle);
        var ids = elems.Where(kv => kv.Value.X >= rg[0] && kv.Value.X <= rg[1] && kv.Value.Y >= rg[2] && kv.Value.Y <= rg[3])
                       .Select(kv => kv.Key).ToList();
        var tns = ids.OfType<TextNote>().ToList();
        var tm = RxTitle.Match(tTitle.Text ?? "");
        int no = 1;
        // If the number cannot be parsed, no stays 1.
        if (tm.Success) int.TryParse(tm.Groups[1].Value, out no);
        TextNote Find(string key) { return tns.FirstOrDefault(t => Flat(t).StartsWith(key, StringComparison.OrdinalIgnoreCase)); }
        var wTxt = tns.FirstOrDefault(t => {
            var f = Flat(t);
            return Regex.IsMatch(f, @"^CABLE\s+(TRAY|LADDER)\s+WIDTH\s*\(", RegexOptions.IgnoreCase); });
        TextNote noT = Find("NO."), fromT = Find("FROM"), toT = Find("TO"),
            feedT = Find("FEEDER"), odT = Find("O.D");
        if (noT == null || fromT == null || toT == null || feedT == null || odT == null) {
            DrabebexMsg.Task("DRABEBEX - Edit Cable Tray section", "The table of SECTION " + no + "-" + no + " could not be read (header not found). Nothing was changed.");
            return false;
        }
        double headY = noT.Coord.Y;
        var cols = new[] { noT.Coord.X, fromT.Coord.X, toT.Coord.X, feedT.Coord.X, odT.Coord.X };

        // Group by row (Y) and take cells by column index.  Rows below the
        // header only.
        var hits = new List<Tuple<double, int, TextNote>>();
        foreach (var t in tns) {
            // Only notes more than 10 mm below the header line count as rows; each one goes to the
            // nearest header column by X.
            if (t.Coord.Y >= headY - 10 * MM) continue;
            int ci = 0; double best = double.MaxValue;
            for (int k = 0; k < 5; k++) {
                double d = Math.Abs(t.Coord.X - cols[k]);
                if (d < best) { best = d; ci = k; }
            }
            hits.Add(Tuple.Create(t.Coord.Y, ci, t));
        }
        var rows = new List<List<Tuple<double, int, TextNote>>>();
        // Notes taken from top to bottom join the current row while within 15 mm in Y of its first
        // note.
        foreach (var h in hits.OrderByDescending(c2 => c2.Item1)) {
            if (rows.Count > 0 && Math.Abs(rows[rows.Count - 1][0].Item1 - h.Item1) < 15 * MM)
                rows[rows.Count - 1].Add(h);
            else rows.Add(new List<Tuple<double, int, TextNote>> { h });
        }
        var cables = new List<CableTrayState.Saved>();
        // The O.D cell reads as "d" or "d+e", with optional brackets; the first number is the
        // diameter and the second is the earth.
        var numRx = new Regex(@"^\(?\s*([0-9]+(?:\.[0-9]+)?)\s*(?:\+\s*([0-9]+(?:\.[0-9]+)?))?\s*\)?$");
        foreach (var row in rows) {
            Func<int, TextNote> cell = ci => row.Where(x => x.Item2 == ci).Select(x => x.Item3).FirstOrDefault();
            // The FROM and TO headers sit over the NO. and FROM values, so From comes from column
            // 1 and To from column 2; column 3 holds the description and earth name.
            var nT = cell(1); var fT = cell(2); var tT = cell(3); var odC = cell(4);
            string od = odC != null ? Flat(odC) : "";
            var m5 = numRx.Match(od);
            var desc = tT != null ? ((tT.Text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList()) : new List<string>();
            // A row with no O.D number and no FROM or TO cell continues the earth name of the
            // previous cable; with no previous cable it is dropped.
            if (!m5.Success && nT == null && fT == null) {
                // A continuation line: join it into the previous row.
                if (cables.Count > 0 && desc.Count > 0)
                    cables[cables.Count - 1].EarthName = (cables[cables.Count - 1].EarthName + " " + string.Join(" ", desc)).Trim();
                continue;
            }
            double d5 = 0, d6 = 0;
            if (m5.Success) {
                double.TryParse(m5.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d5);
                if (m5.Groups[2].Success) double.TryParse(m5.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d6);
            }
            cables.Add(new CableTrayState.Saved {
                Desc = desc.Count > 0 ? desc[0] : "",
                EarthName = desc.Count > 1 ? string.Join(" ", desc.Skip(1)) : "",
                From = nT != null ? Flat(nT) : "",
                To = fT != null ? Flat(fT) : "",
                Dia = d5, Earth = d6, Layer = 1 });
        }
        if (cables.Count == 0) {
            DrabebexMsg.Task("DRABEBEX - Edit Cable Tray section", "No cable row was found in the table of SECTION " + no + "-" + no + ". Nothing was changed.");
            return false;
        }

        double width = 0; bool ladder = false;
        if (wTxt != null) {
            var wm = Regex.Match(Flat(wTxt), @"\(\s*([0-9]+(?:\.[0-9]+)?)\s*cm", RegexOptions.IgnoreCase);
            // The width text is in cm and is stored in mm, so "(30 cm" gives 300; when no width is
            // found it stays 0 and is shown as "?".
            double wc; if (wm.Success && double.TryParse(wm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out wc)) width = wc * 10;
            ladder = Flat(wTxt).IndexOf("LADDER", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        if (!silent) {
            if (DrabebexMsg.Task("DRABEBEX - Cable Tray",
                    "Edit SECTION " + no + "-" + no + "?\n\n" + cables.Count + " cable(s), " +
                    (ladder ? "ladder" : "tray") + " width " + (width > 0 ? (width / 10.0).ToString("0.#", CultureInfo.InvariantCulture) + " cm" : "?") + ".\n\n" +
                    "Yes = open it in the Cable Tray window; after OK it is drawn again in the same place with the same number, and the old drawing is deleted\n" +
                    "No = a new section as usual",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No, TaskDialogResult.Yes)
                != TaskDialogResult.Yes) return false;
        }
        // The shared window state is filled only when the user is being asked; silent width
        // updates leave it alone.
        if (!silent) { CableTrayState.Rows = cables; CableTrayState.Ladder = ladder; CableTrayState.ForceWidthMm = width; }
        ctx = new CtEditCtx { View = view, No = no, TitlePos = tTitle.Coord, Rows = cables, WMm = width, Ladder = ladder };
        ctx.Ids.AddRange(ids.Select(e => e.Id));
        return true;
    }

    internal static void Finish(UIDocument uidoc, CtEditCtx ctx, CableTrayWindow win) {
        Redraw(uidoc, ctx, win.Cables, win.TrayWidthMm, win.GapMm, win.SideMm, win.Ladder);
    }

    /* Re-draw just the width in place (the width box goes live, no reopening).
     * Finds the section by its number in any drafting view. */
    internal static bool UpdateWidth(UIDocument uidoc, int no, double wMm) {
        var doc = uidoc.Document;
        foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()) {
            if (v.IsTemplate) continue;
            TextNote title = null;
            foreach (var t in new FilteredElementCollector(doc, v.Id).OfClass(typeof(TextNote)).Cast<TextNote>()) {
                var m = RxTitle.Match(t.Text ?? "");
                int n;
                if (m.Success && int.TryParse(m.Groups[1].Value, out n) && n == no) { title = t; break; }
            }
            if (title == null) continue;
            CtEditCtx ctx;
            // Only the first drafting view holding this number is tried; if reading it fails, no
            // other view is searched.
            if (!TryBegin(uidoc, out ctx, v, title, true) || ctx == null || ctx.Rows == null) return false;
            // Rows read with no diameter are dropped before a silent redraw, and if none are left
            // nothing is redrawn.
            var cables = ctx.Rows.Select(r => new CableTrayRow {
                Desc = CableTrayWindow.MergedDesc(r.Desc, r.EarthName), Dia = r.Dia, From = r.From, To = r.To,
                Earth = r.Earth, Layer = r.Layer, EarthName = r.EarthName })
                .Where(r => r.Dia > 0).ToList();
            if (cables.Count == 0) return false;
            Redraw(uidoc, ctx, cables, wMm, CableTrayState.Gap, CableTrayState.Side, ctx.Ladder);
            return true;
        }
        return false;
    }

    static void Redraw(UIDocument uidoc, CtEditCtx ctx, List<CableTrayRow> cables,
                       double wMm, double gapMm, double sideMm, bool ladder) {
        var doc = uidoc.Document;
        var view = ctx.View;
        var before = new HashSet<ElementId>(new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().Select(e => e.Id));
        CableTraySection.Create(doc, cables, wMm, gapMm, sideMm, ladder, view);
        // Create gives the new section the next free number, which can differ from the edited one;
        // the title is found by this number and then rewritten to ctx.No.
        int newNo = CableTraySection.LastNo;
        // The new section is created before this transaction opens, so its elements are found as
        // those absent from the snapshot taken before Create; the old ones are deleted here, and
        // the new ones are moved and renumbered in the same transaction.
        using (var tx = new Transaction(doc, "DRABEBEX - edit Cable Tray section")) {
            tx.Start();
            try { var fo = tx.GetFailureHandlingOptions(); fo.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor()); tx.SetFailureHandlingOptions(fo); } catch { }
            var now = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().Where(e => !before.Contains(e.Id)).ToList();
            // Only a title among the new elements counts, so the old title, which carries the same
            // text pattern, is never picked up here.
            var newT = now.OfType<TextNote>().FirstOrDefault(t => Regex.IsMatch(t.Text ?? "", @"^\s*SECTION\s+" + newNo + @"-"));
            var remove = ctx.Ids.Where(id => doc.GetElement(id) != null).ToList();
            try { doc.Delete(remove); }
            catch { foreach (var id in remove) { try { if (doc.GetElement(id) != null) doc.Delete(id); } catch { } } }
            if (newT != null) {
                // The offset from the new title to the old title's place is applied in XY only, so
                // the section lands where it was; a shift under 1e-6 ft is skipped.
                var dv = ctx.TitlePos - newT.Coord;
                dv = new XYZ(dv.X, dv.Y, 0);
                // Elements already removed by the delete above are left out of the move, because
                // they fail IsValidObject.
                var moved = now.Where(e => e.IsValidObject).Select(e => e.Id).ToList();
                if (dv.GetLength() > 1e-6) { try { ElementTransformUtils.MoveElements(doc, moved, dv); } catch { } }
                try { newT.Text = "SECTION " + ctx.No + "-" + ctx.No; } catch { }
            }
            tx.Commit();
        }
        // Refresh the per-cable labels in one pass.
        try {
            using (var tx = new Transaction(doc, "DRABEBEX - Cable Tray labels")) {
                tx.Start();
                // Labels are refreshed after the section is final, one array of description, from
                // and to for each cable, keyed by the kept number.
                CtLabelSync.RefreshSection(doc, ctx.No, cables.Select(x => new[] { x.Desc ?? "", x.From ?? "", x.To ?? "" }).ToList());
                tx.Commit();
            }
        } catch { }
        try { uidoc.ActiveView = view; } catch { }
    }

}
}
