/*
 * Creates a Revit section view from a plan view. The user picks a start point, an end point and a
 * depth point, then confirms the name, offset, range and flip in a settings dialog. ExecuteCore
 * flattens the picks into a plan line and uses the depth point's side of that line to choose the
 * looking direction. The section height comes from the plan's view range through
 * AlignedSectionCommand helpers, and the section box is built in one transaction, retried with
 * mirrored axes if Revit orients it the other way. After commit it checks whether the plan reports
 * the new mark and, if not, runs a second transaction of visibility fixes; it then selects the
 * mark, opens the section and schedules a delayed idle-time re-check. Every step appends
 * diagnostics through Log, which all paths share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    // Plan flow: a section cut through a picked 2-point line, with its vertical
    // extent taken from the active plan's view range.
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MagicSectionCommand : IExternalCommand
    {
        /// <summary>
        /// Caption for every DrabebexMsg.Task dialog the command shows.
        /// </summary>
        private const string TITLE = "DRABEBEX - Section";
        private const string LOG_DIR = "C:\\ProgramData\\DRABEBEX";
        /// <summary>
        /// Single append-only diagnostic file, written to by both the command body and the deferred
        /// Idling handler.
        /// </summary>
        private const string LOG_FILE = "C:\\ProgramData\\DRABEBEX\\aligned_section_debug.log";

        /// <summary>
        /// Converts Revit internal feet to millimetres, used only for the log text produced by F.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Thresholds in internal feet: OneMillimetre rejects a zero-length section line, and
        /// TenMillimetres rejects a depth point lying on the line.
        /// </summary>
        private const double OneMillimetre = 0.0032808398950131233;
        private const double TenMillimetres = 0.03280839895013123;

        /// <summary>
        /// Shared by all three PickPoint calls, so the start, end and depth picks snap the same
        /// way.
        /// </summary>
        private const ObjectSnapTypes PickSnaps =
            ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Nearest |
            ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers | ObjectSnapTypes.Perpendicular |
            ObjectSnapTypes.Tangents | ObjectSnapTypes.Quadrants | ObjectSnapTypes.Points;

        /// <summary>
        /// Static, so every Log call in the process, including those from the Idling handler,
        /// serialises its append on the same lock.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Creates the folder on every call, then appends one line stamped with the time of day.
        /// Any exception is swallowed, so a failed write never aborts the command.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(LOG_DIR);
                    File.AppendAllText(LOG_FILE, "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + msg + "\r\n");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats a length in feet with up to four decimals and the rounded millimetre value,
        /// using invariant culture. For example, 1.5 gives "1.5 ft (457 mm)" because 1.5 × 304.8 =
        /// 457.2 rounds to 457.
        /// </summary>
        private static string F(double ft)
        {
            return ft.ToString("0.####", CultureInfo.InvariantCulture) + " ft (" + (ft * FeetToMm).ToString("0", CultureInfo.InvariantCulture) + " mm)";
        }

        /// <summary>
        /// Formats a point to three decimals per axis, or "null" so log lines can be built without
        /// null checks.
        /// </summary>
        private static string P(XYZ p)
        {
            if (p != null)
            {
                return "(" + p.X.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                    + p.Y.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                    + p.Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
            }
            return "null";
        }

        /// <summary>
        /// Pressing Esc during any PickPoint raises OperationCanceledException, which becomes
        /// Result.Cancelled. Any other exception is logged and handed to DrabebexSafe.Fail together
        /// with the message reference.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Log("==================== Section (plan flow) ====================");
            try
            {
                return ExecuteCore(commandData, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Log("cancelled by the user (Esc)");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log("EXCEPTION: " + ex);
                return DrabebexSafe.Fail(GetType().Name, ex, ref message);
            }
        }

        /// <summary>
        /// Runs the whole flow in this order: diagnostics, picks, dialog, extents, creation
        /// transaction, visibility check and optional fix transaction, then selection, opening the
        /// view and the idle re-check.
        /// </summary>
        private Result ExecuteCore(ExternalCommandData commandData, ref string message)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View srcView = uiDoc.ActiveView;

            // Diagnostics only; any failure in this block is logged and the command continues.
            try
            {
                Log("Revit " + uiApp.Application.VersionNumber + " | doc: " + doc.Title + " | workshared: " + doc.IsWorkshared);
                Log("source view: \"" + srcView.Name + "\" id=" + srcView.Id + " type=" + srcView.ViewType
                    + " scale=1:" + srcView.Scale
                    + " template=" + (srcView.ViewTemplateId != ElementId.InvalidElementId ? doc.GetElement(srcView.ViewTemplateId)?.Name : "none"));

                if (srcView is ViewPlan plan)
                {
                    PlanViewRange viewRange = plan.GetViewRange();
                    foreach (PlanViewPlane plane in new[] { PlanViewPlane.CutPlane, PlanViewPlane.TopClipPlane, PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                    {
                        // The final flag is true for the cut and top planes and false for the
                        // bottom and view-depth planes. ClipElevation may return null, which is
                        // logged as "n/a".
                        double? elevation = AlignedSectionCommand.ClipElevation(doc, plan, viewRange, plane,
                            plane == PlanViewPlane.CutPlane || plane == PlanViewPlane.TopClipPlane);
                        Log("  view range " + plane + ": levelId=" + viewRange.GetLevelId(plane)
                            + " offset=" + F(viewRange.GetOffset(plane))
                            + " -> elevation " + (elevation.HasValue ? F(elevation.Value) : "n/a"));
                    }
                    Log("  gen level: " + (plan.GenLevel != null ? plan.GenLevel.Name + " @ " + F(plan.GenLevel.Elevation) : "none"));
                }

                // Logs whether section and viewer categories can be hidden or are hidden in the
                // plan, which matters later when the new mark is not reported.
                foreach (BuiltInCategory category in new[] { BuiltInCategory.OST_Sections, BuiltInCategory.OST_Viewers })
                {
                    ElementId categoryId = new ElementId(category);
                    Log("  category " + category + ": canBeHidden=" + srcView.CanCategoryBeHidden(categoryId)
                        + " hidden=" + srcView.GetCategoryHidden(categoryId));
                }
                Log("  view template state: " + AlignedSectionCommand.TemplateInfo(doc, srcView));
            }
            catch (Exception ex)
            {
                Log("  (view info failed: " + ex.Message + ")");
            }

            // Checked after the diagnostics, so a wrong view is still logged before the command
            // cancels. View templates are rejected even though they are ViewPlan instances.
            if (!(srcView is ViewPlan) || srcView.IsTemplate)
            {
                DrabebexMsg.Task(TITLE, "Start from a plan view (floor, ceiling or structural plan).");
                return Result.Cancelled;
            }

            // Pick start, end and depth point on the plan.
            SectionPickPreview preview = null;
            // The preview is optional. If the plan has no open UIView, or construction throws,
            // picking continues without it.
            try
            {
                UIView uiView = uiDoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == srcView.Id);
                if (uiView != null)
                {
                    preview = new SectionPickPreview(uiView, uiApp.MainWindowHandle);
                }
            }
            catch (Exception ex)
            {
                Log("  preview not available: " + ex.Message);
                preview = null;
            }

            XYZ startPick, endPick, depthPick;
            try
            {
                // P1 is set only after the start pick, so the preview has a point to draw from
                // while the end is being picked.
                startPick = uiDoc.Selection.PickPoint(PickSnaps, "Section: pick the START point of the section line");
                if (preview != null)
                {
                    preview.P1 = startPick;
                }

                endPick = uiDoc.Selection.PickPoint(PickSnaps, "Section: pick the END point of the section line  (exact snap point - hold Shift to lock to 0 / 45 / 90 / 135 ... degrees)");
                double snapAngle;
                bool locked;
                // Snap can replace the picked end with a point locked to a known angle. snapAngle
                // and locked are used only for the log line.
                endPick = SectionAngleSnap.Snap(startPick, endPick, out snapAngle, out locked);
                Log("end point: angle=" + SectionAngleSnap.Fmt(snapAngle)
                    + (locked ? " (locked to the known angle)" : SectionAngleSnap.LockHeld ? " (Shift held, not near a known angle)" : " (exact picked point)"));
                if (preview != null)
                {
                    preview.P2 = endPick;
                }

                depthPick = uiDoc.Selection.PickPoint(PickSnaps, "Section: pick the DEPTH (click on the side to look at, distance = far clip offset)");
            }
            finally
            {
                // The finally block disposes the preview even when Esc throws out of a PickPoint,
                // before the exception reaches Execute.
                if (preview != null)
                {
                    preview.Dispose();
                }
            }
            Log("picks: start=" + P(startPick) + " end=" + P(endPick) + " depthPoint=" + P(depthPick));

            // Flatten the picks and derive the line, its side and depth.
            XYZ start = new XYZ(startPick.X, startPick.Y, 0d);
            // Z is dropped so the width, normal and depth are all measured in plan. The height is
            // derived later from the view range, not from the picks.
            XYZ end = new XYZ(endPick.X, endPick.Y, 0d);
            XYZ depthPoint = new XYZ(depthPick.X, depthPick.Y, 0d);

            double width = start.DistanceTo(end);
            // The width is the section's horizontal extent in feet and becomes the box's ±width/2
            // along its X axis.
            if (width < OneMillimetre)
            {
                DrabebexMsg.Task(TITLE, "The start and end points are the same. Pick two different points.");
                return Result.Cancelled;
            }

            double angle = SectionAngleSnap.AngleDeg(start, end);
            Log("section line angle=" + SectionAngleSnap.Fmt(angle) + (SectionAngleSnap.IsKnown(angle) ? " (known angle)" : ""));

            // The normal is the line direction turned 90° counter-clockwise, and side is the depth
            // point's signed distance from the line. With start (0,0) and end (10,0), lineDir is
            // (1,0,0) and the normal is (0,1,0). A depth point at (3,−4) then gives side −4, depth
            // 4 and lookDir (0,−1,0).
            XYZ lineDir = (end - start).Normalize();
            XYZ normal = XYZ.BasisZ.CrossProduct(lineDir);
            double side = (depthPoint - start).DotProduct(normal);
            double depth = Math.Abs(side);
            if (depth < TenMillimetres)
            {
                DrabebexMsg.Task(TITLE, "The depth point is on (or almost on) the section line. Pick it further away, on the side you want to look at.");
                return Result.Cancelled;
            }

            // A side of exactly zero cannot reach this line, because depths under TenMillimetres
            // have already returned.
            XYZ lookDir = side >= 0d ? normal : normal.Negate();
            Log("line width=" + F(width) + " picked depth=" + F(depth)
                + " side=" + side.ToString("0.###", CultureInfo.InvariantCulture) + " looking dir=" + P(lookDir));

            // Settings window.
            double unitFactor;
            string unitLabel;
            // Supplies the factor and label so the dialog can show and parse lengths in the
            // project's units.
            AlignedSectionCommand.ProjectLengthUnit(doc, out unitFactor, out unitLabel);

            // A case-insensitive set of every view name, used both for the default name below and
            // by the dialog.
            HashSet<string> existingNames = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            string defaultName = "Section 01";
            // Takes the first free name from "Section 01" to "Section 999". "00" pads to two
            // digits, so 7 gives "Section 07" and 123 gives "Section 123". If every name is taken,
            // the default stays "Section 01".
            for (int n = 1; n < 1000; n++)
            {
                string candidateName = "Section " + n.ToString("00");
                if (!existingNames.Contains(candidateName))
                {
                    defaultName = candidateName;
                    break;
                }
            }

            // The picked depth and angle are passed in as the dialog's starting values.
            AlignedSectionSettingsWindow window = new AlignedSectionSettingsWindow(srcView.Name, unitLabel, unitFactor, defaultName, existingNames, depth, angle);
            if (uiApp.MainWindowHandle != IntPtr.Zero)
            {
                // Makes Revit's main window the owner of the WPF dialog, so it stays in front of
                // Revit while modal.
                new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            }
            if (!window.ShowDialog().GetValueOrDefault())
            {
                return Result.Cancelled;
            }

            string sectionName = window.SectionName;
            double offset = window.OffsetInternal;
            // A range of zero or near zero falls back to the picked depth.
            double range = window.RangeInternal > 1e-06 ? window.RangeInternal : depth;
            if (window.Flip)
            {
                lookDir = lookDir.Negate();
            }

            // The offset moves the cut plane toward lookDir, so the far clip measured from the cut
            // plane is the range minus the offset. For example, a range of 20 ft with an offset of
            // 5 ft gives 15 ft. Anything under 0.01 ft is rejected below.
            double farClip = range - offset;
            Log("window: name=\"" + sectionName + "\" offset=" + F(offset) + " range=" + F(range)
                + " flip=" + window.Flip
                + " -> far clip offset (range - offset)=" + F(farClip)
                + " looking dir=" + P(lookDir));
            if (farClip < 0.01)
            {
                DrabebexMsg.Task(TITLE, "The Range must be larger than the Section Offset.");
                return Result.Cancelled;
            }

            // Section frame: view direction points back at the viewer.
            XYZ viewDir = lookDir.Negate();
            XYZ up = XYZ.BasisZ;
            XYZ right = up.CrossProduct(viewDir).Normalize();

            double zBottom, zTop;
            // First tries the view range alone by passing an empty box list. Only if that fails
            // are model bounding boxes collected from the plan and the call retried.
            if (!AlignedSectionCommand.GetSourceZRange(doc, srcView, new List<XYZ[]>(), out zBottom, out zTop))
            {
                List<XYZ[]> modelBoxes = AlignedSectionCommand.CollectModelBoxes(doc, srcView);
                if (!AlignedSectionCommand.GetSourceZRange(doc, srcView, modelBoxes, out zBottom, out zTop))
                {
                    DrabebexMsg.Task(TITLE, "Could not read valid vertical extents from the plan's view range.");
                    return Result.Cancelled;
                }
            }
            // Extents under 1 ft are widened to exactly 1 ft around their middle. For example,
            // 10.2..10.6 has a middle of 10.4 and becomes 9.9..10.9.
            if (zTop - zBottom < 1d)
            {
                double mid = (zTop + zBottom) * 0.5;
                zBottom = mid - 0.5;
                zTop = mid + 0.5;
            }
            double height = zTop - zBottom;
            Log("section vertical extent: zBot=" + F(zBottom) + " zTop=" + F(zTop) + " height=" + F(height));

            // The origin is the line's midpoint at mid-height, pushed offset along lookDir, and is
            // the centre of the cut plane. The box then spans X ±width/2, Y ±height/2, and Z from
            // −farClip to 0 behind the cut plane.
            XYZ origin = new XYZ((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5, (zTop + zBottom) * 0.5) + lookDir.Multiply(offset);
            Log("section origin (cut plane centre)=" + P(origin) + " | box X +-" + F(width / 2d)
                + " Y +-" + F(height / 2d) + " Z -" + F(farClip) + ".. 0");

            string typeNote;
            // The section type is chosen to suit the plan scale. A non-null typeNote is shown to
            // the user at the end.
            ViewFamilyType sectionType = AlignedSectionCommand.PickSectionTypeForScale(doc, srcView.Scale, out typeNote);
            if (typeNote != null)
            {
                Log("section type choice: " + typeNote);
            }
            if (sectionType == null)
            {
                Log("no Section view type in the project");
                DrabebexMsg.Task(TITLE, "No Section view type exists in this project.");
                return Result.Cancelled;
            }

            // Logs every section type with its hide-scale parameter and marks the one in use;
            // failures are logged only.
            try
            {
                IEnumerable<ViewFamilyType> sectionTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .Where(t => t.ViewFamily == ViewFamily.Section);
                foreach (ViewFamilyType type in sectionTypes)
                {
                    Parameter hideParam = AlignedSectionCommand.FindHideScaleParam(type);
                    string hideText = hideParam == null
                        ? "NOT FOUND"
                        : "\"" + hideParam.Definition.Name + "\" = " + (hideParam.AsValueString() ?? "?")
                          + " (internal " + AlignedSectionCommand.HideScale(type) + ")";
                    Log("section type \"" + type.Name + "\" id=" + type.Id
                        + (type.Id == sectionType.Id ? "  [USED]" : "")
                        + " | hide-scale param: " + hideText
                        + AlignedSectionCommand.TagLogText(doc, type)
                        + " | plan scale=1:" + srcView.Scale);
                }
                Log("all parameters of the USED type: " + AlignedSectionCommand.DumpParams(sectionType));
            }
            catch (Exception ex)
            {
                Log("  (type info failed: " + ex.Message + ")");
            }

            ViewSection section = null;
            string note = null;
            bool markShown = true;
            List<string> problems = null;
            // This count is the baseline that IsMarkShown compares against after commit.
            int marksBefore = AlignedSectionCommand.CountMarksInView(doc, srcView);
            Log("marks in source view BEFORE: " + AlignedSectionCommand.DescribeMarks(doc, srcView));

            using (Transaction tx = new Transaction(doc, "DRABEBEX Section"))
            {
                tx.Start();
                try
                {
                    // Attempt 0 uses (right, up, viewDir) with Z from −farClip to 0. Attempt 1
                    // negates X and Z, which keeps the frame right-handed, and mirrors the box to
                    // 0..farClip, so the same physical region is covered.
                    for (int attempt = 0; attempt < 2 && section == null; attempt++)
                    {
                        Transform transform = Transform.Identity;
                        transform.Origin = origin;
                        transform.BasisX = attempt == 0 ? right : right.Negate();
                        transform.BasisY = up;
                        transform.BasisZ = attempt == 0 ? viewDir : viewDir.Negate();

                        BoundingBoxXYZ box = new BoundingBoxXYZ { Transform = transform };
                        box.Min = new XYZ(-width / 2d, -height / 2d, attempt == 0 ? -farClip : 0d);
                        box.Max = new XYZ(width / 2d, height / 2d, attempt == 0 ? 0d : farClip);

                        ViewSection candidate = ViewSection.CreateSection(doc, sectionType.Id, box);
                        // Regenerates before ViewDirection is read. The candidate is kept only if
                        // its direction is within about 8° of viewDir (a dot product above 0.99);
                        // otherwise it is deleted so no stray view remains.
                        doc.Regenerate();
                        if (candidate.ViewDirection.DotProduct(viewDir) > 0.99)
                        {
                            section = candidate;
                        }
                        else
                        {
                            doc.Delete(candidate.Id);
                        }
                    }

                    if (section == null)
                    {
                        // Both orientations were rejected, so the whole transaction is rolled back
                        // and nothing is left in the model.
                        tx.RollBack();
                        DrabebexMsg.Task(TITLE, "Revit created the section with an unexpected orientation. Nothing was added.");
                        return Result.Failed;
                    }

                    // Far clipping on, far clip offset = range - offset.
                    try
                    {
                        // Far clipping is switched on only when it is currently 0. The value 2 is
                        // "with line" in the legend logged below. The offset is written only if it
                        // differs from farClip by more than 1e-6.
                        Parameter farClipping = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
                        if (farClipping != null && !farClipping.IsReadOnly && farClipping.AsInteger() == 0)
                        {
                            farClipping.Set(2);
                        }
                        Parameter farOffset = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                        if (farOffset != null && !farOffset.IsReadOnly && Math.Abs(farOffset.AsDouble() - farClip) > 1e-06)
                        {
                            farOffset.Set(farClip);
                        }
                    }
                    catch
                    {
                    }

                    bool named = false;
                    try
                    {
                        // The requested name may be rejected, for example if it is already in use.
                        // In that case the first "Section NN" Revit accepts is used. If all 999
                        // fail, the section keeps the name it was created with.
                        section.Name = sectionName;
                        named = true;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                    }
                    if (!named)
                    {
                        for (int n = 1; n < 1000; n++)
                        {
                            try
                            {
                                section.Name = "Section " + n.ToString("00");
                                break;
                            }
                            catch (Autodesk.Revit.Exceptions.ArgumentException)
                            {
                            }
                        }
                    }

                    try
                    {
                        // The section takes the plan's scale. A failure here is logged without
                        // skipping the hide-at-scale step.
                        int planScale = srcView.Scale;
                        try
                        {
                            if (section.Scale != planScale)
                            {
                                section.Scale = planScale;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("  set scale failed: " + ex.Message);
                        }

                        // Hide-at-scale is raised to at least the plan scale and never lowered.
                        // With a plan at 1:100, a value of 50 becomes 100 while 200 stays 200.
                        // Double storage is rounded to an integer before the comparison.
                        Parameter hideParam = AlignedSectionCommand.FindHideScaleParam(section);
                        if (hideParam != null && !hideParam.IsReadOnly)
                        {
                            if (hideParam.StorageType == StorageType.Integer)
                            {
                                hideParam.Set(Math.Max(planScale, hideParam.AsInteger()));
                            }
                            else if (hideParam.StorageType == StorageType.Double)
                            {
                                hideParam.Set((double)Math.Max(planScale, (int)Math.Round(hideParam.AsDouble())));
                            }
                        }
                        Log("  scale set to 1:" + section.Scale + " | "
                            + (hideParam != null
                                ? "\"" + hideParam.Definition.Name + "\" = " + (hideParam.AsValueString() ?? "?")
                                : "hide-at-scale param not found on the section"));
                    }
                    catch (Exception ex)
                    {
                        Log("  scale / hide-at-scale failed: " + ex.Message);
                    }

                    // Runs inside the same transaction, so its changes commit with the section.
                    // Its note is collected for the final message.
                    note = AlignedSectionCommand.EnsureVisibleInSourceView(doc, srcView);

                    try
                    {
                        Log("created: \"" + section.Name + "\" id=" + section.Id + " viewDirection=" + P(section.ViewDirection));
                        BoundingBoxXYZ crop = section.CropBox;
                        if (crop != null && crop.Transform != null)
                        {
                            Log("  crop box: origin=" + P(crop.Transform.Origin) + " min=" + P(crop.Min) + " max=" + P(crop.Max)
                                + " | basisX=" + P(crop.Transform.BasisX) + " basisZ=" + P(crop.Transform.BasisZ));
                        }
                        Parameter farClipping = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
                        Parameter farOffset = section.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                        Log("  far clipping=" + (farClipping == null ? "n/a" : farClipping.AsInteger().ToString())
                            + " (0 none, 1 without line, 2 with line) | far clip offset="
                            + (farOffset != null ? F(farOffset.AsDouble()) : "n/a"));
                        Log("  hidden in source view (IsHidden)=" + section.IsHidden(srcView)
                            + " | workset=" + (doc.IsWorkshared ? section.WorksetId.ToString() : "n/a"));
                        if (!string.IsNullOrEmpty(note))
                        {
                            Log("  visibility note: " + note.Replace("\n", " "));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("  (post-create info failed: " + ex.Message + ")");
                    }

                    tx.Commit();
                }
                catch
                {
                    // Rolls back only if the transaction is still open, then rethrows so Execute
                    // logs the error and returns a failure.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }
                    throw;
                }
            }

            try
            {
                // Refreshes the plan before the post-commit mark check; any failure is ignored.
                uiDoc.RefreshActiveView();
            }
            catch
            {
            }

            // Verify that the plan shows the new mark.
            Log("--- verification after commit ---");
            Log("marks in source view AFTER: " + AlignedSectionCommand.DescribeMarks(doc, srcView));
            // Compares the plan's current marks with marksBefore to decide whether the new mark is
            // reported.
            markShown = AlignedSectionCommand.IsMarkShown(doc, srcView, section, marksBefore);
            Log("  mark displayed in the plan: " + markShown + " (marks before=" + marksBefore
                + ", now=" + AlignedSectionCommand.CountMarksInView(doc, srcView) + ")");
            Log("  viewer diag: " + AlignedSectionCommand.ViewerDiag(doc, srcView, section));

            if (!markShown)
            {
                try
                {
                    // A second transaction is needed because the first one is already committed.
                    // FixMarkVisibility returns the list of causes it found.
                    using (Transaction fixTx = new Transaction(doc, "DRABEBEX Section visibility"))
                    {
                        fixTx.Start();
                        problems = AlignedSectionCommand.FixMarkVisibility(doc, srcView, section, sectionType);
                        fixTx.Commit();
                    }
                    foreach (string problem in problems)
                    {
                        Log("  problem: " + problem);
                    }
                    markShown = AlignedSectionCommand.IsMarkShown(doc, srcView, section, marksBefore);
                    Log("  after visibility fixes: displayed=" + markShown);
                    // LastFixNote is static shared state. It is read, merged into note, then
                    // cleared so a later run does not repeat it.
                    if (!string.IsNullOrEmpty(AlignedSectionCommand.LastFixNote))
                    {
                        Log("  fix: " + AlignedSectionCommand.LastFixNote);
                        note = string.IsNullOrEmpty(note) ? AlignedSectionCommand.LastFixNote : note + "\n\n" + AlignedSectionCommand.LastFixNote;
                        AlignedSectionCommand.LastFixNote = null;
                    }
                }
                catch (Exception ex)
                {
                    Log("  visibility fix failed: " + ex.Message);
                }
            }

            if (!markShown)
            {
                // When the probe fails but no concrete cause was found, the mark is treated as
                // shown.
                if (problems == null || problems.Count == 0)
                {
                    Log("  probe inconclusive and no hidden category / filter / workset / hide-scale found -> treating the mark as shown");
                    markShown = true;
                }
            }
            if (!markShown)
            {
                Log("  mark not reported - the section height is NOT changed (stays = view range of the plan)");
            }
            Log("result: " + (markShown ? "mark shown -> staying in the plan, mark selected" : "mark NOT shown -> staying in the plan"));

            // In the not-shown path, the mark (or, failing that, the view) is selected and a
            // message lists the found causes or points to the log. The command returns Succeeded
            // because the view exists, and the section is not opened.
            if (!markShown)
            {
                try
                {
                    uiDoc.RefreshActiveView();
                }
                catch
                {
                }
                try
                {
                    Element viewer = AlignedSectionCommand.FindViewer(doc, section);
                    uiDoc.Selection.SetElementIds(new List<ElementId> { viewer != null ? viewer.Id : section.Id });
                }
                catch
                {
                }

                string text = "The section \"" + section.Name + "\" was created, but Revit does not report its mark in \""
                    + srcView.Name + "\" (it is selected in the plan - if you can see its line there, this check was wrong; the view is in the Project Browser).";
                if (problems != null && problems.Count > 0)
                {
                    text += "\n\nFound:\n" + string.Join("\n", problems);
                }
                else
                {
                    text += "\n\nNo hidden category, filter, workset or scale was found and no section height made Revit report the mark. Details were written to " + LOG_FILE + ".";
                }
                if (!string.IsNullOrEmpty(note))
                {
                    text += "\n\n" + note;
                }
                if (!string.IsNullOrEmpty(typeNote))
                {
                    text += "\n\n" + typeNote;
                }
                DrabebexMsg.Task(TITLE, text);
                return Result.Succeeded;
            }

            // In the shown path, typeNote and the visibility notes are merged into one dialog,
            // shown only if there is text.
            if (!string.IsNullOrEmpty(typeNote))
            {
                note = string.IsNullOrEmpty(note) ? typeNote : note + "\n\n" + typeNote;
            }
            if (!string.IsNullOrEmpty(note))
            {
                DrabebexMsg.Task(TITLE, note);
            }

            try
            {
                try
                {
                    uiDoc.RefreshActiveView();
                }
                catch
                {
                }

                // Selects the viewer element when one is found, and otherwise the section view
                // itself.
                Element mark = AlignedSectionCommand.FindViewer(doc, section);
                uiDoc.Selection.SetElementIds(new List<ElementId> { mark != null ? mark.Id : section.Id });
                Log("  selected in the plan: " + (mark != null ? "mark " + mark.Id : "view " + section.Id));

                try
                {
                    // This only requests the switch to the section view; failures are logged and
                    // do not undo the selection.
                    uiDoc.RequestViewChange(section);
                    Log("  opening the section view");
                }
                catch (Exception ex)
                {
                    Log("  open section failed: " + ex.Message);
                }

                // Re-check the mark once Revit has been idle for two seconds.
                try
                {
                    UIApplication uiAppIdle = uiDoc.Application;
                    // Only ids are captured. The handler re-fetches the elements from whatever
                    // document is active when it finally runs.
                    ElementId idMark = mark != null ? mark.Id : ElementId.InvalidElementId;
                    ElementId idView = srcView.Id;
                    ElementId idSec = section.Id;
                    DateTime t0 = DateTime.Now;
                    // Declared as null first so the lambda can refer to itself and unsubscribe.
                    EventHandler<IdlingEventArgs> hIdle = null;
                    hIdle = (sender, args) =>
                    {
                        try
                        {
                            // Keeps Idling events arriving without waiting for user input, so the
                            // two-second threshold is reached promptly.
                            args.SetRaiseWithoutDelay();
                        }
                        catch
                        {
                        }
                        if ((DateTime.Now - t0).TotalSeconds < 2d)
                        {
                            return;
                        }
                        // Unsubscribes on the first call after two seconds, so the re-check runs
                        // once.
                        uiAppIdle.Idling -= hIdle;

                        try
                        {
                            Document idleDoc = uiAppIdle.ActiveUIDocument != null ? uiAppIdle.ActiveUIDocument.Document : null;
                            View plan = idleDoc != null ? idleDoc.GetElement(idView) as View : null;
                            Element idleMark = idleDoc != null && idMark != ElementId.InvalidElementId ? idleDoc.GetElement(idMark) : null;
                            // When no mark was found, idMark is invalid, so this path always logs
                            // "element not found" and skips the viewer count. The comparison dump
                            // below still runs.
                            if (plan == null || idleMark == null)
                            {
                                Log("  idle re-check: element not found");
                                return;
                            }
                            int viewers = new FilteredElementCollector(idleDoc, idView).OfCategory(BuiltInCategory.OST_Viewers).GetElementCount();
                            Log("  idle re-check (2 s later): mark " + idMark + " " + AlignedSectionCommand.WsInfo(idleDoc, plan, idleMark)
                                + " | viewers in plan now=" + viewers
                                + " | active view=\"" + uiAppIdle.ActiveUIDocument.ActiveView.Name + "\"");
                        }
                        catch (Exception ex)
                        {
                            Log("  idle re-check failed: " + ex.Message);
                        }

                        try
                        {
                            Document cmpDoc = uiAppIdle.ActiveUIDocument.Document;
                            // CompareDump returns multi-line text, which is split so each line
                            // gets its own log prefix.
                            foreach (string line in AlignedSectionCommand.CompareDump(cmpDoc, cmpDoc.GetElement(idView) as View, idSec).Split('\n', StringSplitOptions.None))
                            {
                                Log("  cmp: " + line);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("  cmp failed: " + ex.Message);
                        }
                    };
                    // Subscribed last, after every captured value is set. The handler fires only
                    // after this command has returned.
                    uiAppIdle.Idling += hIdle;
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                Log("  select failed: " + ex.Message);
            }

            // Succeeded is returned while the view change and the idle re-check are still pending.
            return Result.Succeeded;
        }
    }
}
