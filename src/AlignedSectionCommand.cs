using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    // ============================================================
    //  Aligned Section (R-SEC) - creates a section perpendicular to the surface
    //  defined by two points you pick. In section/elevation views the cut is
    //  aligned with the planar face under the two points; if no face is
    //  detected the command stops with a message. In plan views the cut-line
    //  follows the horizontal direction of the two points.
    // ============================================================
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AlignedSectionCommand : IExternalCommand
    {
        // Two picked points must lie within 0.02 ft (~7 mm) of a detected face
        // plane to be considered "the same surface".
        private const double TOL_FT = 0.02;

        // Note about the last automatic move of a section mark to a visible workset.
        internal static string LastFixNote = null;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Started from a plan view: the plan section command does the work.
                if (commandData.Application.ActiveUIDocument.ActiveView is ViewPlan)
                    return new MagicSectionCommand().Execute(commandData, ref message, elements);
                return ExecuteCore(commandData, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData cd, ref string message)
        {
            UIApplication app = cd.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;

            if (!(view is ViewPlan) && !(view is ViewSection))
            {
                DrabebexMsg.Task("DRABEBEX - Section", "Start Section from a plan, section or elevation view.\n\n(Current view type is not supported.)");
                return Result.Cancelled;
            }

            // Pick 2 points ON THE SURFACE (snap to faces, centerlines, etc.)
            XYZ p1 = uidoc.Selection.PickPoint(
                ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints |
                ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers |
                ObjectSnapTypes.Perpendicular | ObjectSnapTypes.Tangents | ObjectSnapTypes.Quadrants | ObjectSnapTypes.Points,
                "Select first point on the surface");
            XYZ p2 = uidoc.Selection.PickPoint(
                ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints |
                ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers |
                ObjectSnapTypes.Perpendicular | ObjectSnapTypes.Tangents | ObjectSnapTypes.Quadrants | ObjectSnapTypes.Points,
                "Select second point on the same surface");

            // 1.0 / 304.8 ft is one millimetre, so picks closer than 1 mm count as the same point
            // and would give no usable direction.
            if (p1.DistanceTo(p2) < 1.0 / 304.8)
            {
                DrabebexMsg.Task("DRABEBEX - Section", "The two points are identical. Pick two different points on the surface.");
                return Result.Cancelled;
            }

            XYZ rawDir = (p2 - p1).Normalize();

            XYZ direction;
            bool isPlan = view is ViewPlan;

            if (isPlan)
            {
                // In PLAN, the cut-line MUST stay horizontal, so only the XY
                // component of the pick direction is used.
                XYZ horiz = new XYZ(rawDir.X, rawDir.Y, 0.0);  // drop any vertical from the raw pick direction
                // The vertical part was dropped, so a short XY vector means the picks are nearly
                // stacked. Normalizing it would give an unstable or undefined direction.
                if (horiz.GetLength() < 0.001)
                {
                    DrabebexMsg.Task("DRABEBEX - Section",
                        "The two points are one above the other. Pick two points that differ in plan.");
                    return Result.Cancelled;
                }
                horiz = horiz.Normalize();
                // View direction = horizontal perpendicular of the pick direction.
                direction = XYZ.BasisZ.CrossProduct(horiz).Negate();
            }
            else
            {
                // In section and elevation views the cut must follow a real face, so the face
                // normal replaces the pick geometry. The failure reason comes back through
                // detectFail.
                XYZ dimDir = DetectSurfaceNormal(doc, p1, p2, rawDir, out string detectFail);
                if (dimDir == null) { DrabebexMsg.Task("DRABEBEX - Section", detectFail); return Result.Cancelled; }
                direction = dimDir;
            }

            // Project units - the offset and range are entered in these units.
            // Stored internally in feet as always.
            ProjectLengthUnit(doc, out double lenFactor, out string lenLabel);

            // Unique suggested default name: if "Section 01" already exists, "Section 02", etc.
            HashSet<string> existingSectionNames = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            string suggestedName = "Section 01";
            for (int k = 1; k < 1000; k++)
            {
                string cand = "Section " + k.ToString("00");
                if (!existingSectionNames.Contains(cand)) { suggestedName = cand; break; }
            }

            AlignedSectionSettingsWindow win = new AlignedSectionSettingsWindow(
                view.Name, lenLabel, lenFactor, suggestedName, existingSectionNames, 0.0, double.NaN);
            if (app.MainWindowHandle != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(win) { Owner = app.MainWindowHandle };
            if (win.ShowDialog() != true) return Result.Cancelled;

            double offsetFt = win.OffsetInternal;
            string secName = win.SectionName;
            double rangeFt = win.RangeInternal;   // >0 = depth fixed by user, 0 = auto-fit

            if (win.Flip) direction = direction.Negate();

            // ViewDirection = direction; Up = world Z made perpendicular to it;
            // Right = Up x ViewDirection. When the view direction is vertical,
            // the pick direction supplies Right instead.
            XYZ vDir = direction;
            // This removes the view-direction component from world Z. Its length is the sine of
            // the angle between the view direction and Z, so it is close to zero only when the
            // view looks straight up or down.
            XYZ vUp = XYZ.BasisZ - vDir * XYZ.BasisZ.DotProduct(vDir);
            XYZ vRight, vUpF;
            // A 1e-3 threshold means directions within about 0.06 degrees of vertical use the pick
            // direction as Right instead.
            if (vUp.GetLength() > 1e-3)
            {
                vUpF = vUp.Normalize();
                vRight = vUpF.CrossProduct(vDir).Normalize();
            }
            else
            {
                // The pick direction is projected onto the view plane. If it runs along the view
                // direction, no in-plane axis is left and no section can be oriented.
                XYZ tDir = rawDir - vDir * rawDir.DotProduct(vDir);
                if (tDir.GetLength() < 1e-6)
                {
                    DrabebexMsg.Task("DRABEBEX - Section", "Cannot define a valid section orientation from these points.");
                    return Result.Cancelled;
                }
                tDir = tDir.Normalize();
                vRight = tDir;
                // The axes are built as Up = Dir x Right, so (Right, Up, Dir) stays a right-handed
                // frame, as the section transform requires.
                vUpF = vDir.CrossProduct(tDir).Normalize();
            }

            XYZ basisZ = vDir, basisY = vUpF, basisX = vRight;
            XYZ backDir = basisZ.Negate();
            // The origin sits midway between the picks and is pushed offsetFt against the view
            // direction. The cut plane then lies offsetFt behind the picked surface.
            XYZ midPt = ((p1 + p2) * 0.5) + backDir * offsetFt; // section origin, offset against the view direction
            // Model height range for the crop box, from the source view.
            List<XYZ[]> bbs = CollectModelBoxes(doc, view);
            double zBot, zTop;
            // The source Z range bounds the crop box height. A range under 1e-4 ft would give a
            // zero-height box that CreateSection cannot use.
            if (!GetSourceZRange(doc, view, bbs, out zBot, out zTop) || zTop - zBot < 1e-4)
            {
                DrabebexMsg.Task("DRABEBEX - Section", "Could not read valid vertical extents from the source view.");
                return Result.Cancelled;
            }
            // Outside plans the box includes the two pick points' elevations.
            if (!isPlan)
            {
                // In sections the picks can sit outside the source crop box's Z. Widening the
                // range keeps both picked points inside the new section.
                zBot = Math.Min(zBot, Math.Min(p1.Z, p2.Z));
                zTop = Math.Max(zTop, Math.Max(p1.Z, p2.Z));
            }
            // The range is forced to at least 1 ft, centred on the original. For example, zBot
            // 10.0 and zTop 10.4 become 9.7 to 10.7.
            if (zTop - zBot < 1.0)
            {
                double zCenter = (zTop + zBot) * 0.5;
                zBot = zCenter - 0.5;  // center on flat view
                zTop = zCenter + 0.5;
            }
            // Vertical (up-axis) extent of the box over both ends of the range.
            double minU = double.MaxValue, maxU = double.MinValue;
            // All four combinations of pick XY and range end are projected on the up axis. This
            // gives the box height in the section's own frame.
            foreach (XYZ pp in new[] { p1, p2 })
                foreach (double zz in new[] { zBot, zTop })
                {
                    double u = (new XYZ(pp.X, pp.Y, zz) - midPt).DotProduct(basisY);
                    if (u < minU) minU = u;
                    if (u > maxU) maxU = u;
                }
            // The up axis has almost no vertical component here, as in a view looking straight
            // down, so Z cannot give the height.
            bool flatV = (maxU - minU) < 1e-4;

            double minH = (p1 - midPt).DotProduct(basisX);
            double maxH = (p2 - midPt).DotProduct(basisX);
            // The crop width is the horizontal distance between the picks, at least 0.01 ft. minHc
            // and maxHc span halfW in total around centerH. For example, picks 6 ft apart give
            // centerH +/- 3 ft.
            double halfW = Math.Max(Math.Abs(maxH - minH), 0.01);
            double centerH = (minH + maxH) * 0.5;
            double minHc = centerH - halfW / 2.0;
            double maxHc = centerH + halfW / 2.0;

            // No vertical extent: take it from the model boxes within the section
            // width, clamped; with no model there, use a default height.
            if (flatV)
            {
                double vLo = double.MaxValue, vHi = double.MinValue;
                foreach (XYZ[] bb in bbs)
                {
                    double hmin = double.MaxValue, hmax = double.MinValue;
                    double vmin = double.MaxValue, vmax = double.MinValue;
                    for (int i = 0; i < 8; i++)
                    {
                        XYZ d = new XYZ((i & 1) == 0 ? bb[0].X : bb[1].X,
                                        (i & 2) == 0 ? bb[0].Y : bb[1].Y,
                                        (i & 4) == 0 ? bb[0].Z : bb[1].Z) - midPt;
                        double hh = d.DotProduct(basisX);
                        double vv = d.DotProduct(basisY);
                        if (hh < hmin) hmin = hh; if (hh > hmax) hmax = hh;
                        if (vv < vmin) vmin = vv; if (vv > vmax) vmax = vv;
                    }
                    // Model boxes that miss the section's width are skipped, so unrelated geometry
                    // does not stretch the height.
                    if (hmax < minHc || hmin > maxHc) continue;
                    if (vmin < vLo) vLo = vmin;
                    if (vmax > vHi) vHi = vmax;
                }
                // The height is capped at 1.5 times the width, but never less than 10 ft either
                // way. For example, halfW 4 gives a cap of 10, and halfW 20 gives 30.
                double vCap = Math.Max(halfW * 1.5, 10.0);
                if (vHi > vLo)
                {
                    // The height always covers at least -0.5 to +0.5 ft around the origin, then is
                    // clamped to +/- vCap.
                    minU = Math.Max(Math.Min(vLo, -0.5), -vCap);
                    maxU = Math.Min(Math.Max(vHi, 0.5), vCap);
                }
                else
                {
                    // With no model in the width, a symmetric default applies of +/- max(halfW/2,
                    // 3 ft). For example, halfW 4 gives +/- 3 ft.
                    minU = -Math.Max(halfW * 0.5, 3.0);
                    maxU = -minU;
                }
            }
            if (maxU - minU < 1e-4)
            {
                DrabebexMsg.Task("DRABEBEX - Section", "Invalid vertical extents for the new section.");
                return Result.Cancelled;
            }

            // Model depth: the farthest corner, against the view direction, of the
            // model boxes that overlap the section's width x height.
            double modelMaxBack = 0.0;
            foreach (XYZ[] bb in bbs)
            {
                double hmin = double.MaxValue, hmax = double.MinValue;
                double vmin = double.MaxValue, vmax = double.MinValue;
                // fwd is the deepest corner of this box measured against the view direction, which
                // is where the section looks.
                double fwd = double.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    XYZ c = new XYZ((i & 1) == 0 ? bb[0].X : bb[1].X,
                                    (i & 2) == 0 ? bb[0].Y : bb[1].Y,
                                    (i & 4) == 0 ? bb[0].Z : bb[1].Z);
                    XYZ d = c - midPt;
                    double hh = d.DotProduct(basisX);
                    double vv = d.DotProduct(basisY);
                    double ff = d.DotProduct(backDir);
                    if (hh < hmin) hmin = hh; if (hh > hmax) hmax = hh;
                    if (vv < vmin) vmin = vv; if (vv > vmax) vmax = vv;
                    if (ff > fwd) fwd = ff;
                }
                // Only boxes that overlap the crop rectangle in both width and height count toward
                // the depth.
                if (hmax < minHc || hmin > maxHc || vmax < minU || vmin > maxU) continue;
                if (fwd > modelMaxBack) modelMaxBack = fwd;
            }

            // Depth of the section: in plan a user range is measured from the
            // picked points, so it must exceed the offset; otherwise the user
            // range, or the model depth with a minimum.
            double farBackAbs;
            // In plans the user's range is measured from the picked points, but the cut plane
            // already sits offsetFt behind them. The crop depth is therefore range minus offset.
            // For example, a range of 10 with an offset of 2 gives 8 ft.
            if (rangeFt > 1e-6 && isPlan)
            {
                double cropH = rangeFt - offsetFt;
                if (cropH < 0.01)
                {
                    DrabebexMsg.Task("DRABEBEX - Section", "The Range must be larger than the Section Offset.");
                    return Result.Cancelled;
                }
                farBackAbs = cropH;
            }
            else
            {
                // Outside plans a user range is the depth itself. In auto mode the depth is the
                // model depth, but at least max(10% of width, 0.5 ft).
                farBackAbs = rangeFt > 1e-6
                    ? rangeFt
                    : Math.Max(modelMaxBack, Math.Max(halfW * 0.1, 0.5));
            }

            ViewFamilyType secType = PickSectionType(doc);
            if (secType == null)
            {
                DrabebexMsg.Task("DRABEBEX - Section", "No Section view type exists in this project.");
                return Result.Cancelled;
            }

            ViewSection newSec = null;
            string tagFixNote = null;
            using (Transaction t = new Transaction(doc, "DRABEBEX Section"))
            {
                t.Start();
                try
                {
                    // Try the natural orientation first, then the flipped one
                    // (in case the view's cut direction (view.ViewDirection) comes out flipped
                    // regardless of our basis).
                    for (int attempt = 0; attempt < 2 && newSec == null; attempt++)
                    {
                        XYZ sectionBasisZ = (attempt == 0 ? basisZ : basisZ.Negate());
                        XYZ sectionBasisY = basisY;
                        // The flipped attempt negates both X and Z so the frame stays
                        // right-handed; Y is left unchanged.
                        XYZ sectionBasisX = (attempt == 0 ? basisX : basisX.Negate());

                        Transform tr = Transform.Identity;
                        tr.Origin = midPt;
                        tr.BasisX = sectionBasisX;
                        tr.BasisY = sectionBasisY;
                        tr.BasisZ = sectionBasisZ;

                        BoundingBoxXYZ bbSec = new BoundingBoxXYZ();
                        bbSec.Transform = tr;
                        // Cut plane at Z=0; the box extends farBackAbs behind it.
                        // The flipped attempt mirrors width and depth.
                        bbSec.Min = new XYZ(attempt == 0 ? minHc : -maxHc, minU,
                                            attempt == 0 ? -farBackAbs : 0.0);
                        bbSec.Max = new XYZ(attempt == 0 ? maxHc : -minHc, maxU,
                                            attempt == 0 ? 0.0 : farBackAbs);

                        ViewSection candidate = ViewSection.CreateSection(doc, secType.Id, bbSec);
                        // ViewDirection is read after a regeneration so it reflects the created
                        // view and not a stale state.
                        doc.Regenerate();
                        // A dot product above 0.99 means within about 8 degrees of the intended
                        // direction. Anything else is deleted inside the same transaction.
                        if (candidate.ViewDirection.DotProduct(basisZ) > 0.99)
                            newSec = candidate;
                        else
                            doc.Delete(candidate.Id);   // wrong-orientation: get rid of it
                    }

                    if (newSec == null)
                    {
                        // The transaction is rolled back here, before returning from inside the
                        // using block, so no partial section is left behind.
                        t.RollBack();
                        DrabebexMsg.Task("DRABEBEX - Section", "Revit created the section with an unexpected orientation. Nothing was added.");
                        return Result.Failed;
                    }

                    // Try to rename; fall back to auto-naming if the name is already used.
                    bool renamed = false;
                    // Setting a name already used by another view throws ArgumentException. That
                    // case is caught so the section keeps going with a fallback name.
                    try { newSec.Name = secName; renamed = true; }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { /* duplicate name: fall through */ }
                    if (!renamed)
                    {
                        HashSet<string> used = new HashSet<string>(
                            new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                            StringComparer.OrdinalIgnoreCase);
                        // The first free "Section NN" name, from 01 to 999, is used. If every
                        // attempt throws, the section keeps the name Revit gave it.
                        for (int k = 1; k < 1000; k++)
                        {
                            string fallback = "Section " + k.ToString("00");
                            if (used.Contains(fallback)) continue;
                            try { newSec.Name = fallback; break; }
                            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* try the next number */ }
                        }
                    }

                    // This runs inside the open transaction because it may change the source
                    // view's category visibility. Any message is shown only after commit.
                    tagFixNote = EnsureVisibleInSourceView(doc, view);
                    t.Commit();
                }
                catch
                {
                    // A rollback happens only while the transaction is still open. The exception
                    // is then rethrown to Execute, which maps it to Cancelled or Fail.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    throw;
                }
            }

            // Refresh and selection are cosmetic, so a failure there does not turn a committed
            // section into an error.
            try { uidoc.RefreshActiveView(); } catch { }
            try { uidoc.Selection.SetElementIds(new List<ElementId> { newSec.Id }); } catch { }
            // Tell them only when their cut may not appear in the source view.
            if (!string.IsNullOrEmpty(tagFixNote)) DrabebexMsg.Task("DRABEBEX - Section", tagFixNote);
            return Result.Succeeded;
        }

        // Pick a suitable section view type: prefer the one most used by the
        // project's existing section views, otherwise "Building Section", else the first.
        internal static ViewFamilyType PickSectionType(Document doc)
        {
            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(t => t.ViewFamily == ViewFamily.Section).ToList();
            // With no Section family type, callers get null and must stop.
            if (types.Count == 0) return null;
            if (types.Count == 1) return types[0];

            try
            {
                var use = new Dictionary<ElementId, int>();
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>())
                {
                    if (v.IsTemplate) continue;
                    // Only true section views are counted, so types used by callouts or elevations
                    // do not win.
                    if (v.ViewType != ViewType.Section) continue;      // cut views only, not callout/elevation
                    ElementId tid = v.GetTypeId();
                    if (tid != null && tid != ElementId.InvalidElementId)
                    {
                        // TryGetValue leaves c2 at 0 for a new key, so this line both adds and
                        // increments.
                        int c2; use.TryGetValue(tid, out c2); use[tid] = c2 + 1;
                    }
                }
                ViewFamilyType best = null; int bestN = 0;
                foreach (var t in types)
                    if (use.TryGetValue(t.Id, out int c2) && c2 > bestN) { best = t; bestN = c2; }
                if (best != null) return best;
            }
            catch { }

            // The name fallback is case-insensitive. When no type has that name, the first Section
            // type is used.
            var named = types.FirstOrDefault(t => string.Equals(t.Name, "Building Section", StringComparison.OrdinalIgnoreCase));
            return named ?? types[0];
        }

        // Make the new cut visible in the source view WITHOUT touching the view
        // template: unhide the categories on the view itself where allowed, and
        // report what cannot be changed.
        internal static string EnsureVisibleInSourceView(Document doc, View srcView)
        {
            var fixes = new List<string>();
            // Categories whose per-view hide would hide the new cut.
            foreach (BuiltInCategory cat in new[] { BuiltInCategory.OST_Sections, BuiltInCategory.OST_Viewers })
            {
                try
                {
                    var cid = new ElementId(cat);
                    // Categories the view cannot hide, or does not hide now, are left as they are.
                    // Only a failed unhide produces a message.
                    if (!srcView.CanCategoryBeHidden(cid)) continue;
                    if (!srcView.GetCategoryHidden(cid)) continue;
                    // SetCategoryHidden throws when a template controls the category. That is
                    // reported to the user, and the template is never modified.
                    try { srcView.SetCategoryHidden(cid, false); }
                    catch { fixes.Add("- The \"Sections\" category is hidden in \"" + srcView.Name +
                        "\" and the view template locks it. Change it in the view template (or " +
                        "Visibility/Graphics > Annotation Categories > Sections)."); }
                }
                catch { }
            }
            // Temporary hide/isolate points the user to the glasses icon: advisory.
            try { if (srcView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    fixes.Add("- Temporary Hide/Isolate is ON in \"" + srcView.Name + "\", so the new section is hidden there. Reset Temporary Hide/Isolate (glasses icon > Reset)."); }
            catch { }
            // Null means nothing to report, and the caller then shows no message.
            if (fixes.Count == 0) return null;
            return "The section was created, but it may not show in the source view:\n\n" + string.Join("\n", fixes);
        }

        // Detect the planar face under the two picked points using the project's
        // non-perspective 3D views. Both points must lie on faces with matching
        // normals (within TOL_FT of the face plane); returns that normal.
        private static XYZ DetectSurfaceNormal(Document doc, XYZ p1, XYZ p2, XYZ dir, out string why)
        {
            why = null;
            List<View3D> views = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate && !v.IsPerspective).ToList();
            // Ray casting needs a 3D view, and perspective views are excluded.
            if (views.Count == 0)
            {
                why = "Section needs at least one isometric 3D view in the project to detect the surface. Create a {3D} view and try again.";
                return null;
            }

            // Candidate ray directions perpendicular to the pick direction
            // (or the horizontal axes when the picks are vertical).
            var cands = new List<XYZ>();
            // u is horizontal and perpendicular to the picks, and v completes the frame. Rays are
            // tried in both senses of each axis because which side the face is on is not known.
            XYZ u = XYZ.BasisZ.CrossProduct(dir);
            if (u.GetLength() > 1e-3)
            {
                u = u.Normalize();
                XYZ v = dir.CrossProduct(u).Normalize();
                cands.Add(u); cands.Add(u.Negate()); cands.Add(v); cands.Add(v.Negate());
            }
            else
            {
                // For vertical picks Z x dir is nearly zero, so the four horizontal world axes are
                // used instead.
                cands.Add(XYZ.BasisX); cands.Add(XYZ.BasisX.Negate());
                cands.Add(XYZ.BasisY); cands.Add(XYZ.BasisY.Negate());
            }

            // The first 3D view where both points hit a face decides the result. Views that hide
            // the element are skipped by continue.
            foreach (View3D v3 in views)
            {
                ReferenceIntersector ri;
                try
                {
                    ri = new ReferenceIntersector(new ElementIsElementTypeFilter(inverted: true),
                                                  FindReferenceTarget.Face, v3);
                    ri.FindReferencesInRevitLinks = true;
                }
                catch { continue; }

                XYZ n1 = FaceNormalAt(doc, ri, p1, dir, cands);
                if (n1 == null) continue;
                XYZ n2 = FaceNormalAt(doc, ri, p2, dir, cands);
                if (n2 == null) continue;
                // A value of 0.995 allows about 5.7 degrees between the two normals. Beyond that
                // the points lie on different faces, and the search stops without trying other
                // views.
                if (n1.DotProduct(n2) < 0.995)
                {
                    why = "The two points are not on the same planar surface. Pick both points on one flat face.";
                    return null;
                }
                return n1;
            }
            why = "Could not detect a flat surface under the picked points. Snap both points onto the same planar face of a model element (visible in a 3D view).";
            return null;
        }

        // Cast a short ray back toward the point along each candidate and return
        // the normal of the nearest planar face that passes through the point and
        // is perpendicular to dir (faces in linked models included).
        private static XYZ FaceNormalAt(Document doc, ReferenceIntersector ri, XYZ s, XYZ dir, List<XYZ> cands)
        {
            foreach (XYZ d in cands)
            {
                IList<ReferenceWithContext> rc;
                // The ray starts 0.05 ft outside the point and is cast back toward it. A face
                // through the point is then hit at a proximity of about 0.05.
                try { rc = ri.Find(s + d.Multiply(0.05), d.Negate()); }
                catch { continue; }
                if (rc == null) continue;
                foreach (var e in rc.OrderBy(x => x.Proximity))
                {
                    // The hits are sorted, so the first one past 0.07 ft ends the search for this
                    // direction. That stops faces deeper than the picked point from being
                    // accepted.
                    if (e.Proximity > 0.07) break;
                    try
                    {
                        Reference r = e.GetReference();
                        Transform tr = Transform.Identity;
                        GeometryObject go;
                        // A hit in a linked model carries the link instance as ElementId and the
                        // linked element separately. Its face must be mapped through the link's
                        // total transform.
                        if (r.LinkedElementId != ElementId.InvalidElementId)
                        {
                            RevitLinkInstance li = doc.GetElement(r.ElementId) as RevitLinkInstance;
                            Document ld = li?.GetLinkDocument();
                            if (ld == null) continue;
                            tr = li.GetTotalTransform();
                            go = ld.GetElement(r.LinkedElementId)?.GetGeometryObjectFromReference(r.CreateReferenceInLink());
                        }
                        else
                        {
                            go = doc.GetElement(r)?.GetGeometryObjectFromReference(r);
                        }
                        if (!(go is PlanarFace pf)) continue;
                        // The face normal and origin are moved into host coordinates. For
                        // non-linked hits the transform is Identity, so they stay unchanged.
                        XYZ fn = tr.OfVector(pf.FaceNormal).Normalize();
                        XYZ fo = tr.OfPoint(pf.Origin);
                        // This is the point's distance from the face plane. Beyond TOL_FT the face
                        // does not pass through the picked point.
                        if (Math.Abs((s - fo).DotProduct(fn)) > TOL_FT) continue;
                        // The face must contain the pick direction, meaning its normal is nearly
                        // perpendicular to it, with a cosine up to 0.05 or about 3 degrees.
                        // Otherwise the section would not cut across the surface.
                        if (Math.Abs(fn.DotProduct(dir)) > 0.05) continue;
                        return fn;
                    }
                    catch { }
                }
            }
            return null;
        }

        // ---------------------------------------------------------------------
        //  Units / type info
        // ---------------------------------------------------------------------
        private static double ProjectLengthFactor(Document doc)
        { ProjectLengthUnit(doc, out double f, out _); return f; }

        private static string ProjectLengthLabel(Document doc)
        { ProjectLengthUnit(doc, out _, out string l); return l; }

        // Factor to convert a value expressed in PROJECT units to internal feet,
        // plus an abbreviated, readable label (mm/cm/m/in/ft).
        internal static void ProjectLengthUnit(Document doc, out double toFeet, out string label)
        {
            // Feet with a factor of 1 is the result whenever anything below fails.
            toFeet = 1.0; label = "ft";
            try
            {
                var asm = typeof(Document).Assembly;
                var units = doc.GetUnits();
                // Reflection lets one binary run against whichever of the two units APIs the
                // loaded Revit assembly exposes. SpecTypeId is used when present, UnitType
                // otherwise.
                Type specType = asm.GetType("Autodesk.Revit.DB.SpecTypeId");
                string id = null;
                if (specType != null)
                {
                    object specLength = specType.GetProperty("Length").GetValue(null, null);
                    object opt = units.GetType().GetMethod("GetFormatOptions", new[] { specLength.GetType() })
                                      .Invoke(units, new object[] { specLength });
                    object unitTypeId = opt.GetType().GetMethod("GetUnitTypeId").Invoke(opt, null);
                    // Convert 1 display-unit to internal feet -> exact factor.
                    toFeet = (double)typeof(UnitUtils).GetMethod(
                                 "ConvertToInternalUnits", new[] { typeof(double), unitTypeId.GetType() })
                                 .Invoke(null, new object[] { 1.0, unitTypeId });
                    id = (unitTypeId.GetType().GetProperty("TypeId").GetValue(unitTypeId, null) as string ?? "")
                          .ToLowerInvariant();
                }
                else
                {
                    var ut = asm.GetType("Autodesk.Revit.DB.UnitType");
                    object utLen = Enum.Parse(ut, "UT_Length");
                    object opt = units.GetType().GetMethod("GetFormatOptions", new[] { ut })
                                      .Invoke(units, new object[] { utLen });
                    object du = opt.GetType().GetProperty("DisplayUnits").GetValue(opt, null);
                    toFeet = (double)typeof(UnitUtils).GetMethod(
                                 "ConvertToInternalUnits", new[] { typeof(double), du.GetType() })
                                 .Invoke(null, new object[] { 1.0, du });
                    id = du.ToString().ToLowerInvariant();
                }
                // The order matters: "millimeter" and "centimeter" both contain "meter", so they
                // must be tested first, and feet come before inches, since "feetFractionalInches"
                // is converted as feet.
                if (id.Contains("millimeter")) label = "mm";
                else if (id.Contains("centimeter")) label = "cm";
                else if (id.Contains("meter")) label = "m";
                else if (id.Contains("feet") || id.Contains("foot")) label = "ft";
                else if (id.Contains("inch")) label = "in";
                else label = "units";

                // A zero, negative or NaN factor would corrupt every entered length, so it falls
                // back to feet at a factor of 1.
                if (toFeet <= 0 || double.IsNaN(toFeet)) { toFeet = 1.0; label = "ft"; }
            }
            catch { toFeet = 1.0; label = "ft"; }
        }

        // Section tags hide themselves at plan scales COARSER than a per-type
        // "Hide at scales coarser than" value (and the tag FAMILY type can carry
        // the same property). Read whatever is there; never fail.
        internal static Parameter FindHideScaleParam(Element typeEl)
        {
            try
            {
                foreach (Parameter p in typeEl.Parameters)
                {
                    string nm = p.Definition != null ? p.Definition.Name : null;
                    // The parameter is matched by the substring "coarser" in its name, so the
                    // first parameter containing it is returned.
                    if (nm != null &&
                        nm.IndexOf("coarser", StringComparison.OrdinalIgnoreCase) >= 0)
                        return p;
                }
            }
            catch { }
            return null;
        }

        internal static int HideScale(Element typeEl)
        {
            try
            {
                Parameter p = FindHideScaleParam(typeEl);
                // 0 means "no hide rule" to every caller, so a missing parameter never hides
                // anything.
                if (p == null) return 0;
                if (p.StorageType == StorageType.Integer) return p.AsInteger();
                // A scale stored as a double is rounded to an integer denominator. 0 means no
                // rule.
                if (p.StorageType == StorageType.Double) return (int)Math.Round(p.AsDouble());
            }
            catch { }
            return 0;
        }

        // Hide-scale of the section type's tag family types, as log text.
        internal static string TagLogText(Document doc, ViewFamilyType t)
        {
            int tg = TagHideScale(doc, t, out string info);
            return " | tag hide-scale: " + (tg > 0 ? info : "none");
        }

        // Lowest hide-scale among the tag family types named by the section
        // type's "Section Tag" parameter; tagInfo lists which types carry one.
        internal static int TagHideScale(Document doc, ViewFamilyType vft, out string tagInfo)
        {
            tagInfo = null;
            int best = 0;
            try
            {
                string val = null;
                foreach (Parameter p in vft.Parameters)
                {
                    if (p.Definition == null || !string.Equals(p.Definition.Name, "Section Tag", StringComparison.OrdinalIgnoreCase)) continue;
                    // The display string is tried first, and the raw string only when it is empty
                    // and the storage is text.
                    val = p.AsValueString();
                    if (string.IsNullOrEmpty(val) && p.StorageType == StorageType.String)
                    { val = p.AsString(); }
                    break;
                }
                if (string.IsNullOrEmpty(val)) return 0;
                // The value may list several tag types separated by commas. Empty and blank
                // entries are dropped.
                var names = val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();

                var sb = new System.Text.StringBuilder();
                foreach (FamilySymbol fs in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                {
                    string fam = null, nm = null;
                    try { fam = fs.FamilyName; nm = fs.Name; } catch { continue; }
                    // A tag matches by type name, family name, or "Family: Type". Types whose
                    // names cannot be read are skipped.
                    if (!names.Any(t => t == nm || t == fam || t == (fam + ": " + nm))) continue;
                    int tscale = HideScale(fs);
                    if (tscale <= 0) continue;
                    sb.Append(fam).Append(": ").Append(nm).Append(" = 1:").Append(tscale).Append("; ");
                    // The smallest positive denominator wins because it hides the mark at the most
                    // scales.
                    if (best == 0 || tscale < best) best = tscale;
                }
                if (best > 0) tagInfo = sb.ToString();
            }
            catch { }
            return best;
        }

        // Effective hide-scale: the lower of the section type's own rule and
        // the tag type's.
        internal static int EffHide(Document doc, ViewFamilyType vft)
        {
            int secType = HideScale(vft);
            int tag = TagHideScale(doc, vft, out _);
            // When both rules exist the lower one is used. For example, a type at 1:200 and a tag
            // at 1:100 give 100.
            if (secType > 0 && tag > 0) return Math.Min(secType, tag);
            return secType > 0 ? secType : tag;
        }

        // Diagnostic: dump every parameter "Name=value" of an element.
        internal static string DumpParams(Element e)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    string name = p.Definition != null ? p.Definition.Name : "?";
                    string val;
                    try { val = p.AsValueString(); } catch { val = null; }
                    if (val == null)
                    {
                        try
                        {
                            switch (p.StorageType)
                            {
                                case StorageType.String: val = p.AsString(); break;
                                case StorageType.Integer: val = p.AsInteger().ToString(); break;
                                case StorageType.Double: val = p.AsDouble().ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); break;
                                case StorageType.ElementId: val = "id " + p.AsElementId(); break;
                            }
                        }
                        catch { }
                    }
                    sb.Append(name).Append('=').Append(val ?? "").Append("; ");
                }
            }
            catch { }
            return sb.ToString();
        }

        // Pick a section view type whose mark shows at planScale. If the
        // preferred type hides its mark there, the most-used type that shows it
        // is chosen; if none does, the preferred type is returned with a note.
        internal static ViewFamilyType PickSectionTypeForScale(Document doc, int planScale, out string note)
        {
            note = null;
            ViewFamilyType pref = PickSectionType(doc);
            if (pref == null) return null;
            int eff = EffHide(doc, pref);
            // The mark shows while the plan's denominator is not larger than the rule. For
            // example, with a rule of 100, a 1:50 plan shows it and a 1:200 plan hides it.
            if (eff <= 0 || planScale <= eff) return pref;   // visible at this scale already

            var types = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(t => t.ViewFamily == ViewFamily.Section)
                .Where(t => { int h = EffHide(doc, t); return h <= 0 || planScale <= h; })
                .ToList();
            if (types.Count == 0)
            {
                note = "Section type \"" + pref.Name + "\" (and every other section type) hides its mark at scales coarser than 1:" + eff +
                       " and this plan is 1:" + planScale + ". Set \"Hide at scales coarser than\" in the section type's properties (or change the plan's scale) to see the mark.";
                return pref;
            }
            var counts = new Dictionary<ElementId, int>();
            try
            {
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>())
                {
                    if (v.IsTemplate || v.ViewType != ViewType.Section) continue;
                    ElementId tid = v.GetTypeId();
                    // This counts section views per type so that the most familiar visible type is
                    // preferred.
                    int ce; counts.TryGetValue(tid, out ce); counts[tid] = ce + 1;
                }
            }
            catch { }
            // Types no view uses count as 0. On a tie, OrderByDescending keeps the candidates'
            // original order.
            ViewFamilyType chosen = types.OrderByDescending(t => { counts.TryGetValue(t.Id, out int c) ; return c; }).First();
            note = "Section type \"" + pref.Name + "\" hides its mark at scales coarser than 1:" + eff +
                   " (this plan is 1:" + planScale + "), so the section type \"" + chosen.Name +
                   "\" was used.";
            return chosen;
        }

        // ---------------------------------------------------------------------
        //  Diagnostics
        // ---------------------------------------------------------------------

        // Section mark instances in a view (Views and Sections categories), with
        // kind + id, then the ViewSection elements the view collects.
        internal static string DescribeMarks(Document doc, View view)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                var cats = new List<BuiltInCategory> { BuiltInCategory.OST_Viewers, BuiltInCategory.OST_Sections };
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(cats)))
                {
                    // The listing is capped at 25 marks and then ends with "...", so the text
                    // stays readable.
                    if (n++ >= 25) { sb.Append("..."); break; }
                    sb.Append("[").Append(e.Id)
                      .Append(" ").Append(e.GetType().Name)
                      .Append(" \"").Append(e.Name)
                      .Append("\" cat=").Append(e.Category != null ? e.Category.Name : "?")
                      .Append("] ");
                }
                if (n == 0) sb.Append("(none)");
                sb.Append(" | ViewSection class in view: ");
                int m = 0;
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(ViewSection)))
                {
                    if (m++ >= 25) { sb.Append("..."); break; }
                    sb.Append("[").Append(e.Id)
                      .Append(" \"").Append(e.Name).Append("\"] ");
                }
                if (m == 0) sb.Append("(none)");
            }
            catch (Exception ex) { sb.Append("(failed: " + ex.Message + ")"); }
            return sb.ToString();
        }

        // How many section-mark instances a view currently shows (-1 on failure)
        internal static int CountMarksInView(Document doc, View view)
        {
            try
            {
                var cats = new List<BuiltInCategory> { BuiltInCategory.OST_Viewers, BuiltInCategory.OST_Sections };
                return new FilteredElementCollector(doc, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(cats)).GetElementCount();
            }
            catch { return -1; }
        }

        // ---------------------------------------------------------------------
        //  Mark visibility: a correctly created section whose mark does not show
        //  in the plan. Checked blockers:
        //    - workset of the section or its mark hidden in the view => make visible / move
        //    - section type's "Hide at scales coarser than" => advise
        //    - a view filter that is off and covers Sections/Views => advise
        //    - view template hiding Sections/Views => advise
        //    - Temporary Hide/Isolate active => advise
        // ---------------------------------------------------------------------

        // The mark counts as shown when the view collects the section, or the
        // view holds more marks than before the section was created.
        internal static bool IsMarkShown(Document doc, View view, ViewSection sec, int marksBefore)
        {
            try
            {
                // A view that collects the section element itself is taken as showing the mark.
                if (new FilteredElementCollector(doc, view.Id).OfClass(typeof(ViewSection)).ToElementIds().Contains(sec.Id)) return true;
                int marksAfter = CountMarksInView(doc, view);
                // A failed earlier count of -1 disables the before/after comparison.
                if (marksBefore >= 0 && marksAfter > marksBefore) return true;
                return false;
            }
            catch { return true; } // never block on a diagnostic failure
        }

        // The viewer element of a section: the Views-category instance that
        // shares the section's name. Null when none is found.
        internal static Element FindViewer(Document doc, ViewSection sec)
        {
            try
            {
                foreach (Element e in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Viewers).WhereElementIsNotElementType())
                    if (e.Name == sec.Name) return e;
            }
            catch { }
            return null;
        }

        // Workset of an element IN this view: hidden when the view sets it hidden,
        // or uses the global setting for a workset that is hidden by default.
        internal static bool WorksetHiddenInView(Document doc, View view, WorksetId wid)
        {
            try
            {
                var ws = doc.GetWorksetTable().GetWorkset(wid);
                var vis = view.GetWorksetVisibility(wid);
                // UseGlobalSetting defers to the workset's own default, so a workset that is
                // hidden by default also counts as hidden.
                return vis == WorksetVisibility.Hidden ||
                       (vis == WorksetVisibility.UseGlobalSetting && ws != null && !ws.IsVisibleByDefault);
            }
            catch { return false; }
        }

        // Per-element workset + visibility facts for a workshared view.
        internal static string WsInfo(Document doc, View view, Element e)
        {
            try
            {
                if (!doc.IsWorkshared) return "not workshared";
                WorksetId wid = e.WorksetId;
                Workset ws = doc.GetWorksetTable().GetWorkset(wid);
                string bbx = "?";
                // A null bounding box for the view means the element is not drawn there.
                try { bbx = e.get_BoundingBox(view) == null ? "NULL (not visible in view)" : "ok"; } catch { }
                return "workset \"" + (ws != null ? ws.Name : "?") + "\" (" + wid + ") visibility in view=" + view.GetWorksetVisibility(wid) +
                       " visibleByDefault=" + (ws != null ? ws.IsVisibleByDefault.ToString() : "?") +
                       " hiddenInView=" + WorksetHiddenInView(doc, view, wid) +
                       " | IsHidden(view)=" + e.IsHidden(view) + " | bbox in view=" + bbx;
            }
            catch (Exception ex) { return "(failed: " + ex.Message + ")"; }
        }

        // The new section's viewer, then up to four existing marks in the view.
        internal static string ViewerDiag(Document doc, View view, ViewSection sec)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                Element viewer = FindViewer(doc, sec);
                sb.Append("NEW mark: ").Append(viewer == null ? "viewer element not found" : "[" + viewer.Id + "] " + WsInfo(doc, view, viewer));
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Viewers))
                {
                    // At most four existing marks are listed next to the new one.
                    if (n++ >= 4) break;
                    sb.Append("\n      existing [").Append(e.Id).Append(" \"").Append(e.Name).Append("\"] ").Append(WsInfo(doc, view, e));
                }
            }
            catch (Exception ex) { sb.Append("(failed: " + ex.Message + ")"); }
            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        //  Source-view control checks + comparison dump.
        // ---------------------------------------------------------------------
        internal static string SecBrief(Document doc, ViewSection vs)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                var fam = doc.GetElement(vs.GetTypeId()) as ViewFamilyType;
                sb.Append("[")        .Append(vs.Id)
                  .Append(" \"")      .Append(vs.Name)
                  .Append("\"] type=").Append(fam != null ? fam.Name : "?")
                  .Append(" | scale=1:").Append(vs.Scale)
                  .Append(" | viewDir=").Append(vs.ViewDirection)
                  .Append(" | CropBoxActive=").Append(vs.CropBoxActive)
                  .Append(" CropBoxVisible=").Append(vs.CropBoxVisible);
                var cb = vs.CropBox;
                if (cb != null && cb.Transform != null)
                    sb.Append("\n      crop: origin=").Append(cb.Transform.Origin)
                      .Append(" basisX=").Append(cb.Transform.BasisX)
                      .Append(" basisY=").Append(cb.Transform.BasisY)
                      .Append(" basisZ=").Append(cb.Transform.BasisZ)
                      .Append(" min=")  .Append(cb.Min)
                      .Append(" max=")  .Append(cb.Max);
                var far = vs.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
                var fOff = vs.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                sb.Append("\n      farClip=").Append(far != null ? far.AsInteger().ToString() : "n/a")
                  .Append(" farOffset=").Append(fOff != null ? fOff.AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "n/a");
                sb.Append("\n      params: ").Append(DumpParams(vs));
            }
            catch (Exception ex) { sb.Append("(failed: " + ex.Message + ")"); }
            return sb.ToString();
        }

        // Compares the newest regular section (preferably one whose mark is in
        // the plan) with the newly created section.
        internal static string CompareDump(Document doc, View plan, ElementId newSecId)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                var secs = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
                    .Where(v => !v.IsTemplate && v.ViewType == ViewType.Section &&
                                v.Id != newSecId &&
                                !v.Name.StartsWith("Aligned Section") &&
                                !v.Name.StartsWith("Section 0"))
                    .ToList();
                var inPlan = new HashSet<string>();
                foreach (Element e in new FilteredElementCollector(doc, plan.Id).OfCategory(BuiltInCategory.OST_Viewers))
                    inPlan.Add(e.Name);
                // Ids are ordered by string length and then by string, which for non-negative ids
                // equals numeric order. The newest id therefore comes first.
                ViewSection regular = secs.Where(v => inPlan.Contains(v.Name))
                    .OrderByDescending(v => v.Id.ToString().Length)
                    .ThenByDescending(v => v.Id.ToString())
                    .FirstOrDefault();
                // When no such section has a mark in the plan, the newest one anywhere is used.
                if (regular == null)
                    regular = secs.OrderByDescending(v => v.Id.ToString().Length)
                        .ThenByDescending(v => v.Id.ToString())
                        .FirstOrDefault();
                sb.Append("REGULAR: ").Append(regular != null ? SecBrief(doc, regular) : "(none found - draw a regular section in this plan, then run again)");
                ViewSection newSec = doc.GetElement(newSecId) as ViewSection;
                sb.Append("\nNEW: ").Append(newSec != null ? SecBrief(doc, newSec) : "(not found)");
                if (regular != null)
                {
                    Element rm = FindViewer(doc, regular);
                    sb.Append("\nREGULAR mark: ").Append(rm != null ? "[" + rm.Id + "] " + WsInfo(doc, plan, rm) : "viewer not found");
                }
            }
            catch (Exception ex) { sb.Append("(failed: " + ex.Message + ")"); }
            return sb.ToString();
        }

        // Template name and the Sections/Views category hiding in template and
        // view, plus temporary hide/isolate and crop state.
        internal static string TemplateInfo(Document doc, View view)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                ElementId tid = view.ViewTemplateId;
                View tmpl = (tid != null && tid != ElementId.InvalidElementId) ? doc.GetElement(tid) as View : null;
                sb.Append("template=").Append(tmpl != null ? "\"" + tmpl.Name + "\"" : "none");
                if (tmpl != null)
                {
                    try
                    {
                        // Only the count of non-controlled template parameters is logged.
                        var nonc = new HashSet<ElementId>(tmpl.GetNonControlledTemplateParameterIds());
                        sb.Append(" | template parameters NOT controlled (count)=").Append(nonc.Count);
                    }
                    catch { }
                    foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_Sections, BuiltInCategory.OST_Viewers })
                    {
                        var cid = new ElementId(bic);
                        string t = "?", v = "?";
                        try { t = tmpl.GetCategoryHidden(cid).ToString(); } catch { }
                        try { v = view.GetCategoryHidden(cid).ToString(); } catch { }
                        sb.Append(" | ").Append(bic).Append(": template hidden=").Append(t).Append(", view hidden=").Append(v);
                    }
                }
                try { sb.Append(" | temp hide/isolate=").Append(view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)); } catch { }
                try { sb.Append(" | CropBoxActive=").Append(view.CropBoxActive).Append(" CropBoxVisible=").Append(view.CropBoxVisible); } catch { }
            }
            catch (Exception ex) { sb.Append("(failed: " + ex.Message + ")"); }
            return sb.ToString();
        }

        // Fixes what it can and returns one line per remaining blocker.
        internal static List<string> FixMarkVisibility(Document doc, View view, ViewSection sec, ViewFamilyType vft)
        {
            var fixes = new List<string>();
            try
            {
                // Workset of the new section hidden in the view: make it visible there.
                if (doc.IsWorkshared)
                {
                    WorksetId wid = sec.WorksetId;
                    // Only user worksets are looked up for their name and default. For other kinds
                    // ws stays null and only the view's explicit setting counts.
                    Workset ws = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).FirstOrDefault(w => w.Id.Equals(wid));
                    WorksetVisibility wv = view.GetWorksetVisibility(wid);
                    if (wv == WorksetVisibility.Hidden ||
                        (wv == WorksetVisibility.UseGlobalSetting && ws != null && !ws.IsVisibleByDefault))
                    {
                        // The workset is made visible in this view only. If a template controls
                        // it, the call throws and the case is reported instead.
                        try { view.SetWorksetVisibility(wid, WorksetVisibility.Visible); }
                        catch { fixes.Add("- The section is in workset \"" + (ws != null ? ws.Name : "?") + "\" which is hidden in \"" + view.Name + "\" (and the view template locks it)."); }
                    }
                }
            }
            catch { }
            // The mark (viewer) can sit in a workset of its own that the view hides:
            // move it to the workset most of the view's other marks use, else to
            // the section's own workset when that one is visible.
            try
            {
                if (doc.IsWorkshared)
                {
                    Element viewer = FindViewer(doc, sec);
                    if (viewer != null && WorksetHiddenInView(doc, view, viewer.WorksetId))
                    {
                        WorksetId target = WorksetId.InvalidWorksetId;
                        // Most-used visible workset among the view's OTHER section marks.
                        var wsCount = new Dictionary<WorksetId, int>();
                        foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Viewers))
                        {
                            // The new viewer is excluded so that its own hidden workset never
                            // becomes the target.
                            if (e.Id == viewer.Id) continue;
                            WorksetId w = e.WorksetId;
                            if (WorksetHiddenInView(doc, view, w)) continue;
                            int cc; wsCount.TryGetValue(w, out cc); wsCount[w] = cc + 1;
                        }
                        if (wsCount.Count > 0)
                            target = wsCount.OrderByDescending(k => k.Value).First().Key;
                        else if (!WorksetHiddenInView(doc, view, sec.WorksetId))
                            target = sec.WorksetId;        // new element itself is workset-visible
                        Parameter pwid = viewer.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                        if (target != WorksetId.InvalidWorksetId && pwid != null && !pwid.IsReadOnly)
                        {
                            // ELEM_PARTITION_PARAM holds the element's workset id, so setting it
                            // moves the mark. This needs an open transaction.
                            pwid.Set(target.IntegerValue);
                            LastFixNote = "The section mark was in workset \"" + doc.GetWorksetTable().GetWorkset(viewer.WorksetId).Name +
                                          "\" - moved to a workset this plan shows.";
                        }
                        else
                        {
                            fixes.Add("- The section mark is in a workset that is hidden in \"" + view.Name +
                                      "\" and could not be moved. Show that workset in the view / template, or move the mark (Views) to a visible workset.");
                        }
                    }
                }
            }
            catch { }
            // "Hide at scales coarser than" of the section type or its tag.
            try
            {
                int hideRule = EffHide(doc, vft);
                // A coarser plan means a larger denominator than the rule, as in 1:200 against a
                // rule of 100.
                if (hideRule > 0 && view.Scale > hideRule)
                    fixes.Add("- Section type \"" + vft.Name + "\" hides its mark at scales coarser than 1:" + hideRule + " and \"" + view.Name + "\" is 1:" + view.Scale + " (section head/tail tag family type or section type > Hide at scales coarser than).");
            }
            catch { }
            // View filters that are switched off and cover Sections/Views.
            try
            {
                var secIds = new HashSet<ElementId> { new ElementId(BuiltInCategory.OST_Viewers), new ElementId(BuiltInCategory.OST_Sections) };
                foreach (ElementId fid in view.GetFilters())
                {
                    // Only filters switched off in this view can hide elements here.
                    if (!view.GetFilterVisibility(fid))
                    {
                        // A filter counts only when its categories include Views or Sections. Its
                        // rules are not evaluated.
                        if (doc.GetElement(fid) is ParameterFilterElement pf)
                            if (pf.GetCategories().Any(c => secIds.Contains(c)))
                                fixes.Add("- The view filter \"" + pf.Name + "\" is switched off in \"" + view.Name + "\" and it includes the Sections category.");
                    }
                }
            }
            catch { }
            // Categories the view template hides, and temporary hide/isolate.
            try
            {
                ElementId tid = view.ViewTemplateId;
                View tmpl = (tid != null && tid != ElementId.InvalidElementId) ? doc.GetElement(tid) as View : null;
                if (tmpl != null)
                {
                    foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_Sections, BuiltInCategory.OST_Viewers })
                    {
                        bool tplHidden = false;
                        try { tplHidden = tmpl.GetCategoryHidden(new ElementId(bic)); } catch { }
                        // A category the template hides cannot be unhidden on the view, so it is
                        // only reported.
                        if (tplHidden)
                            fixes.Add("- The view template \"" + tmpl.Name + "\" hides the category " + (bic == BuiltInCategory.OST_Sections ? "Sections" : "Views") + " (V/G > Annotation Categories). Tick it in the template, or on a copy of the plan without the template.");
                    }
                }
                if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    fixes.Add("- Temporary Hide/Isolate is on in \"" + view.Name + "\" - reset it.");
            }
            catch { }
            return fixes;
        }

        // ---------------------------------------------------------------------
        //  Model-extents box collector: the bbox of every model element visible
        //  in the view (not links or imports).
        internal static List<XYZ[]> CollectModelBoxes(Document doc, View view)
        {
            var list = new List<XYZ[]>();
            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                try
                {
                    // Only model-category elements give extents. Annotation and element types
                    // would distort the box.
                    if (e == null || e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                    // Links and imports are skipped, and their extents never count.
                    if (e is RevitLinkInstance || e is ImportInstance) continue;
                    // A null view argument returns the model-space box, which the crop math
                    // expects and not the view's own extents.
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);     // model coords, no view offset
                    if (bb == null) continue;
                    list.Add(new[] { bb.Min, bb.Max });
                }
                catch { }
            }
            return list;
        }

        // Z range of the SOURCE view in MODEL coords: view range for plans,
        // crop box for sections, model boxes as fallback.
        internal static bool GetSourceZRange(Document doc, View view, List<XYZ[]> bbs,
                                             out double zBot, out double zTop)
        {
            zBot = 0; zTop = 0;
            double? topZ = null, botZ = null;
            if (view is ViewPlan pv)
            {
                try
                {
                    PlanViewRange pvr = pv.GetViewRange();
                    // Top = cut plane; Bottom = bottom clip or view depth (deeper wins).
                    topZ = ClipElevation(doc, pv, pvr, PlanViewPlane.CutPlane, isTop: true);
                    botZ = ClipElevation(doc, pv, pvr, PlanViewPlane.BottomClipPlane, isTop: false);
                    double? depth = ClipElevation(doc, pv, pvr, PlanViewPlane.ViewDepthPlane, isTop: false);
                    // View depth can lie below the bottom clip. The lower elevation is kept so the
                    // section reaches everything the plan range covers.
                    if (depth.HasValue && (!botZ.HasValue || depth.Value < botZ.Value)) botZ = depth;
                }
                catch { }
            }
            else if (view is ViewSection)
            {
                BoundingBoxXYZ crp = view.CropBox;
                if (crp != null && crp.Transform != null)
                {
                    double zMin = double.MaxValue, zMax = double.MinValue;
                    for (int i = 0; i < 8; i++)
                    {
                        XYZ c = new XYZ((i & 1) == 0 ? crp.Min.X : crp.Max.X,
                                        (i & 2) == 0 ? crp.Min.Y : crp.Max.Y,
                                        (i & 4) == 0 ? crp.Min.Z : crp.Max.Z);
                        // The crop box is in the view's own frame. Each corner is transformed to
                        // model space before its Z is read.
                        double hz = crp.Transform.OfPoint(c).Z;
                        if (hz < zMin) zMin = hz;
                        if (hz > zMax) zMax = hz;
                    }
                    topZ = zMax; botZ = zMin;
                }
            }

            if (!topZ.HasValue || !botZ.HasValue)
            {
                if (bbs.Count > 0)
                {
                    // Any missing end of the range falls back to the overall model boxes.
                    if (!topZ.HasValue) topZ = bbs.Max(b => b[1].Z);
                    if (!botZ.HasValue) botZ = bbs.Min(b => b[0].Z);
                }
            }
            // No view range, no crop box and no model means no usable height, so the caller stops.
            if (!topZ.HasValue || !botZ.HasValue) return false;

            zBot = botZ.Value;
            zTop = topZ.Value;

            // PLAN ONLY: extend the range to the top clip plane; when that is
            // unlimited, to 4 ft above the plan's level.
            if (view is ViewPlan)
            {
                try
                {
                    ViewPlan plan = (ViewPlan)view;
                    double? levTop = ClipElevation(doc, plan, plan.GetViewRange(), PlanViewPlane.TopClipPlane, isTop: true);
                    if (!levTop.HasValue && plan.GenLevel != null)
                        levTop = plan.GenLevel.ProjectElevation + 4.0;
                    if (levTop.HasValue)
                    {
                        // The range only ever grows to include levTop and never shrinks.
                        if (levTop.Value < zBot) zBot = levTop.Value;
                        if (levTop.Value > zTop) zTop = levTop.Value;
                    }
                }
                catch { }
            }

            return true;
        }

        // One boundary of the plan's view range: the plane's level elevation +
        // the plane's offset. null = unlimited or unresolvable. "Level above" /
        // "level below" resolve to the next level above/below the plan's level;
        // any other unresolved id is taken relative to the plan's own level.
        internal static double? ClipElevation(Document doc, ViewPlan pv, PlanViewRange pvr,
                                              PlanViewPlane plane, bool isTop)
        {
            ElementId lid = pvr.GetLevelId(plane);
            double off = pvr.GetOffset(plane);
            // Unlimited has no elevation, so callers treat null as "use something else".
            if (lid != null && lid.Equals(PlanViewRange.Unlimited)) return null;   // extends "forever" up/down
            Level lv = lid != null ? doc.GetElement(lid) as Level : null;
            if (lv != null) return lv.ProjectElevation + off;
            Level gen = pv.GenLevel;
            if (gen == null) return null;
            bool lvlAbove = (lid != null && lid.Equals(PlanViewRange.LevelAbove));
            bool lvlBelow = (lid != null && lid.Equals(PlanViewRange.LevelBelow));
            // Any unresolved id other than level above or below is taken as an offset from the
            // plan's own level.
            if (!lvlAbove && !lvlBelow)
                return gen.ProjectElevation + off;
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).ToList();
            // Levels are sorted by elevation. The top plane takes the first level strictly above
            // the plan's level, and the bottom plane the last one strictly below, with a 1e-6
            // tolerance. When there is no such level the result is null.
            Level nb = isTop
                ? levels.FirstOrDefault(l => l.ProjectElevation > gen.ProjectElevation + 1e-6)
                : levels.LastOrDefault(l => l.ProjectElevation < gen.ProjectElevation - 1e-6);
            if (nb == null) return null;
            return nb.ProjectElevation + off;
        }
    }

}
