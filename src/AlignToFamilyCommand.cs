/*
 * Stores one quadrilateral per family type as corner offsets in the active view's plane, then uses
 * those shapes to trim or delete straight detail lines around selected family instances. Execute
 * wraps ExecuteCore, which loads the stored boxes from a per-user text file, shows a mode dialog
 * and branches to define, apply, export or import. PickAndStoreBox writes into the shared
 * dictionary keyed by the type's UniqueId, and its callers save that dictionary afterwards. Apply
 * projects every point onto the view's right and up directions, splits each nearby line where it
 * crosses the box edges (SegEdgeT) and drops the pieces whose midpoint InPoly reports as inside.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRABEBEX
{
    // =========================================================================
    //  AlignToFamilyCommand  —  Pick-four-corners box around family instances
    //
    //  MODE 1 — Define Box
    //    For each selected family type, the user clicks 4 corners of a
    //    2D quadrilateral.  The box is stored DIRECTLY as four (u,v) pairs in
    //    local offsets from the instance attach point.
    //
    //    Point snaps: endpoint, midpoint, nearest, intersection, centre.
    //
    //  MODE 2 — Apply to Drawing
    //    Asks for boxes of types that have none yet, then loads the stored
    //    box (4 corners in u,v), trims detail lines that lie partly inside,
    //    and deletes those fully inside.
    //
    //  EXPORT / IMPORT
    //    Boxes are saved to / loaded from %APPDATA%\DRABEBEX\AlignBoxes.dat.
    //    Export writes a copy to a chosen .dat file; Import merges one in.
    // =========================================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AlignToFamilyCommand : IExternalCommand
    {
        /// <summary>
        /// Serves both as an absolute length tolerance and, divided by a segment's length, as a
        /// tolerance on the 0..1 line parameter.
        /// </summary>
        private const double TOL = 0.0032808398950131233; // 1 mm in feet (Revit internal units)

        /// <summary>
        /// Creates the folder on every call, so callers can write to the returned path straight
        /// away.
        /// </summary>
        private static string BoxesFilePath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "AlignBoxes.dat");
        }

        private static Dictionary<string, double[]> LoadBoxes() =>
            LoadBoxesFromPath(BoxesFilePath());

        /// <summary>
        /// Each line is expected as key=u0,v0,u1,v1,u2,v2,u3,v3 in invariant culture; a missing
        /// file gives an empty dictionary, and a line without '=', without exactly eight values or
        /// with any value that fails to parse is skipped.
        /// </summary>
        private static Dictionary<string, double[]> LoadBoxesFromPath(string path)
        {
            Dictionary<string, double[]> dict = new Dictionary<string, double[]>();
            if (!File.Exists(path)) return dict;
            foreach (string line in File.ReadAllLines(path))
            {
                // The limit of 2 splits only at the first '=', so the key is everything before it.
                string[] p = line.Split('=', 2);
                if (p.Length != 2) continue;
                string[] v = p[1].Split(',');
                if (v.Length != 8) continue;
                double[] vals = new double[8];
                bool ok = true;
                for (int i = 0; i < 8 && ok; i++)
                    ok = double.TryParse(v[i],
                                         System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture,
                                         out vals[i]);
                // A repeated key keeps the value from its last valid line.
                if (ok) dict[p[0]] = vals;
            }
            return dict;
        }

        private static void SaveBoxes(Dictionary<string, double[]> dict) =>
            SaveBoxesToPath(dict, BoxesFilePath());

        /// <summary>
        /// Writes the same key=eight-values format that LoadBoxesFromPath reads, with the "R"
        /// round-trip format and invariant culture so a reload gives back identical doubles; an
        /// existing file is overwritten.
        /// </summary>
        private static void SaveBoxesToPath(Dictionary<string, double[]> dict, string path)
        {
            List<string> lines = new List<string>();
            foreach (var kv in dict)
                lines.Add(kv.Key + "=" + string.Join(",",
                    Array.ConvertAll(kv.Value,
                        v2 => v2.ToString("R", System.Globalization.CultureInfo.InvariantCulture))));
            File.WriteAllLines(path, lines);
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A cancellation escaping ExecuteCore becomes Result.Cancelled, and any other
            // exception is passed to DrabebexSafe.Fail with the class name.
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View view = doc.ActiveView;

            // Every (u,v) in this command is a dot product with these two view directions, so
            // coordinates are measured along the view axes from the model origin; stored boxes are
            // differences of such values, so that origin cancels out.
            XYZ vRight = view.RightDirection;
            XYZ vUp = view.UpDirection;

            Func<XYZ, double> ProjU = (XYZ p) => p.DotProduct(vRight);
            Func<XYZ, double> ProjV = (XYZ p) => p.DotProduct(vUp);

            // Selected elements that are not family instances are dropped here.
            List<FamilyInstance> instances = uiDoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as FamilyInstance)
                .Where(x => x != null)
                .ToList();

            Dictionary<string, double[]> boxes = LoadBoxes();
            bool hasBoxes = boxes.Count > 0;

            AlignToFamilyMenuDialog dlg = new AlignToFamilyMenuDialog(instances.Count > 0, hasBoxes);
            if (dlg.ShowDialog() != true || dlg.SelectedMode == AlignToFamilyMenuDialog.Mode.Cancel)
                return Result.Cancelled;

            // ── Mode 1: Define Box ────────────────────────────────────────
            if (dlg.SelectedMode == AlignToFamilyMenuDialog.Mode.Define)
            {
                // One symbol per UniqueId, so every selected instance of a type shares a single
                // box.
                List<FamilySymbol> Syms = instances
                    .Select(x => x.Symbol).GroupBy(s => s.UniqueId).Select(g => g.First()).ToList();

                bool Changed = false;
                foreach (FamilySymbol Sym in Syms)
                {
                    // The first selected instance of the type supplies the origin the picked
                    // corners are measured from.
                    FamilyInstance Rep = instances.First(x => x.Symbol.UniqueId == Sym.UniqueId);
                    // A cancel or a too-small box stops the loop, but boxes picked for earlier
                    // types are still saved below.
                    if (!PickAndStoreBox(uiDoc, Sym, Rep, ProjU, ProjV, boxes)) break;
                    Changed = true;
                }
                if (Changed) SaveBoxes(boxes);
                return Result.Succeeded;
            }

            // ── Mode 2: Apply ─────────────────────────────────────────────
            if (dlg.SelectedMode == AlignToFamilyMenuDialog.Mode.Apply)
            {
                // Pick any types that don't have boxes yet.
                List<FamilySymbol> syms = instances
                    .Select(x => x.Symbol)
                    .GroupBy(s => s.UniqueId)
                    .Where(g => !boxes.ContainsKey(g.Key))
                    .Select(g => g.First())
                    .ToList();

                bool Changed = false;
                foreach (FamilySymbol sym in syms)
                {
                    FamilyInstance rep = instances.First(x => x.Symbol.UniqueId == sym.UniqueId);
                    // Returning here skips SaveBoxes, so boxes picked earlier in this loop are not
                    // written to the file.
                    if (!PickAndStoreBox(uiDoc, sym, rep, ProjU, ProjV, boxes)) return Result.Cancelled;
                    Changed = true;
                }
                if (Changed) SaveBoxes(boxes);

                int affected = 0, deleted = 0, unchanged = 0;

                // One transaction covers every instance, so an exception anywhere rolls back all
                // trims and deletions.
                using (Transaction txt = new Transaction(doc, "DRABEBEX: Align to Family"))
                {
                    txt.Start();
                    try
                    {
                        foreach (FamilyInstance inst in instances)
                        {
                            string tid = inst.Symbol.UniqueId;
                            if (!boxes.TryGetValue(tid, out double[] box)) continue;

                            // The 4 corners in absolute scene-(u,v) coordinates.
                            // Pb comes from the instance's world transform — the
                            // attach origin.
                            XYZ Pb = inst.GetTransform().Origin;
                            // Adding the stored offsets to this origin places the box. Example:
                            // origin at (10, 5) and corner offset (-1, -0.5) give a corner at (9,
                            // 4.5).
                            double Ou = ProjU(Pb), Ov = ProjV(Pb);

                            double[] cu = new double[4], cv = new double[4];
                            for (int k = 0; k < 4; k++)
                            {
                                cu[k] = Ou + box[k * 2 + 0];
                                cv[k] = Ov + box[k * 2 + 1];
                            }
                            // The axis-aligned bounds of the four corners allow a cheap rejection
                            // before the exact polygon tests.
                            double bbUMin = Math.Min(Math.Min(cu[0], cu[1]), Math.Min(cu[2], cu[3]));
                            double bbUMax = Math.Max(Math.Max(cu[0], cu[1]), Math.Max(cu[2], cu[3]));
                            double bbVMin = Math.Min(Math.Min(cv[0], cv[1]), Math.Min(cv[2], cv[3]));
                            double bbVMax = Math.Max(Math.Max(cv[0], cv[1]), Math.Max(cv[2], cv[3]));

                            Func<double, double, bool> InBox = (u, v) => InPoly(u, v, cu, cv);

                            // Rejects segments wholly outside the padded bounds, accepts any
                            // segment with an endpoint inside the polygon (which covers segments
                            // lying fully inside), and otherwise accepts only when the segment
                            // crosses one of the four edges.
                            Func<double, double, double, double, bool> LineIntersectsBox = (Au, Av, Bu, Bv) =>
                            {
                                if (Math.Max(Au, Bu) < bbUMin - TOL || Math.Min(Au, Bu) > bbUMax + TOL) return false;
                                if (Math.Max(Av, Bv) < bbVMin - TOL || Math.Min(Av, Bv) > bbVMax + TOL) return false;
                                if (InBox(Au, Av) || InBox(Bu, Bv)) return true;
                                for (int k = 0; k < 4; k++)
                                {
                                    int k2 = (k + 1) % 4;
                                    if (SegEdgeT(Au, Av, Bu, Bv,
                                                 cu[k], cv[k], cu[k2], cv[k2], out _))
                                        return true;
                                }
                                return false;
                            };

                            // The collector is scoped to the active view and keeps only detail
                            // lines whose curve is a straight Line. It is rebuilt for each
                            // instance, so lines already trimmed for an earlier instance are
                            // tested again with their new geometry. ToList fixes the set before
                            // any element is changed.
                            var detLines = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(CurveElement))
                                .WhereElementIsNotElementType()
                                .OfType<DetailLine>()
                                .Where(dl =>
                                {
                                    Line g = dl.GeometryCurve as Line;
                                    if (g == null) return false;
                                    XYZ a = g.GetEndPoint(0), b = g.GetEndPoint(1);
                                    return LineIntersectsBox(ProjU(a), ProjV(a), ProjU(b), ProjV(b));
                                })
                                .ToList();

                            foreach (DetailLine dl in detLines)
                            {
                                // Skips elements that are no longer valid in the document.
                                if (!dl.IsValidObject) continue;
                                Line L = dl.GeometryCurve as Line; if (L == null) continue;
                                XYZ p0 = L.GetEndPoint(0), p1 = L.GetEndPoint(1);
                                double Au = ProjU(p0), Av = ProjV(p0);
                                double Bu = ProjU(p1), Bv = ProjV(p1);
                                // Because projection onto the view axes is linear, a parameter t
                                // found here in 2D marks the same point on the 3D line, which is
                                // why the pieces below are interpolated between p0 and p1.
                                double Dx = Bu - Au, Dy = Bv - Av;
                                double segLen = Math.Sqrt(Dx * Dx + Dy * Dy);
                                // Lines whose projection is shorter than 1 mm are left alone, and
                                // this also keeps the TOL / segLen divisions below away from zero.
                                if (segLen < TOL) continue;

                                // Breakpoints along the line, starting with both ends; edge
                                // crossings are added between them.
                                List<double> ts = new List<double> { 0.0, 1.0 };
                                for (int e = 0; e < 4; e++)
                                {
                                    int e2 = (e + 1) % 4;
                                    if (SegEdgeT(Au, Av, Bu, Bv,
                                                 cu[e], cv[e], cu[e2], cv[e2], out double tRaw))
                                    {
                                        // Crossings closer than 1 mm to either end are ignored.
                                        // Example: for segLen 10 ft the cut-off is TOL / 10, about
                                        // 0.00033.
                                        double tc = Math.Min(1.0, Math.Max(0.0, tRaw));
                                        if (tc > TOL / segLen && tc < 1.0 - TOL / segLen)
                                        {
                                            bool dup = false;
                                            for (int k = 0; k < ts.Count; k++)
                                                if (Math.Abs(ts[k] - tc) < TOL / segLen) { dup = true; break; }
                                            if (!dup) ts.Add(tc);
                                        }
                                    }
                                }
                                ts.Sort();

                                List<double[]> keep = new List<double[]>();
                                // No box edge crosses the line between two adjacent breakpoints,
                                // so the midpoint decides for the whole interval. Example: ts =
                                // {0, 0.3, 0.7, 1} with the midpoint 0.5 inside keeps [0, 0.3] and
                                // [0.7, 1].
                                for (int k = 0; k < ts.Count - 1; k++)
                                {
                                    double tm = (ts[k] + ts[k + 1]) * 0.5;
                                    if (!InBox(Au + tm * Dx, Av + tm * Dy))
                                        keep.Add(new double[] { ts[k], ts[k + 1] });
                                }

                                // Every interval lies inside the box, so the whole line is
                                // deleted.
                                if (keep.Count == 0) { doc.Delete(dl.Id); deleted++; continue; }
                                // A single kept interval from 0 to 1 means the box did not cut the
                                // line, so the element is left untouched.
                                if (keep.Count == 1 &&
                                    Math.Abs(keep[0][0]) < TOL / segLen &&
                                    Math.Abs(keep[0][1] - 1.0) < TOL / segLen)
                                { unchanged++; continue; }

                                // The line style is read before the element may be deleted so that
                                // replacements can take it over.
                                ElementId lsId = dl.LineStyle?.Id;
                                bool reusedInPlace = false;
                                foreach (var kp in keep)
                                {
                                    double t0 = kp[0], t1 = kp[1];
                                    // The kept interval's parameters are applied to the 3D
                                    // endpoints, so the line keeps its Z and direction.
                                    XYZ nP0 = new XYZ(p0.X + t0 * (p1.X - p0.X), p0.Y + t0 * (p1.Y - p0.Y), p0.Z + t0 * (p1.Z - p0.Z));
                                    XYZ nP1 = new XYZ(p0.X + t1 * (p1.X - p0.X), p0.Y + t1 * (p1.Y - p0.Y), p0.Z + t1 * (p1.Z - p0.Z));
                                    // Pieces shorter than 1 mm are dropped and no element is
                                    // created for them.
                                    if (nP0.DistanceTo(nP1) < TOL) continue;

                                    Line trimmed = Line.CreateBound(nP0, nP1);
                                    // The first kept piece reshapes the existing element through
                                    // its LocationCurve; if that throws, the element is deleted
                                    // and a new detail line with the saved style replaces it. Each
                                    // later piece becomes an additional detail line.
                                    if (!reusedInPlace)
                                    {
                                        try
                                        {
                                            (dl.Location as LocationCurve).Curve = trimmed;
                                        }
                                        catch
                                        {
                                            doc.Delete(dl.Id);
                                            if (doc.Create.NewDetailCurve(view, trimmed) is DetailLine n1)
                                                if (lsId != null) try { n1.LineStyle = doc.GetElement(lsId); } catch { }
                                        }
                                        reusedInPlace = true;
                                    }
                                    else
                                    {
                                        if (doc.Create.NewDetailCurve(view, trimmed) is DetailLine extra)
                                            if (lsId != null) try { extra.LineStyle = doc.GetElement(lsId); } catch { }
                                    }
                                }
                                affected++;
                            }
                        }
                        // The commit is reached only if every instance was processed without an
                        // exception.
                        txt.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The catch rolls back every change from all instances, shows the error
                        // text and reports failure.
                        txt.RollBack();
                        DrabebexMsg.Task("Align to Family", "Error:\n" + ex.Message);
                        return Result.Failed;
                    }
                }
                return Result.Succeeded;
            }

            // ── Export ────────────────────────────────────────────────────
            if (dlg.SelectedMode == AlignToFamilyMenuDialog.Mode.Export)
            {
                // Export writes the dictionary loaded at the start of the command, in the same
                // format as the per-user file.
                SaveFileDialog save = new SaveFileDialog
                {
                    Title = "Export Align Boxes",
                    Filter = "DRABEBEX Boxes (*.dat)|*.dat|All files (*.*)|*.*",
                    DefaultExt = ".dat",
                    FileName = "AlignBoxes_export.dat",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (save.ShowDialog() != true) return Result.Cancelled;
                SaveBoxesToPath(boxes, save.FileName);
                DrabebexMsg.Task("Align to Family",
                    $"Exported {boxes.Count} box(es) to:\n{save.FileName}");
                return Result.Succeeded;
            }

            // ── Import ────────────────────────────────────────────────────
            if (dlg.SelectedMode == AlignToFamilyMenuDialog.Mode.Import)
            {
                OpenFileDialog open = new OpenFileDialog
                {
                    Title = "Import Align Boxes",
                    Filter = "DRABEBEX Boxes (*.dat)|*.dat|All files (*.*)|*.*",
                    DefaultExt = ".dat",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (open.ShowDialog() != true) return Result.Cancelled;

                // The chosen file is parsed by the same rules, so malformed lines are skipped
                // silently.
                Dictionary<string, double[]> imported = LoadBoxesFromPath(open.FileName);
                // If the file yields no valid boxes, nothing is merged and the stored file stays
                // unchanged.
                if (imported.Count == 0)
                {
                    DrabebexMsg.Task("Align to Family", "No valid boxes found in the selected file.");
                    return Result.Cancelled;
                }
                int added = 0, overwritten = 0;
                // Imported entries replace any stored box with the same key; the counts tell new
                // keys from replaced ones.
                foreach (var kv in imported)
                {
                    if (boxes.ContainsKey(kv.Key)) overwritten++;
                    else added++;
                    boxes[kv.Key] = kv.Value;
                }
                // The merged set is written back to the per-user file.
                SaveBoxes(boxes);
                DrabebexMsg.Task("Align to Family",
                    $"Import complete.\n\n" +
                    $"  New boxes added:       {added}\n" +
                    $"  Existing overwritten:  {overwritten}\n" +
                    $"  Total boxes now saved: {boxes.Count}");
                return Result.Succeeded;
            }

            // Any other dialog mode ends the command as cancelled.
            return Result.Cancelled;
        }

        // ── PickAndStore ──────────────────────────────────────────────────────
        // Prompts the user to click 4 corners, computes the local-uv offset
        // relative to the instance attach point, and stores the polygon.
        // Returns false if the user cancels or the box is degenerate.
        private bool PickAndStoreBox(
            UIDocument uiDoc,
            FamilySymbol sym,
            FamilyInstance representative,
            Func<XYZ, double> ProjU,
            Func<XYZ, double> ProjV,
            Dictionary<string, double[]> boxes)
        {
            ObjectSnapTypes snaps =
                ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers;

            // Instance attach origin in scene-(u,v) coordinates.  The four
            // box corners are stored relative to this point.
            XYZ Pb = representative.GetTransform().Origin;
            // The representative instance's origin is the reference point; the stored offsets are
            // meaningful only against the origin of an instance of the same type.
            double Ou = ProjU(Pb), Ov = ProjV(Pb);

            XYZ[] pts = new XYZ[4];
            try
            {
                // Any cancel during the four picks returns false, and nothing is stored for this
                // type.
                for (int k = 0; k < 4; k++)
                    pts[k] = uiDoc.Selection.PickPoint(snaps,
                        $"Corner {k + 1} / 4  —  '{sym.FamilyName} : {sym.Name}'");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return false; }

            double[] box = new double[8];
            for (int k = 0; k < 4; k++)
            {
                // Layout is [u0, v0, u1, v1, u2, v2, u3, v3] in click order, which later defines
                // the edges 0-1, 1-2, 2-3 and 3-0.
                box[k * 2 + 0] = ProjU(pts[k]) - Ou;
                box[k * 2 + 1] = ProjV(pts[k]) - Ov;
            }

            // Shoelace formula over the corners in click order. Example: (0,0), (1,0), (1,1),
            // (0,1) sum to 2, giving area 1 after halving.
            double area = 0.0;
            for (int k = 0; k < 4; k++)
            {
                int k2 = (k + 1) % 4;
                area += box[k * 2 + 0] * box[k2 * 2 + 1] -
                        box[k2 * 2 + 0] * box[k * 2 + 1];
            }
            area = Math.Abs(area) / 2.0;
            // The limit 25 * TOL² is the area of a 5 mm by 5 mm square, about 0.00027 square feet;
            // a smaller box shows a message and returns false.
            if (area < TOL * TOL * 25.0)
            {
                DrabebexMsg.Task("Align to Family", "Box is too small — try again.");
                return false;
            }

            // Any earlier box for this type is replaced in memory; writing the file is left to the
            // caller.
            boxes[sym.UniqueId] = box;
            return true;
        }

        // ── Geometry helpers ──────────────────────────────────────────────────

        private static double Cross2D(double ax, double ay, double bx, double by)
            => ax * by - ay * bx;

        // Returns true if segment A→B and segment C→D intersect.
        // t gives the parameter along A→B at the intersection point.
        private static bool SegEdgeT(
            double Au, double Av, double Bu, double Bv,
            double Cu, double Cv, double Du, double Dv,
            out double t)
        {
            t = 0.0;
            double dx1 = Bu - Au, dy1 = Bv - Av;
            double dx2 = Du - Cu, dy2 = Dv - Cv;
            // The 2D cross product of the two directions; near zero means parallel or collinear
            // segments, which are reported as not intersecting.
            double den = Cross2D(dx1, dy1, dx2, dy2);
            if (Math.Abs(den) < 1e-12) return false;
            double cu2 = Cu - Au, cv2 = Cv - Av;
            // t is the position along A→B and s the position along C→D. Example: A(0,0), B(2,0),
            // C(1,-1), D(1,1) give den 4, t 0.5 and s 0.5.
            t = Cross2D(cu2, cv2, dx2, dy2) / den;
            double s = Cross2D(cu2, cv2, dx1, dy1) / den;
            // The 1e-9 slack admits touches at segment ends, so t can fall slightly outside 0..1;
            // callers clamp it.
            return t >= -1e-9 && t <= 1.0 + 1e-9 && s >= -1e-9 && s <= 1.0 + 1e-9;
        }

        // Ray-casting point-in-polygon (open polygon, last vertex closes back to first).
        private static bool InPoly(double u, double v, double[] us, double[] vs)
        {
            int n = us.Length;
            bool inside = false;
            // j trails k, so every edge from vertex j to vertex k is visited, including the
            // closing edge from the last vertex to the first.
            for (int k = 0, j = n - 1; k < n; j = k++)
            {
                double vi = vs[k], vj = vs[j];
                double ui = us[k], uj = us[j];
                // The first test passes only when the edge straddles the horizontal line through
                // v, so vj - vi is never zero in the division; the crossing's u is then compared
                // with the point, and each crossing to the right flips the even-odd state.
                if ((vi > v) != (vj > v) &&
                    u < (uj - ui) * (v - vi) / (vj - vi) + ui)
                    inside = !inside;
            }
            return inside;
        }
    }
}
