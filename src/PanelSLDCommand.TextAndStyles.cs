/*
 * Drawing helpers for the nested Sketch class: filled polygons, tapered bands, text notes, word
 * wrapping, and lookup or creation of line sub-categories, line patterns and a solid filled-region
 * type. Created shapes and texts record their ids in ShapeIds and TextIds. Centred texts are
 * queued in _centered and only land on their target once FixCentered regenerates the document and
 * moves them. Style and solid-fill lookups first try the _batch cache, then scan the document and
 * create what is missing. Fixed stroke tables describe breaker symbols.
 */
#nullable disable
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DRABEBEX;
using Autodesk.Revit.Attributes;

namespace DRABEBEX
{
    /// <summary>
    /// Build a single-line diagram (SLD) view for a selected panel or switchboard:
    /// reads the electrical system downstream (panel/SWB + sub-feeders),
    /// lays the boards out as a tree graph in a drafting view and draws the feed lines
    /// with breaker symbols.
    /// </summary>
    public partial class PanelSLDCommand : IExternalCommand
    {
        partial class Sketch
        {
            private bool FillColor(Color col, params XYZ[] pts)
            {
                // In text-only mode nothing is drawn, but the call reports success so callers do
                // not draw their fallback stroke either.
                if (TextOnly) return true;
                if (_solid == null) return false; // no solid fill type: caller falls back to a stroke
                // When Flip is set and _up is false, the point order is reversed, so the loop is
                // traversed in the opposite direction.
                if (Flip && !_up) pts = pts.Reverse().ToArray();
                try
                {
                    var loop = new CurveLoop();
                    // The modulo closes the loop, so three points give edges 0-1, 1-2 and 2-0. Two
                    // equal consecutive points make Line.CreateBound throw, and the outer catch
                    // then returns false.
                    for (int i = 0; i < pts.Length; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Length]));
                    var fr = FilledRegion.Create(_doc, _solid.Id, _view.Id, new List<CurveLoop> { loop });
                    // The id is recorded before the overrides are applied, so the region is still
                    // tracked if colouring fails.
                    ShapeIds.Add(fr.Id);
                    try
                    {
                        // The per-view override paints both the solid pattern and the outline in
                        // col. If this fails the region stays with its type's colours and is still
                        // counted as drawn.
                        OverrideGraphicSettings og = new OverrideGraphicSettings();
                        og.SetSurfaceForegroundPatternId(_solid.ForegroundPatternId);
                        og.SetSurfaceForegroundPatternColor(col);
                        og.SetProjectionLineColor(col);
                        _view.SetElementOverrides(fr.Id, og);
                    }
                    catch { }
                    return true;
                }
                catch { return false; }
            }
            private void Wide(double x1, double y1, double x2, double y2, double w0, double w1)
            {
                // Filled band between two widths; w1 = 0 tapers to a point at the far end.
                double dx = x2 - x1, dy = y2 - y1, L = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length segment has no direction, and the normal below would divide by
                // zero.
                if (L < 1e-9) return;
                // (nx, ny) is the unit normal to the left of the direction. From (0,0) to (2,0):
                // dx=2, L=2, n=(0,1), so w0=0.4 puts the start corners at (0,0.2) and (0,-0.2).
                double nx = -dy / L, ny = dx / L;
                double mn = MinThick;                                        // minimum width
                // Only positive widths below MinThick are raised. Zero or negative stays as is, so
                // w1 <= 0 still means taper.
                if (w0 > 0 && w0 < mn) w0 = mn;
                if (w1 > 0 && w1 < mn) w1 = mn;
                bool det;
                if (w1 <= 0)
                {
                    // Triangle: both start corners plus the end point itself.
                    det = Fill(
                        P(x1 + nx * w0 / 2, y1 + ny * w0 / 2),
                        P(x2, y2),
                        P(x1 - nx * w0 / 2, y1 - ny * w0 / 2));
                }
                else
                {
                    // Corners go start-left, end-left, end-right, start-right, so the outline does
                    // not cross itself.
                    det = Fill(
                        P(x1 + nx * w0 / 2, y1 + ny * w0 / 2),
                        P(x2 + nx * w1 / 2, y2 + ny * w1 / 2),
                        P(x2 - nx * w1 / 2, y2 - ny * w1 / 2),
                        P(x1 - nx * w0 / 2, y1 - ny * w0 / 2));
                }
                // If the fill could not be made, a thin red line marks the segment instead.
                if (!det) Ln(x1, y1, x2, y2, _red);
            }
            // Panel text centred on the given point; the exact adjustment is done later
            // after a regeneration in FixCentered.
            private void CenterTxt(double cx, double cy, string s)
            {
                // Blank text creates no note and is not queued for centring.
                if (string.IsNullOrWhiteSpace(s)) return;
                var opt = new TextNoteOptions(_textTypeBig)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Center,
                    Rotation = 0
                };
                // Centre alignment only handles the horizontal axis relative to the insertion
                // point. The remaining offset is corrected in FixCentered from the real bounding
                // box.
                var n = TextNote.Create(_doc, _view.Id, P(cx, cy), s, opt);
                TextIds.Add(n.Id);
                // The target point is stored with the note, because FixCentered compares it
                // against the box centre.
                _centered.Add(new KeyValuePair<TextNote, XYZ>(n, P(cx, cy)));
            }
            // Regenerate, then move each centred text so its bounding box centre lands on its target point.
            private void FixCentered()
            {
                if (_centered.Count == 0) return;
                // Bounding boxes of new notes are only reliable after regeneration. If it fails,
                // the loop still runs and notes without a box are skipped.
                try { _doc.Regenerate(); _regenDone = true; }
                catch { }
                foreach (var e in _centered)
                {
                    try
                    {
                        var bb = e.Key.get_BoundingBox(_view);
                        // A note with no bounding box in this view is left where it was created.
                        if (bb == null) continue;
                        var c = (bb.Min + bb.Max) * 0.5;
                        // Only X and Y are corrected. With target (10,5) and box centre (10,5.3),
                        // the move is (0,-0.3,0).
                        var d = new XYZ(e.Value.X - c.X, e.Value.Y - c.Y, 0);
                        // Offsets below 1e-6 are ignored, which avoids moves that would change
                        // nothing visible.
                        if (d.GetLength() > 1e-6) ElementTransformUtils.MoveElement(_doc, e.Key.Id, d);
                    }
                    catch { }
                }
                // The queue is emptied, so a later call does not move the same notes again.
                _centered.Clear();
            }

            /// <summary>
            /// Unlike TxtN, this returns nothing and can use the big text type and a rotation.
            /// </summary>
            private void Txt(double x, double y, string s, HorizontalTextAlignment al, double rot, bool big = false)
            {
                if (string.IsNullOrWhiteSpace(s)) return;
                MkText(big ? _textTypeBig : _textType, x, y, s, al, rot);
            }
            /// <summary>
            /// Returns the created note, or null for blank text, so callers can work with it
            /// further.
            /// </summary>
            private TextNote TxtN(double x, double y, string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return null;
                return MkText(_textType, x, y, s, HorizontalTextAlignment.Left, 0);
            }
            // Word-wrap at a max chars/line (lines joined with \r inside the note).
            private static string Wrap(string s, int max)
            {
                // Null or empty input yields an empty string rather than null.
                if (string.IsNullOrEmpty(s)) return "";
                var lines = new List<string>(); string cur = "";
                foreach (var w in s.Split(' '))
                {
                    // A word starts a new line only if the current line is non-empty and adding "
                    // word" would exceed max. Wrap("ab cd ef", 5) gives "ab cd" (exactly 5), then
                    // "ef". A single word longer than max is never split.
                    if (cur.Length > 0 && cur.Length + 1 + w.Length > max) { lines.Add(cur); cur = w; }
                    else cur = cur.Length == 0 ? w : cur + " " + w;
                }
                if (cur.Length > 0) lines.Add(cur);
                // Lines are joined with \r, the separator used inside the note text.
                return string.Join("\r", lines);
            }

            // Reuse a named line sub-category to avoid piling up duplicates each run.
            private GraphicsStyle GetStyle(string name, Color color, int weight, string linePattern = null, bool enforce = false)
            {
                var b = _batch;
                // A cached id is used only if it still resolves to a GraphicsStyle. A stale id
                // falls through to a fresh lookup, which overwrites the cache entry.
                if (b != null && b.Styles.TryGetValue(name, out ElementId cached)
                    && _doc.GetElement(cached) is GraphicsStyle gsC)
                    return gsC;
                var gs = GetStyleCore(name, color, weight, linePattern, enforce);
                // Failed lookups (null) are not cached, so the next call retries.
                if (b != null && gs != null) b.Styles[name] = gs.Id;
                return gs;
            }
            private GraphicsStyle GetStyleCore(string name, Color color, int weight, string linePattern = null, bool enforce = false)
            {
                try
                {
                    var parent = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                    Category sub;
                    // Sub-categories are matched by name alone. Without enforce, an existing one
                    // keeps its current colour, weight and pattern even if the arguments differ.
                    if (parent.SubCategories.Contains(name))
                    {
                        sub = parent.SubCategories.get_Item(name); // reuse (don't duplicate each run)
                        if (enforce) // shared styles: reset weight/color/dash each run
                        {
                            // Each setter is tried on its own, so one failure does not stop the
                            // others.
                            try { sub.LineColor = color; } catch { }
                            try { sub.SetLineWeight(weight, GraphicsStyleType.Projection); } catch { }
                            if (!string.IsNullOrEmpty(linePattern)) ApplyLinePattern(sub, linePattern);
                        }
                    }
                    else
                    {
                        // A new sub-category gets colour, weight and optional pattern. Any
                        // exception here makes the whole method return null.
                        sub = _doc.Settings.Categories.NewSubcategory(parent, name);
                        sub.LineColor = color;
                        sub.SetLineWeight(weight, GraphicsStyleType.Projection);
                        if (!string.IsNullOrEmpty(linePattern)) ApplyLinePattern(sub, linePattern);
                    }
                    // Callers receive the projection graphics style of the sub-category.
                    return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                }
                catch { return null; }
            }
            // Apply a line pattern by name to a sub-category (auto-create a small-dash
            // pattern if not found).
            private void ApplyLinePattern(Category sub, string linePattern)
            {
                try
                {
                    var all = new FilteredElementCollector(_doc).OfClass(typeof(LinePatternElement))
                        .Cast<LinePatternElement>().ToList();
                    // First choice is an exact, case-insensitive name match.
                    var match = all.FirstOrDefault(x => string.Equals(x.Name, linePattern, StringComparison.OrdinalIgnoreCase));
                    // Only names starting with SmallDashPrefix are created when missing. Dash and
                    // gap lengths scale with _paperText (0.24 and 0.18 of it).
                    if (match == null && linePattern.StartsWith(SmallDashPrefix, StringComparison.Ordinal))
                    {
                        // no such pattern: create it
                        var lp = new LinePattern(linePattern);
                        lp.SetSegments(new List<LinePatternSegment> {
                            new LinePatternSegment(LinePatternSegmentType.Dash, 0.24*_paperText),   // dash
                            new LinePatternSegment(LinePatternSegmentType.Space, 0.18*_paperText) });   // gap
                        match = LinePatternElement.Create(_doc, lp);
                    }
                    // As a last resort, the first pattern whose name contains the requested name
                    // is taken.
                    if (match == null) // most similar pattern match
                        match = all.FirstOrDefault(x => x.Name.IndexOf(linePattern, StringComparison.OrdinalIgnoreCase) >= 0);
                    // With no match at all, the sub-category's pattern is left unchanged.
                    if (match != null) sub.SetLinePatternId(match.Id, GraphicsStyleType.Projection);
                }
                catch { }
            }
            // Solid fill type, or null
            private FilledRegionType FindSolidFill()
            {
                var b = _batch;
                // The cached id is trusted only while it still resolves to a FilledRegionType in
                // the document.
                if (b != null && b.SolidFill != null
                    && _doc.GetElement(b.SolidFill) is FilledRegionType frtB)
                    return frtB;
                var r = FindSolidFillCore();
                if (b != null && r != null) b.SolidFill = r.Id;
                return r;
            }
            private FilledRegionType FindSolidFillCore()
            {
                // Returns the first type whose foreground pattern is a solid fill, whatever its
                // colour. Types whose pattern cannot be read are skipped.
                foreach (var frt in new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
                {
                    try
                    {
                        var fp = _doc.GetElement(frt.ForegroundPatternId) as FillPatternElement;
                        if (fp != null && fp.GetFillPattern().IsSolidFill) return frt;
                    }
                    catch { }
                }
                // No solid fill type yet: create a black one, "DRABEBEX SLD Solid"; reused afterwards.
                return MakeSolidFillType();
            }
            private FilledRegionType MakeSolidFillType()
            {
                try
                {
                    // Solid fill pattern: an existing drafting solid fill, else a new one.
                    FillPatternElement fp = null;
                    foreach (var p in new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
                    {
                        try
                        {
                            var f = p.GetFillPattern();
                            // Only a solid pattern with a drafting target qualifies here.
                            if (f.IsSolidFill && f.Target == FillPatternTarget.Drafting) { fp = p; break; }
                        }
                        catch { }
                    }
                    if (fp == null)
                        fp = FillPatternElement.Create(_doc, new FillPattern("Solid fill", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView));
                    if (fp == null) return null;
                    var types = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                    // An existing "DRABEBEX SLD Solid" type is reused; otherwise any type is
                    // duplicated under that name, and if the document has no filled region types
                    // at all the result is null.
                    var src = types.FirstOrDefault(x => x.Name == "DRABEBEX SLD Solid") ?? (types.Count > 0 ? types[0] : null);
                    if (src == null) return null;
                    // The duplicate receives the name "DRABEBEX SLD Solid", so a later scan finds
                    // it by name instead of duplicating again.
                    FilledRegionType frt = src.Name == "DRABEBEX SLD Solid" ? src : src.Duplicate("DRABEBEX SLD Solid") as FilledRegionType;
                    if (frt == null) return null;
                    // The type's foreground is pointed at the solid pattern. Colour and background
                    // are set in separate tries, so either can fail without losing the type.
                    frt.ForegroundPatternId = fp.Id;
                    try { frt.ForegroundPatternColor = new Color(0, 0, 0); } catch { }
                    try { frt.BackgroundPatternId = ElementId.InvalidElementId; } catch { }
                    return frt;
                }
                catch { return null; }
            }

            // Breaker symbol strokes: x1, y1, x2, y2 and optional start/end widths.
            private static readonly double[][] BRK = {
                new double[]{-0.368,0.335,-0.162,0.416}, new double[]{-0.264,0.471,-0.199,0.496},
                new double[]{-0.279,0.511,-0.264,0.471}, new double[]{-0.341,0.486,-0.325,0.446},
                new double[]{-0.341,0.486,-0.279,0.51},  new double[]{-0.39,0.421,-0.325,0.446},
                new double[]{-0.1356,0.3649,-0.0584,0.1685,0.0356,0.0356},
                new double[]{-0.014,0.035,-0.209,0.531,0.0206,0.0206}, new double[]{-0.238,0.287,-0.031,0.369},
                new double[]{-0.213,0.223,-0.006,0.305}, new double[]{-0.188,0.159,0.02,0.241},
                new double[]{-0.368,0.335,-0.467,0.297,0.034,0}};
            /// <summary>
            /// Same row layout as BRK: four values are a stroke, six add start and end widths, and
            /// an end width of 0 tapers to a point as in Wide.
            /// </summary>
            private static readonly double[][] BRK1 = {
                new double[]{-0.401,0.353,-0.185,0.437}, new double[]{-0.276,0.495,-0.209,0.522},
                new double[]{-0.293,0.537,-0.276,0.495}, new double[]{-0.357,0.511,-0.293,0.537},
                new double[]{-0.357,0.511,-0.341,0.469}, new double[]{-0.409,0.443,-0.341,0.469},
                new double[]{-0.1436,0.3889,-0.0616,0.1839,0.0375,0.0375},
                new double[]{-0.015,0.038,-0.218,0.558,0.0217,0.0217}, new double[]{-0.401,0.353,-0.5,0.315,0.034,0}};
            private sealed class SepJob { public TextNote At, Af; public double X1,X2,YRef; }
            private sealed class FlipText { public TextNote N; public int G; }
        }
    }
}
