/*
 * Draws a panel's single-line diagram into a Revit drafting view, or only its texts when TextOnly
 * is set. Geometry is given in sketch units and mapped to view coordinates by P, which applies the
 * Ox/Oy offset, the k scale and an optional vertical mirror (Flip). Draw lays out the title,
 * busbar, description, incomer, feeders and metering, then runs the post-passes. Line and arc
 * segments are queued in the parallel lists _pendC/_pendS and committed together by FlushCurves.
 * Texts are created unmirrored and are mirrored afterwards by group in FixFlipTexts, and separator
 * lines are placed once text bounding boxes are known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    public partial class PanelSLDCommand : IExternalCommand
    {
        /// <summary>
        /// Vector SLD sketch. Geometry is given in metres and scaled by k into the view.
        /// Round symbols are true circular arcs.
        /// </summary>
        private partial class Sketch
        {
            /// <summary>
            /// Builds the whole diagram for one panel. The post-passes at the end must run in
            /// order: FixFlipTexts moves texts and sets _regenDone, and FixSeparators reads text
            /// boxes and queues separator lines. FlushCurves must come last, because until then
            /// every line still sits in the pending lists.
            /// </summary>
            public void Draw(SldPanel p)
            {
                // Styles are only needed for curves, so a text-only run skips creating them and
                // leaves the style fields as they are.
                if (!TextOnly)
                {
                    _red = GetStyle("DRABEBEX SLD Feeder", new Color(255, 0, 0), 3, null, false);
                    _blue = GetStyle("DRABEBEX SLD Bus", new Color(0, 0, 255), MaxOpenViews, null, true);
                    _green = GetStyle("DRABEBEX SLD Separator", new Color(0, 255, 0), 1, null, false);
                    _dash = GetStyle("DRABEBEX SLD Bus Dash", new Color(0, 0, 0), 1, "Dash", false);
                    // Dash pattern size on paper follows the view scale, with the scale clamped to
                    // at least 1 so a zero or negative scale cannot divide badly.
                    _paperText = k * 0.15 / Math.Max(1, _view.Scale);
                    if (_paperText <= 0.000001)
                        _paperText = 2.5 / 304.8; // fallback: 2.5 mm, in feet
                    // Feet are converted to millimetres and rounded for the style name, so each
                    // paper size gets its own contactor dash style; for example 2.5/304.8 ft gives
                    // "2.5mm".
                    string patTag = Math.Round(_paperText * 304.8, 2).ToString("0.##", CultureInfo.InvariantCulture) + "mm";
                    _cdash = GetStyle("DRABEBEX SLD Contactor Dash " + patTag,
                        new Color(255, 0, 0), 1, "DRABEBEX SLD Small Dash " + patTag, true);
                    _blk = GetStyle("DRABEBEX SLD Black", new Color(0, 0, 0), 1, null, false);
                    _solid = FindSolidFill();
                }
                // Feeders sit one PITCH apart from x = PITCH, so the bus is one pitch longer than
                // the last feeder, but never shorter than 10.
                int n = p.Outgoing.Count;
                double B = Math.Max((n + 1) * PITCH, 10.0);
                double centre = B / 2.0;

                // Title + red border
                if (!string.IsNullOrWhiteSpace(Title))
                {
                    // The title is placed with P0, so it is not mirrored when created; the flip
                    // step below handles it, because it is not registered in _flipTexts.
                    var toT = new TextNoteOptions(_textTypeName) { HorizontalAlignment = HorizontalTextAlignment.Left, Rotation = 0 };
                    var tn = TextNote.Create(_doc, _view.Id, P0(0, 9.3), Title, toT);
                    TextIds.Add(tn.Id);
                    // Flip preview: mirror the title before measuring it, so the border box covers it too.
                    BoundingBoxXYZ tb = null;
                    // Regenerate is needed before get_BoundingBox returns the text's real extent;
                    // on failure tb stays null and no border is drawn.
                    try { _doc.Regenerate(); tb = tn.get_BoundingBox(_view); } catch { }
                    if (Flip && tb != null)
                    {
                        try
                        {
                            // Moving by 2·Oy·k − (min+max) reflects the text's vertical centre
                            // about the mirror axis y = Oy·k; for example a box spanning 10..12
                            // with Oy·k = 0 moves by −22 and ends at −12..−10.
                            double newMidY = 2.0 * Oy * k - (tb.Min.Y + tb.Max.Y);
                            ElementTransformUtils.MoveElement(_doc, tn.Id, new XYZ(0, newMidY, 0));
                            // The cached box is shifted by the same amount so the border drawn
                            // below surrounds the moved title.
                            tb.Min = new XYZ(tb.Min.X, tb.Min.Y + newMidY, tb.Min.Z);
                            tb.Max = new XYZ(tb.Max.X, tb.Max.Y + newMidY, tb.Max.Z);
                        }
                        catch { }
                    }
                    if (tb != null && !TextOnly)
                    {
                        // Border lines are queued directly in view coordinates, bypassing P, since
                        // the box is already measured in the view.
                        double pad = 0.2 * k;
                        double mnX = tb.Min.X - pad, mxX = tb.Max.X + pad;
                        double mnY = tb.Min.Y - pad, mxY = tb.Max.Y + pad;
                        var c1 = new XYZ(mnX, mnY, 0);
                        var c2 = new XYZ(mxX, mnY, 0);
                        var c3 = new XYZ(mxX, mxY, 0);
                        var c4 = new XYZ(mnX, mxY, 0);
                        _pendC.Add(Line.CreateBound(c1, c2)); _pendS.Add(_red);
                        _pendC.Add(Line.CreateBound(c2, c3)); _pendS.Add(_red);
                        _pendC.Add(Line.CreateBound(c3, c4)); _pendS.Add(_red);
                        _pendC.Add(Line.CreateBound(c4, c1)); _pendS.Add(_red);
                    }
                }
                // drop is how far below the bus the feeder lines end; load symbols and cable texts
                // are placed relative to −drop.
                double drop = PanelSLDCommand.SldDrop(p);
                // busbar thickness never below the short-curve tolerance
                double busW = Math.Max(BUS_W, MinThick);
                // busbar as a filled rectangle; plain line if the fill fails
                if (!FillColor(new Color(0, 0, 255), new[] { P(0, -busW / 2), P(B, -busW / 2), P(B, busW / 2), P(0, busW / 2) }))
                    Ln(0, 0, B, 0, _blue);
                // Internal bus-bar separator in black (DRABEBEX SLD Bus Dash)
                Ln(0, Flip ? -0.0555 : 0.0555, B, Flip ? -0.0555 : 0.0555, _dash);

                // height of the description block above the bus
                double dyn = Math.Max(1.42, 0.2763 + PanelSLDCommand.LineCount(p.Info) * LinePitch + 0.2085);

                // Panel name, above the description
                TextNote panelNameNote = null;
                // Name texts take a wrapped version of p.Name, and each extra line raises the note
                // by one LinePitch so its last line stays above the description.
                if (!string.IsNullOrWhiteSpace(p.Name))
                {
                    var toName = new TextNoteOptions(_textTypeName);
                    toName.HorizontalAlignment = HorizontalTextAlignment.Left;
                    toName.Rotation = 0;
                    {
                        // Columns available between the text start (0.667) and the meter box edge
                        // (B − 3.575), less a 0.4 margin, at 0.113 per character; with B = 10 this
                        // gives 47, and never fewer than 20.
                        int nameCols = Math.Max(20, (int)((B - 3.575 - 0.667 - 0.4) / 0.113)); // box-limited
                        string namew = PanelSLDCommand.WrapWords(p.Name, nameCols);
                        panelNameNote = MkText(_textTypeName, 0.667, dyn + 0.23 + (PanelSLDCommand.LineCount(namew) - 1) * LinePitch, namew, HorizontalTextAlignment.Left, 0);
                    }
                }

                // Description text
                TextNote infoNote = TxtN(0.667, dyn - 0.2085, p.Info);

                // Keep the description clear of the bus: lift it (and the name) when its bottom sits too low.
                if (!Flip && infoNote != null)
                {
                    // Only when not flipped: the text must be regenerated to measure it, then it
                    // is shifted up by the shortfall, and the name is shifted with it so their
                    // spacing holds.
                    try
                    {
                        _doc.Regenerate();
                        var ibb = infoNote.get_BoundingBox(_view);
                        if (ibb != null)
                        {
                            // bottom at least 0.17 above the dash line
                            double target = (0.0555 + Oy) * k + 0.17 * k;
                            // target is a view coordinate: the dash line at sketch height 0.0555
                            // plus a 0.17 gap, both scaled by k.
                            double d = target - ibb.Min.Y;
                            if (d > 0.000001)
                            {
                                ElementTransformUtils.MoveElement(_doc, infoNote.Id, new XYZ(0, d, 0));
                                if (panelNameNote != null)
                                    ElementTransformUtils.MoveElement(_doc, panelNameNote.Id, new XYZ(0, d, 0));
                            }
                        }
                    }
                    catch { }
                }

                // Incomer
                double Xo = 0.927;
                // MID is the top of the incomer riser; the source text is placed relative to it.
                double MID = 7.277;
                // Incomer breaker sits on the riser at Xo; the riser stops CONTACT_R short of each
                // terminal circle so lines meet the circle edge, not its centre.
                if (p.Incoming != null)
                {
                    double inYL = Xo;
                    Ln(centre, 0, centre, inYL - CONTACT_R, _red);
                    Breaker(centre, inYL, p.Incoming.Poles);
                    Ln(centre, inYL + BRK_H + CONTACT_R, centre, MID, _red);
                    BreakerTexts(centre, inYL, p.Incoming);
                    if (p.Incoming.Cable.Length > 0)
                    {
                        // cable text left of the riser, rotated, one line pitch per wrapped line
                        string cabw = PanelSLDCommand.WrapWords(p.Incoming.Cable, CableWrap);
                        // Rotated text stacks its lines sideways, so each extra wrapped line moves
                        // the start left by one LinePitch to keep the last line beside the riser.
                        Txt(centre - 0.26 - (PanelSLDCommand.LineCount(cabw) - 1) * LinePitch, inYL + 0.982,
                            cabw, HorizontalTextAlignment.Left, Math.PI / 2, false);
                    }
                    if (p.Incoming.Conduit.Length > 0)
                    {
                        // conduit text right of the riser
                        Txt(centre + 0.11, inYL + 0.982,
                            PanelSLDCommand.WrapWords(p.Incoming.Conduit, CableWrap), HorizontalTextAlignment.Left, Math.PI / 2, false);
                    }
                }
                else
                {
                    Ln(centre, 0, centre, MID, _red); // no breaker: plain bus riser
                }
                // Supply source above the incomer riser
                if (p.Source.Length > 0 && !HideSource)
                    Txt(centre, MID + 0.45, p.Source, HorizontalTextAlignment.Right, 0, false);

                // Feeders
                for (int i = 0; i < n; i++)
                {
                    // Feeder i sits at x = (i+1)·PITCH, matching the bus length computed above.
                    var f = p.Outgoing[i];
                    double x = (i + 1) * PITCH;
                    double yL = ELCB_YL;
                    // A spare way is only a plain line down to the load level, with no breaker or
                    // texts.
                    if (f.IsSpace)
                    {
                        Ln(x, 0, x, -drop, _red);
                    }
                    else
                    {
                        // Feed goes down from the bus to the breaker's upper terminal; the breaker
                        // is drawn from yL to yL + BRK_H.
                        Ln(x, 0, x, yL + BRK_H + CONTACT_R, _red);
                        Breaker(x, yL, f.Poles);
                        // With a timer the line below the breaker is split around the timer box
                        // from TimerTop(f) down by TIMER_H.
                        if (f.Timer)
                        {
                            Ln(x, yL - CONTACT_R, x, TimerTop(f), _red);
                            Ln(x, TimerTop(f) - TIMER_H, x, -drop, _red);
                        }
                        else
                        {
                            Ln(x, yL - CONTACT_R, x, -drop, _red);
                        }
                        if (f.Elcb)
                        {
                            ElcbSymbol(x, yL, f.ElcbMa);
                        }
                        if (f.Cont || f.Pb)
                        {
                            ContactorSymbol(x, f);
                        }
                        if (f.Timer)
                        {
                            TimerSymbol(x, f);
                        }
                        // An ELCB occupies the space under the breaker, so its rating texts move
                        // further down by ELCB_TEXT_DROP.
                        BreakerTexts(x, f.Elcb ? yL - ELCB_TEXT_DROP : yL - NORMAL_TEXT_DY, f);
                        if (f.Cable.Length > 0)
                        {
                            // cable text left of the feed line, rotated
                            string cabw = PanelSLDCommand.CableText(f);
                            Txt(x - 0.26 - (PanelSLDCommand.LineCount(cabw) - 1) * LinePitch, -drop + 0.131,
                                cabw, HorizontalTextAlignment.Left, Math.PI / 2, false);
                        }
                        // The check uses ConduitLine while the printed text comes from
                        // ConduitText.
                        if (PanelSLDCommand.ConduitLine(f).Length > 0)
                        {
                            // conduit text right of the feed line
                            Txt(x + 0.11, -drop + 0.131,
                                PanelSLDCommand.ConduitText(f), HorizontalTextAlignment.Left, Math.PI / 2, false);
                        }
                    }
                    // a panel feed drawn as a tree branch gets no load symbol or label here
                    if (f.IsPanel && TreeFeeds != null && TreeFeeds.Contains(i))
                        continue;
                    // Sub-board box is 0.867 wide and 0.36 tall, hanging from −drop; the diagonal
                    // runs from the top-right to the bottom-left corner and the top-left triangle
                    // is filled.
                    if (f.IsPanel)
                    {
                        // sub-board feed: box with a diagonal, one half filled
                        double tl = 0.4335, th = 0.36;
                        Ln(x - tl, -drop, x + tl, -drop, _red);
                        Ln(x + tl, -drop, x + tl, -drop - th, _red);
                        Ln(x + tl, -drop - th, x - tl, -drop - th, _red);
                        Ln(x - tl, -drop - th, x - tl, -drop, _red);
                        Ln(x + tl, -drop, x - tl, -drop - th, _red);
                        Fill(P(x - tl, -drop), P(x - tl, -drop - th), P(x + tl, -drop));
                        double LY3 = -drop - 0.711;
                        string panelLabel3 = PanelSLDCommand.LabelText(f);
                        Txt(x, LY3, panelLabel3, HorizontalTextAlignment.Right, 0, false);
                    }
                    else
                    {
                        // load circle carrying the feeder count
                        double cY = -drop - 0.277;
                        // Circle of radius 0.277 centred 0.277 below −drop, so its top touches the
                        // end of the feed line.
                        Circ(x, cY, 0.277, _red);
                        CenterTxt(x, cY, "X" + f.Count);
                        double LY = -drop - 0.793;
                        string label = PanelSLDCommand.LabelText(f);
                        Txt(x, LY, label, HorizontalTextAlignment.Right, 0, false);
                    }
                }

                // Metering and lamps are drawn last among the symbols, right-aligned to the bus
                // end B.
                Metering(B, p);
                // flip preview: mirror text groups about their own centres
                FixFlipTexts();
                FixCentered();
                FixSeparators();
                // every drawable now exists: commit them to the view in one go
                FlushCurves();
            }

            /// <summary>
            /// Breaker symbol from the BRK/BRK1 segment tables; always drawn upright, also when flipped.
            /// </summary>
            private void Breaker(double x, double yl, int poles)
            {
                // When flipped, Flip is turned off and the base moved to −(yl + BRK_H), so the
                // upright symbol fills the same band −(yl+BRK_H)..−yl that a mirrored one would.
                bool wasUp = Flip;
                if (wasUp)
                {
                    Flip = false; // upright bars with upright terminal dots
                    yl = -(yl + BRK_H);
                }
                // The finally block restores Flip even when a curve creation throws, so later
                // drawing is not left unflipped.
                try
                {
                // Single-pole breakers use the BRK1 table; table rows are x1, y1, x2, y2 offsets,
                // and an optional nonzero fifth or sixth value marks a thick stroke drawn by Wide.
                foreach (var d in (poles == 1 ? BRK1 : BRK))
                {
                    if (d.Length > 5 && (d[4] > 0 || d[5] > 0))
                        Wide(x + d[0], yl + d[1], x + d[2], yl + d[3], d[4], d[5]);
                    else
                        Ln(x + d[0], yl + d[1], x + d[2], yl + d[3], _red);
                }
                // Terminal circles at both ends of the breaker body.
                Circ(x, yl, CONTACT_R, _red);
                Circ(x, yl + BRK_H, CONTACT_R, _red);
                }
                finally
                {
                    if (wasUp)
                        Flip = true; // restore prior inverted state
                }
            }

            /// <summary>ELCB symbol beside the feeder, with "ELCB" and its mA rating as one text group.</summary>
            private void ElcbSymbol(double x, double yl, string ma)
            {
                // The band passed to Upright runs from just below the ELCB circle (its centre less
                // its 0.0386 radius) to the fixed upper bar at −0.4675.
                double ymid = yl - 0.2919;
                double yA = ymid - 0.0386, yB = -0.4675;
                // Drawing goes through Upright so, when flipped, the symbol and its texts are
                // moved as a block instead of mirrored.
                Upright(yA, yB, () => ElcbSymbol0(x, yl, ma));
            }

            /// <summary>
            /// Geometry uses fixed heights (−0.4675, −0.5185, −0.5696), not yl; only the circle and
            /// the arm to it follow yl.
            /// </summary>
            private void ElcbSymbol0(double x, double yl, string ma)
            {
                double ymid = yl - 0.2919, yLow = -0.5185;
                Ln(x - 0.1068, -0.4675, x + 0.2559, -0.4675, _red);
                Ln(x - 0.1068, -0.5696, x + 0.2559, -0.5696, _red);
                Circ(x, ymid, 0.0386, _red);
                Ln(x + 0.0382, ymid, x + 0.8429, ymid, _red);
                Ln(x + 0.8429, ymid, x + 0.8429, yLow, _red);
                Ln(x + 0.8429, yLow, x + 0.0340, yLow, _red);
                Wide(x + 0.1405, yLow, x + 0.0340, yLow, 0.0344, 0);
                // ELCB and the mA rating form one flip group, so the mirror keeps their order and
                // spacing.
                BeginGrp();
                Txt(x + 0.1113, yLow - 0.1959, "ELCB", HorizontalTextAlignment.Left, 0, false);
                if (!string.IsNullOrEmpty(ma)) Txt(x + 0.1113, yLow - 0.4097, ma, HorizontalTextAlignment.Left, 0, false);
                EndGrp();
            }

            /// <summary>Contactor / push-button symbol: dashed box on the feeder with its labels.</summary>
            private void ContactorSymbol(double x, SldFeeder f)
            {
                // The band −3.0674..−2.6579 is the dashed contactor box, so when flipped it lands
                // where a mirrored box would.
                Upright(-3.0674, -2.6579, () => ContactorSymbol0(x, f));
            }

            private void ContactorSymbol0(double x, SldFeeder f)
            {
                if (f.Cont || f.Pb)
                {
                    // Falls back to the bus dash style when no contactor dash style exists, for
                    // example after a text-only setup.
                    var dash = _cdash ?? _dash;
                    Ln(x - TIMER_L, -2.6579, x + TIMER_R, -2.6579, dash);
                    Ln(x + TIMER_R, -2.6579, x + TIMER_R, -3.0674, dash);
                    Ln(x + TIMER_R, -3.0674, x - TIMER_L, -3.0674, dash);
                    Ln(x - TIMER_L, -3.0674, x - TIMER_L, -2.6579, dash);
                }
                if (f.Cont)
                {
                    // contactor dots on the feed line and the contact bar beside them
                    Dot(x, -2.6989, 0.019);
                    Dot(x, -3.0208, 0.019);
                    Ln(x - 0.0672, -2.7313, x - 0.0672, -2.994, _red);
                    BeginGrp();
                    Txt(x - 1.1178, -3.171, "CONT.", HorizontalTextAlignment.Left, 0, false);
                    Txt(x - 1.1178, -3.3848, ContLabel(f), HorizontalTextAlignment.Left, 0, false);
                    EndGrp();
                }
                if (f.Pb)
                {
                    // push-button: stub to the left with two pads and its label
                    Ln(f.Cont ? (x - 0.0672) : x, -2.8627, x - 0.4087, -2.8627, _red);
                    Dot(x - 0.2919, -2.7315, 0.057); // upper PB pad
                    Dot(x - 0.2919, -2.9942, 0.057); // lower PB pad
                    Txt(x - 0.74, -2.7654, f.PbText.Length > 0 ? f.PbText : "P.B", HorizontalTextAlignment.Left, 0, false);
                }
            }

            /// <summary>Top edge of the timer box: below the contactor or push-button box when present.</summary>
            private static double TimerTop(SldFeeder f)
            {
                // Cont → −3.71, push-button only → −3.3, neither → −2.6579, the top of the
                // contactor box band.
                return f.Cont ? -3.71 : (f.Pb ? -3.3 : -2.6579);
            }

            private void TimerSymbol(double x, SldFeeder f)
            {
                // The same band is recomputed inside TimerSymbol0, which draws through Upright
                // like the other devices.
                double yT = TimerTop(f), yB = yT - TIMER_H;
                Upright(yT, yB, () => TimerSymbol0(x, f));
            }

            private void TimerSymbol0(double x, SldFeeder f)
            {
                // Timer frame + "T" at its centre
                double yT = TimerTop(f), yB = yT - TIMER_H;
                var col = _red;
                Ln(x - TIMER_L, yT, x + TIMER_R, yT, col);
                Ln(x + TIMER_R, yT, x + TIMER_R, yB, col);
                Ln(x + TIMER_R, yB, x - TIMER_L, yB, col);
                Ln(x - TIMER_L, yB, x - TIMER_L, yT, col);
                // Centre of the asymmetric box: TIMER_R and TIMER_L differ, so the midpoint is
                // offset from the feed line by half their difference.
                CenterTxt(x + 0.5 * (TIMER_R - TIMER_L), 0.5 * (yT + yB), "T");
                // label below the device: the feeder's own timer text, "TIMER" as fallback
                Txt(x - 1.1178, yB - 0.2536 + 0.15, string.IsNullOrEmpty(f.TimerText) ? "TIMER" : f.TimerText,
                    HorizontalTextAlignment.Left, 0, false);
            }

            /// <summary>Contactor label with its phase suffix ("1PH"/"3PH"); labels already ending in a
            /// phase count pass through.</summary>
            private static string ContLabel(SldFeeder f)
            {
                // Phase suffix follows the pole count: 1 pole → "1PH", anything else → "3PH".
                string ph = f.Poles == 1 ? "1PH" : "3PH";
                string c = (f.ContText ?? "").Trim();
                if (c.Length == 0) return ph;
                // Labels already ending in a digit and "PH" pass unchanged, for example "DOL 3PH";
                // otherwise trailing dashes and spaces are trimmed and the suffix is added, so
                // "DOL-" with 3 poles gives "DOL-3PH".
                if (Regex.IsMatch(c, @"\d\s*PH\s*$", RegexOptions.IgnoreCase))
                    return c;
                return c.TrimEnd('-', ' ') + "-" + ph;
            }

            /// <summary>Filled round dot as a solid octagon; red circle as fallback.</summary>
            private void Dot(double cx, double cy, double r)
            {
                // A skipped dot creates no fill and no curve.
                if (TextOnly) return;
                var segs = new XYZ[8];
                // An octagon side is 2·sin(π/8)·r ≈ 0.765·r, so this radius keeps every side at
                // least MinThick long and above the short-curve limit.
                double rd = Math.Max(r, MinThick / 0.765);
                for (int i = 0; i < 8; i++)
                    segs[i] = P(cx + rd * Math.Cos(Math.PI / 8 + i * Math.PI / 4),
                                cy + rd * Math.Sin(Math.PI / 8 + i * Math.PI / 4)); // octagon
                // On a failed fill the red outline circle is drawn instead, using the requested
                // radius.
                if (Fill(segs)) return;
                try { Circ(cx, cy, r, _red); } catch { }
            }

            /// <summary>Breaker rating texts as one text group; the separator between them is
            /// placed later by FixSeparators.</summary>
            private void BreakerTexts(double x, double yl, SldFeeder f)
            {
                // Group is closed in finally so a failure cannot leave later texts joined to this
                // group.
                BeginGrp();
                try { BreakerTexts0(x, yl, f); }
                finally { EndGrp(); }
            }

            private void BreakerTexts0(double x, double yl, SldFeeder f)
            {
                // AT and AF notes are kept as TextNote references because the separator between
                // them is positioned from their boxes later.
                TextNote at = f.At.Length > 0 ? TxtN(x + 0.094, yl + 0.185, f.At) : null;
                TextNote af = f.Af.Length > 0 ? TxtN(x + 0.094, yl - 0.072, f.Af) : null;
                if (f.Sc.Length > 0)
                    Txt(x + 0.117, yl - 0.31, f.Sc, HorizontalTextAlignment.Left, 0, false);
                // A separator is only queued when both AT and AF texts exist; YRef is its nominal
                // height used as fallback.
                if (at != null && af != null)
                    _seps.Add(new SepJob { At = at, Af = af,
                        X1 = x + 0.1005,
                        X2 = x + 0.8682,
                        YRef = yl - 0.0212 });
            }

            /// <summary>Post-Regenerate check: realign every separator Y with the text block bbs.</summary>
            private void FixSeparators()
            {
                // Pending jobs are cleared on a text-only run without drawing any line.
                if (_seps.Count == 0) return;
                if (TextOnly) { _seps.Clear(); return; }
                bool regen = false;
                foreach (var s in _seps)
                {
                    double y = s.YRef;
                    try
                    {
                        if (s.At != null && s.Af != null)
                        {
                            // Regenerate runs at most once per pass, and is skipped if
                            // FixFlipTexts already regenerated after moving texts.
                            if (!regen)
                            {
                                if (!_regenDone) try { _doc.Regenerate(); } catch { }
                                regen = true;
                            }
                            var ba = s.At.get_BoundingBox(_view);
                            var bf = s.Af.get_BoundingBox(_view);
                            if (ba != null && bf != null)
                            {
                                // The midpoint between the AT bottom and the AF top is converted
                                // back to sketch units; the flipped branch inverts P's mirrored
                                // mapping, y = Oy − mid/k.
                                if (Flip)
                                    y = Oy - ((ba.Min.Y + bf.Max.Y) / 2.0) / k; // mirror about the text centre
                                else
                                {
                                    // Unflipped, the measured height only replaces YRef when
                                    // within 0.3 of it, so a stray box cannot throw the separator
                                    // far off.
                                    double d = ((ba.Min.Y + bf.Max.Y) / 2.0) / k - Oy;
                                    if (Math.Abs(d - s.YRef) < 0.3)
                                        y = d;
                                }
                            }
                        }
                    }
                    catch { }
                    // The separator is always drawn, at the measured height or at YRef if
                    // measuring failed; Ln queues it, so FlushCurves must still follow.
                    Ln(s.X1, y, s.X2, y, _green);
                }
                _seps.Clear();
            }

            /// <summary>Metering box + lamps.</summary>
            private void Metering(double B, SldPanel p)
            {
                // Meter box spans x from B−3.575 to B−2.924; the panel name wrap width in Draw is
                // limited by the same left edge.
                if (p.ShowMeter)
                {
                    double mx1 = B - 3.575, mx2 = B - 2.924, my1 = 0.793, my2 = 1.126;
                    Ln(mx1, my1, mx2, my1, _red);
                    Ln(mx2, my1, mx2, my2, _red);
                    Ln(mx2, my2, mx1, my2, _red);
                    Ln(mx1, my2, mx1, my1, _red);
                    Txt(B - 3.524, 1.037, p.MeterText, HorizontalTextAlignment.Left, 0, false);
                }
                // lamp circles with a cross
                for (int i = 0; i < p.Lamps.Length; i++)
                {
                    // Each lamp takes its label from p.Lamps; labels step 0.41 apart while circles
                    // step 0.454.
                    Txt(B - 2.534 + i * 0.41, 0.577, p.Lamps[i], HorizontalTextAlignment.Left, 0, false);
                    double lcx = B - 1.191 + i * 0.454, lcy = 0.524, w = 0.078;
                    Circ(lcx, lcy, 0.111, _red);
                    Ln(lcx - w, lcy - w, lcx + w, lcy + w, _red);
                    Ln(lcx - w, lcy + w, lcx + w, lcy - w, _red);
                }
            }

            /// <summary>Place absolute-coordinate segments as red detail lines.</summary>
            public List<ElementId> DrawAbs(IList<double[]> segs)
            {
                // Unlike Ln, coordinates are used as given, with no Ox/Oy, k or flip mapping, and
                // curves are created at once rather than queued.
                var ids = new List<ElementId>();
                foreach (var s in segs)
                {
                    var a = new XYZ(s[0], s[1], 0);
                    var b = new XYZ(s[2], s[3], 0);
                    // Segments shorter than 0.0014 are skipped, the same limit Ln applies;
                    // creation failures are skipped too, so the list may hold fewer ids than
                    // segments.
                    if (a.DistanceTo(b) < 0.0014) continue;
                    try
                    {
                        var dc = _doc.Create.NewDetailCurve(_view, Line.CreateBound(a, b));
                        if (_red != null) try { dc.LineStyle = _red; } catch { }
                        ids.Add(dc.Id);
                    }
                    catch { }
                }
                return ids;
            }
            /// <summary>
            /// Runs draw with _ys set to −(yA+yB), so P maps y to y−yA−yB: the band yA..yB lands on
            /// −yB..−yA, the band a mirror would give, but its contents stay upright. For
            /// −3.0674..−2.6579, _ys = 5.7253.
            /// </summary>
            private void Upright(double yA, double yB, Action draw)
            {
                if (!Flip) { draw(); return; }
                _up = true;
                _ys = -(Math.Min(yA, yB) + Math.Max(yA, yB));
                try { draw(); }
                finally { _up = false; _ys = 0.0; }
            }
            /// <summary>
            /// Sketch to view mapping: translate by Ox/Oy and scale by k; Flip negates y, while
            /// Upright mode shifts by _ys instead.
            /// </summary>
            private XYZ P(double x, double y) => _up ? new XYZ((x + Ox) * k, (y + _ys + Oy) * k, 0)
                                                     : new XYZ((x + Ox) * k, ((Flip ? -y : y) + Oy) * k, 0);
            private XYZ P0(double x, double y) => new XYZ((x + Ox) * k, (y + Oy) * k, 0); // same translation as P, never flipped
            /// <summary>Opens a flip group: every text created inside shares one id until EndGrp.</summary>
            private void BeginGrp() { _grp = ++_grpSeq; }
            /// <summary>
            /// Closing sets _grp to 0, so later texts are ungrouped until the next BeginGrp.
            /// </summary>
            private void EndGrp() { _grp = 0; }
            /// <summary>
            /// Texts are always placed unmirrored with P0; when flipped they are registered with
            /// their group so FixFlipTexts can move them afterwards.
            /// </summary>
            private TextNote MkText(ElementId type, double x, double y, string s, HorizontalTextAlignment al, double rot)
            {
                var to = new TextNoteOptions(type) { HorizontalAlignment = al, Rotation = rot };
                var tn = TextNote.Create(_doc, _view.Id, P0(x, y), s, to);
                TextIds.Add(tn.Id);
                // flip: reflect about the centre of its own group
                if (Flip) _flipTexts.Add(new FlipText {
                    N = tn,
                    G = _grp != 0 ? _grp : ++_grpSeq // ungrouped text — own pivot
                });
                return tn;
            }

            /// <summary>Per-group centre reflection (Flip preview).</summary>
            private void FixFlipTexts()
            {
                // Without flip the list is only cleared.
                if (!Flip || _flipTexts.Count == 0) { _flipTexts.Clear(); return; }
                // Setting _regenDone lets FixSeparators skip a second regenerate.
                try { _doc.Regenerate(); _regenDone = true; } catch { }
                double yLeftBbCenter = Oy * k;
                var gMin = new Dictionary<int, double>();
                var gMax = new Dictionary<int, double>();
                var bbs = new BoundingBoxXYZ[_flipTexts.Count];
                for (int i = 0; i < _flipTexts.Count; i++)
                {
                    BoundingBoxXYZ bb = null;
                    try { bb = _flipTexts[i].N.get_BoundingBox(_view); } catch { }
                    bbs[i] = bb;
                    if (bb == null) continue;
                    int g = _flipTexts[i].G;
                    // Each group's vertical extent is the union of its members' boxes; texts
                    // without a box are ignored.
                    double mn; gMin[g] = gMin.TryGetValue(g, out mn) ? Math.Min(mn, bb.Min.Y) : bb.Min.Y;
                    double mx; gMax[g] = gMax.TryGetValue(g, out mx) ? Math.Max(mx, bb.Max.Y) : bb.Max.Y;
                }

                for (int i = 0; i < _flipTexts.Count; i++)
                {
                    if (bbs[i] == null) continue;
                    int g = _flipTexts[i].G;
                    // Every member of a group moves by the same 2·Oy·k − min − max, reflecting the
                    // group's span about the mirror axis while keeping the order inside the group.
                    double deltaY = 2 * yLeftBbCenter - gMin[g] - gMax[g];
                    if (Math.Abs(deltaY) < 1e-7) continue;
                    try { ElementTransformUtils.MoveElement(_doc, _flipTexts[i].N.Id, new XYZ(0, deltaY, 0)); } catch { }
                }
                _flipTexts.Clear();
                // Regenerate again so later bounding box reads see the moved texts.
                try { _doc.Regenerate(); } catch { }
            }

            /// <summary>
            /// Curves are only queued here; nothing reaches the view until FlushCurves.
            /// </summary>
            private void Ln(double x1, double y1, double x2, double y2, GraphicsStyle st)
            {
                if (TextOnly) return;
                var a = P(x1, y1);
                var b = P(x2, y2);
                // Endpoints closer than 0.0014 are dropped; such stubs arise from rounding and may
                // be below what Line.CreateBound accepts.
                if (a.DistanceTo(b) < 0.0014) return; // degenerate rounding stub
                _pendC.Add(Line.CreateBound(a, b));
                _pendS.Add(st);
            }

            /// <summary>Commits the pending curves as detail curves in one call, falling back to
            /// one curve at a time.</summary>
            private void FlushCurves()
            {
                // The batch path is only used when the returned count matches the pending count,
                // so the i-th style lines up with the i-th curve.
                if (_pendC.Count == 0) return;
                bool joined = false;
                try
                {
                    var arr = new CurveArray();
                    foreach (var c in _pendC) arr.Append(c);
                    var dcs = _doc.Create.NewDetailCurveArray(_view, arr);
                    if (dcs != null && dcs.Size == _pendC.Count)
                    {
                        int i = 0;
                        foreach (DetailCurve dc in dcs)
                        {
                            ShapeIds.Add(dc.Id);
                            var st = _pendS[i++];
                            if (st != null) try { dc.LineStyle = st; } catch { }
                        }
                        joined = true;
                    }
                }
                catch { }
                // Fallback creates curves one by one; each failure skips only that curve.
                if (!joined)
                    for (int i = 0; i < _pendC.Count; i++)
                        try
                        {
                            var dc = _doc.Create.NewDetailCurve(_view, _pendC[i]);
                            ShapeIds.Add(dc.Id);
                            if (_pendS[i] != null) dc.LineStyle = _pendS[i];
                        }
                        catch { }
                // Both lists are cleared together, which keeps them parallel for the next run.
                _pendC.Clear();
                _pendS.Clear();
            }

            /// <summary>Circle as two half arcs through its quadrant points.</summary>
            private void Circ(double cx, double cy, double r, GraphicsStyle st)
            {
                // Both half arcs run from the left to the right quadrant point, one through the
                // top point and one through the bottom, and together make the full circle.
                if (TextOnly) return;
                var arc = Arc.Create(P(cx - r, cy), P(cx + r, cy), P(cx, cy + r));
                var arc0 = Arc.Create(P(cx - r, cy), P(cx + r, cy), P(cx, cy - r));
                _pendC.Add(arc);
                _pendS.Add(st);
                _pendC.Add(arc0);
                _pendS.Add(st);
            }

            /// <summary>
            /// Revit's short-curve tolerance with a 25% margin, converted to sketch units by
            /// dividing by k; 0 when k is not positive or the read fails.
            /// </summary>
            private double MinThick
            {
                get
                {
                    try { return k > 0 ? _doc.Application.ShortCurveTolerance * 1.25 / k : 0; }
                    catch { return 0; }
                }
            }

            /// <summary>
            /// Red fill used for symbol parts; returns false when the fill could not be made, so
            /// callers can fall back to outlines.
            /// </summary>
            private bool Fill(params XYZ[] pts)
            {
                return FillColor(new Color(255, 0, 0), pts);
            }
        }
    }
}
