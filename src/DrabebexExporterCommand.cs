/*
 * Exports the active Revit document's sheets and views to one PDF and/or DWG file each, into a
 * folder chosen in a dialog. Execute wraps ExecuteCore. ExecuteCore collects the candidate sheets
 * and views, shows DrabebexExporterDialog and reads back a DrabebexExporterResult. It then creates
 * the output folders and calls a per-format worker for each selected sheet and then each selected
 * view. Each worker catches its own errors and records the outcome in a shared
 * DrabebexExporterLog, so one failed export does not stop the batch. Sheet files are named from
 * the dialog's naming tokens, view files from the sanitized view name, and ShowSummary reports the
 * counts kept in the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    // ──────────────────────────────────────────────────────────────────────────
    // IExternalCommand — entry point called by Revit
    // ──────────────────────────────────────────────────────────────────────────
    [Transaction(TransactionMode.Manual)]
    public class DrabebexExporterCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            try
            {
                // Cancellation from Revit is mapped to Cancelled below; every other exception goes
                // to DrabebexSafe.Fail so Revit never sees an unhandled error.
                return ExecuteCore(commandData, ref message, elements);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                return DrabebexSafe.Fail(GetType().Name, ex, ref message);
            }
        }

        /// <summary>
        /// Returns Cancelled when there is nothing to export, when the dialog is not accepted, or
        /// when a folder cannot be created. Otherwise it returns Succeeded, even if individual
        /// exports failed, because those failures appear only in the summary.
        /// </summary>
        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // ── Collect sheets ────────────────────────────────────────────────
            List<ViewSheet> sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsTemplate && !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // ── Collect Views ─────────────────────────────────────────────────
            // Includes drafting, 3D, plan, elevation, section and detail views.
            // Excludes: view templates, sheets, and schedules (not publishable).
            List<View> allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v =>
                {
                    // A view whose properties throw is dropped by this filter instead of aborting
                    // the whole collection.
                    try
                    {
                        // Exclude templates and sheets (already in sheets list)
                        if (v.IsTemplate) return false;
                        if (v is ViewSheet) return false;

                        // Exclude schedules — they have no PDF/DWG output
                        if (v is ViewSchedule) return false;

                        // Include: Drafting, 3D, Elevation, Section, Floor Plan, Ceiling,
                        // Detail, Area Plan, Engineering Plan
                        ViewType vt = v.ViewType;
                        // Any view type not listed here, such as legends, falls through to false
                        // and is never offered in the dialog.
                        return vt == ViewType.DraftingView
                            || vt == ViewType.ThreeD
                            || vt == ViewType.Detail
                            || vt == ViewType.Section
                            || vt == ViewType.Elevation
                            || vt == ViewType.AreaPlan
                            || vt == ViewType.CeilingPlan
                            || vt == ViewType.FloorPlan
                            || vt == ViewType.EngineeringPlan;
                    }
                    catch { return false; }
                })
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The dialog opens only when at least one sheet or one view qualifies.
            if (!sheets.Any() && !allViews.Any())
            {
                DrabebexMsg.Task("DRABEBEX Exporter", "No sheets or views found in this project.");
                return Result.Cancelled;
            }

            // ── Load DWG setups ───────────────────────────────────────────────
            var dwgSetups = LoadDwgSetups(doc);

            // ── Show dialog ───────────────────────────────────────────────────
            var dlg = new DrabebexExporterDialog(sheets, allViews, dwgSetups, doc);

            // Revit's main window handle becomes the owner of the WPF dialog so that it stays in
            // front of Revit. If the handle is zero, the dialog is shown without an owner.
            var owner = Process.GetCurrentProcess().MainWindowHandle;
            if (owner != IntPtr.Zero)
            {
                new System.Windows.Interop.WindowInteropHelper(dlg).Owner = owner;
            }

            // ShowDialog returns bool?, so both false and null (window closed) count as cancel.
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            var res = dlg.ExportResult;

            // ── Create output folders ─────────────────────────────────────────
            try { Directory.CreateDirectory(res.OutputFolder); }
            catch (Exception ex)
            {
                DrabebexMsg.Task("DRABEBEX Exporter", "Cannot create output folder:\n" + res.OutputFolder + "\n\n" + ex.Message);
                return Result.Cancelled;
            }

            // With SubFolders off, PDF and DWG go to the same folder, and a sheet's two files
            // differ only by extension.
            string pdfFolder = res.SubFolders ? Path.Combine(res.OutputFolder, "PDF") : res.OutputFolder;
            string dwgFolder = res.SubFolders ? Path.Combine(res.OutputFolder, "DWG") : res.OutputFolder;

            // A subfolder is created only for a format that is enabled, so an unused PDF or DWG
            // folder never appears.
            if (res.ExportPdf && res.SubFolders)
                try { Directory.CreateDirectory(pdfFolder); }
                catch (Exception ex) { DrabebexMsg.Task("DRABEBEX Exporter", "Cannot create PDF sub-folder:\n" + pdfFolder + "\n\n" + ex.Message); return Result.Cancelled; }

            if (res.ExportDwg && res.SubFolders)
                try { Directory.CreateDirectory(dwgFolder); }
                catch (Exception ex) { DrabebexMsg.Task("DRABEBEX Exporter", "Cannot create DWG sub-folder:\n" + dwgFolder + "\n\n" + ex.Message); return Result.Cancelled; }

            // ── Export ────────────────────────────────────────────────────────
            var log = new DrabebexExporterLog();

            // For each sheet, PDF is attempted before DWG, in the order the dialog returned the
            // sheets.
            foreach (var sheet in res.Sheets)
            {
                // The name is computed once and shared by both formats.
                string baseName = BuildFileName(sheet, res.NamingTokens, res.Separator, doc);

                if (res.ExportPdf) ExportOnePdf(doc, sheet, baseName, pdfFolder, res, log);
                if (res.ExportDwg) ExportOneDwg(doc, sheet, baseName, dwgFolder, res, log);
            }

            // ── Export selected Views ─────────────────────────────────────────
            if (res.Views != null)
            {
                foreach (var view in res.Views)
                {
                    // Views do not use the naming tokens; only their own name, sanitized, becomes
                    // the file name.
                    string viewBaseName = SanitizeFileName(view.Name);

                    if (res.ExportPdf) ExportOneViewPdf(doc, view, viewBaseName, pdfFolder, res, log);
                    if (res.ExportDwg) ExportOneViewDwg(doc, view, viewBaseName, dwgFolder, res, log);
                }
            }

            // The summary is shown even when every export failed.
            ShowSummary(log, res);
            return Result.Succeeded;
        }

        // ──────────────────────────────────────────────────────────────────────
        // PDF worker
        // ──────────────────────────────────────────────────────────────────────
        private static void ExportOnePdf(Document doc, ViewSheet sheet, string baseName, string folder,
                                         DrabebexExporterResult res, DrabebexExporterLog log)
        {
            // Any exception, including one from doc.Export, is logged as a failure keyed by sheet
            // number, and the caller's loop moves on to the next sheet.
            try
            {
                // Start from the selected ExportPDFSettings setup, otherwise use defaults.
                PDFExportOptions opt;
                if (res.PdfSetup != null)
                {
                    // PdfSetup is typed as Element, so it is cast through object to
                    // ExportPDFSettings. If the cast or GetOptions throws, export continues with
                    // plain PDFExportOptions, without the defaults set in the else branch.
                    try { opt = ((ExportPDFSettings)(object)res.PdfSetup).GetOptions(); }
                    catch (Exception ex) { Trace.WriteLine("[DrabebexExporter] ExportPDFSettings.GetOptions() failed: " + ex.Message); opt = new PDFExportOptions(); }
                }
                else
                {
                    // Each default is applied through BeTry, so a property the running Revit
                    // rejects is skipped and the rest still get set.
                    opt = new PDFExportOptions();
                    // Default settings
                    BeTry(() => opt.PaperFormat = ExportPaperFormat.Default, "PaperFormat");
                    BeTry(() => opt.PaperOrientation = PageOrientationType.Auto, "PaperOrientation");
                    BeTry(() => opt.PaperPlacement = PaperPlacementType.Center, "PaperPlacement");
                    BeTry(() => opt.RasterQuality = RasterQualityType.High, "RasterQuality");
                    BeTry(() => opt.ColorDepth = ColorDepthType.Color, "ColorDepth");
                    BeTry(() => opt.HideCropBoundaries = true, "HideCropBoundaries");
                    BeTry(() => opt.HideScopeBoxes = true, "HideScopeBoxes");
                    BeTry(() => opt.HideUnreferencedViewTags = true, "HideUnrefTags");
                }

                // Always override export-time fields
                opt.FileName = baseName;
                opt.Combine = false;                // one PDF per sheet

                // A one-element id list together with Combine = false makes each sheet its own
                // Export call and its own file.
                var ids = new List<ElementId> { sheet.Id };
                // This overload takes the file name from opt.FileName. Ok is logged whenever
                // Export returns without throwing.
                doc.Export(folder, ids, opt);
                log.Ok(baseName + ".pdf");
            }
            catch (Exception ex)
            {
                log.Fail(sheet.SheetNumber + " (PDF)", ex.Message);
            }
        }

        // ──────────────────────────────────────────────────────────────────────
        // DWG worker
        // ──────────────────────────────────────────────────────────────────────
        private static void ExportOneDwg(Document doc, ViewSheet sheet, string baseName, string folder,
                                          DrabebexExporterResult res, DrabebexExporterLog log)
        {
            // Same pattern as the PDF worker: failures are caught here and logged under the sheet
            // number with a "(DWG)" suffix.
            try
            {
                // Reuse the DWG setup the user picked in the dialog, otherwise use defaults.
                DWGExportOptions opt;
                if (res.DwgSetup != null)
                {
                    // If reading the setup's options throws, the fallback to default options is
                    // silent, with no Trace line as the PDF worker writes.
                    try { opt = res.DwgSetup.GetDWGExportOptions(); }
                    catch { opt = new DWGExportOptions(); }
                }
                else
                {
                    opt = new DWGExportOptions();
                }

                // Always override — MergedViews must be true for one-file export
                BeTry(() => opt.MergedViews = true, "DWG MergedViews");

                var ids = new System.Collections.Generic.List<ElementId> { sheet.Id };
                // This DWG overload takes the file name as an argument rather than from the
                // options object.
                doc.Export(folder, baseName, ids, opt);
                log.Ok(baseName + ".dwg");
            }
            catch (Exception ex)
            {
                log.Fail(sheet.SheetNumber + " (DWG)", ex.Message);
            }
        }

        // ──────────────────────────────────────────────────────────────────────
        // Helper — a failing option setter is just a Trace warning and doesn't
        // abort the rest of the export.
        // ──────────────────────────────────────────────────────────────────────
        private static void BeTry(System.Action fn, string label)
        {
            // Runs the setter; any exception is reduced to a Trace line naming the label and the
            // message.
            try { fn(); }
            catch (Exception ex)
            { System.Diagnostics.Trace.WriteLine("[DrabebexExporter] skip \"" + label + "\": " + ex.Message); }
        }
        // ──────────────────────────────────────────────────────────────────────
        // Load all ExportDWGSettings setups by name
        // ──────────────────────────────────────────────────────────────────────
        internal static Dictionary<string, ExportDWGSettings> LoadDwgSetups(Document doc)
        {
            // The default string comparer is case-sensitive, unlike the PDF setup dictionary. If
            // two setups share a name, the later one overwrites the earlier.
            var result = new Dictionary<string, ExportDWGSettings>();
            try
            {
                foreach (ExportDWGSettings el in new FilteredElementCollector(doc)
                    .OfClass(typeof(ExportDWGSettings))
                    .ToElements())
                {
                    // A setup whose name cannot be read is skipped. If the collector itself
                    // throws, the dictionary comes back empty or partial, never null.
                    try { result[el.Name] = el; } catch { }
                }
            }
            catch { }
            return result;
        }

        // ──────────────────────────────────────────────────────────────────────
        // Load ExportPDFSettings setups (type looked up at runtime)
        // Returns all PDF export setups, keyed by name
        // ──────────────────────────────────────────────────────────────────────
        internal static Dictionary<string, Element> LoadPdfSetups(Document doc)
        {
            // Keys are case-insensitive, so setups named "A" and "a" collapse into whichever is
            // read last.
            var result = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The type is resolved by name from the Revit API assembly. If it is not present,
                // an empty dictionary is returned and the PDF setup choice has nothing to list.
                var esType = typeof(Document).Assembly.GetType("Autodesk.Revit.DB.ExportPDFSettings");
                if (esType == null) return result;

                foreach (var el in new FilteredElementCollector(doc)
                    .OfClass(esType)
                    .ToElements())
                {
                    try
                    {
                        result[el.Name] = el;
                    }
                    catch
                    { /* ignore names that cannot be read */ }
                }
            }
            catch { }
            return result;
        }

        // ──────────────────────────────────────────────────────────────────────
        // File name builder
        // ──────────────────────────────────────────────────────────────────────
        internal static string BuildFileName(ViewSheet sheet,
                                              List<DrabebexNamingToken> tokens,
                                              string sep,
                                              Document doc)
        {
            // Literal tokens are used as text, and tokens that resolve to empty are skipped. Missing
            // parameters therefore leave no double separators, and all tokens empty gives "".
            var parts = tokens
                .Select(t => t.IsLiteral ? (t.Value ?? "") : (GetParamValue(sheet, t.Value, doc) ?? ""))
                .Where(v => !string.IsNullOrEmpty(v))
                .ToList();

            // Example: tokens [Param "Sheet Number", Literal "Rev", Param "Current Revision"] with
            // sep "-" on sheet A101 without a revision resolve to "A101", "Rev" and "". The empty
            // part is dropped, giving "A101-Rev". The separator also passes through SanitizeName,
            // so a "/" separator becomes "_".
            return SanitizeName(string.Join(sep, parts));
        }

        /// <summary>
        /// Four names are handled specially by exact, case-sensitive match. Any other name is
        /// looked up as a parameter. Every path returns a string, never null, so a missing value
        /// simply drops the token.
        /// </summary>
        private static string GetParamValue(ViewSheet sheet, string paramName, Document doc)
        {
            switch (paramName)
            {
                case "Sheet Number": return sheet.SheetNumber;
                case "Sheet Name": return sheet.Name;

                case "Project Number":
                    try
                    {
                        // A missing PROJECT_NUMBER parameter or a null value gives "".
                        return doc.ProjectInformation
                            .get_Parameter(BuiltInParameter.PROJECT_NUMBER)
                            ?.AsString() ?? "";
                    }
                    catch { return ""; }

                case "Current Revision":
                    try
                    {
                        // A sheet without a current revision returns "", so its revision token is
                        // dropped instead of printing an empty value.
                        var revId = sheet.GetCurrentRevision();
                        if (revId != null && revId != ElementId.InvalidElementId)
                        {
                            return sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? "";
                        }
                    }
                    catch { }
                    return "";
            }

            // Generic — sheet parameter first, then project information
            Parameter p = sheet.LookupParameter(paramName)
                       ?? doc.ProjectInformation?.LookupParameter(paramName) as Parameter;
            // The name was found on neither the sheet nor the project information.
            if (p == null) return "";
            try
            {
                // Integer values are written as raw numbers. Doubles use AsValueString, which is
                // formatted with the document's units. Other storage types, such as ElementId,
                // fall through to "".
                if (p.StorageType == StorageType.String) return p.AsString() ?? "";
                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger().ToString();
                if (p.StorageType == StorageType.Double)
                {
                    return p.AsValueString() ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Each of \ / : * ? " &lt; &gt; | becomes an underscore, and then outer whitespace is
        /// trimmed. For example, "A1/B: Plan" becomes "A1_B_ Plan".
        /// </summary>
        private static string SanitizeName(string s)
            => Regex.Replace(s, @"[\\/:*?""<>|]", "_").Trim();

        /// <summary>
        /// Entry point used for view names, which apply the same character replacement as sheet
        /// names.
        /// </summary>
        internal static string SanitizeFileName(string s)
            => SanitizeName(s);


        // Export Views (PDF and DWG)
        private static void ExportOneViewPdf(Document doc, View view, string baseName, string folder,
                                         DrabebexExporterResult res, DrabebexExporterLog log)
        {
            // Mirrors the sheet PDF worker, but a GetOptions failure falls back without a Trace
            // line, and failures are logged under the view name.
            try
            {
                // Start from the selected ExportPDFSettings setup, otherwise use defaults.
                PDFExportOptions opt;
                if (res.PdfSetup != null)
                {
                    try { opt = ((ExportPDFSettings)(object)res.PdfSetup).GetOptions(); }
                    catch { opt = new PDFExportOptions(); }
                }
                else
                {
                    opt = new PDFExportOptions();
                    BeTry(() => opt.PaperFormat = ExportPaperFormat.Default, "PaperFormat");
                    BeTry(() => opt.PaperOrientation = PageOrientationType.Auto, "PaperOrientation");
                    BeTry(() => opt.PaperPlacement = PaperPlacementType.Center, "PaperPlacement");
                    BeTry(() => opt.RasterQuality = RasterQualityType.High, "RasterQuality");
                    BeTry(() => opt.ColorDepth = ColorDepthType.Color, "ColorDepth");
                    BeTry(() => opt.HideCropBoundaries = true, "HideCropBoundaries");
                    BeTry(() => opt.HideScopeBoxes = true, "HideScopeBoxes");
                    BeTry(() => opt.HideUnreferencedViewTags = true, "HideUnrefTags");
                }

                opt.FileName = baseName;
                opt.Combine = false;

                var ids = new List<ElementId> { view.Id };
                // Success is logged whenever Export returns without throwing.
                doc.Export(folder, ids, opt);
                log.Ok(baseName + ".pdf");
            }
            catch (Exception ex)
            {
                log.Fail(view.Name + " (PDF)", ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the sheet DWG worker, using the view's id and logging failures under the view
        /// name.
        /// </summary>
        private static void ExportOneViewDwg(Document doc, View view, string baseName, string folder,
                                          DrabebexExporterResult res, DrabebexExporterLog log)
        {
            try
            {
                DWGExportOptions opt;
                if (res.DwgSetup != null)
                {
                    try { opt = res.DwgSetup.GetDWGExportOptions(); }
                    catch { opt = new DWGExportOptions(); }
                }
                else
                {
                    opt = new DWGExportOptions();
                }

                BeTry(() => opt.MergedViews = true, "DWG MergedViews");

                var ids = new System.Collections.Generic.List<ElementId> { view.Id };
                doc.Export(folder, baseName, ids, opt);
                log.Ok(baseName + ".dwg");
            }
            catch (Exception ex)
            {
                log.Fail(view.Name + " (DWG)", ex.Message);
            }
        }

        // ──────────────────────────────────────────────────────────────────────
        // Summary dialog — shown after export
        // ──────────────────────────────────────────────────────────────────────
        private static void ShowSummary(DrabebexExporterLog log, DrabebexExporterResult res)
        {
            // "Sheets processed" and "Views processed" count selected items, while "Files
            // exported" counts Ok calls. So one sheet exported to both formats adds 2 to that
            // count.
            var sb = new StringBuilder();
            sb.AppendLine("DRABEBEX Exporter  ✓\n");
            sb.AppendLine($"Sheets processed : {res.Sheets?.Count ?? 0}");
            if (res.Views != null && res.Views.Count > 0)
                sb.AppendLine($"Views processed  : {res.Views.Count}");
            sb.AppendLine($"Files exported   : {log.OkCount}");
            if (log.SkipCount > 0) sb.AppendLine($"Skipped          : {log.SkipCount}");
            if (log.FailCount > 0)
            {
                sb.AppendLine($"Errors           : {log.FailCount}\n");
                sb.AppendLine("--- Details ---");
                // Only the first 10 error entries are listed; any more are counted in the totals
                // above but not shown.
                foreach (var e in log.Errors.Take(10)) sb.AppendLine("  " + e);
            }
            // The paths are rebuilt the same way ExecuteCore built them, so they match where the
            // files were written.
            if (res.SubFolders)
            {
                if (res.ExportPdf)
                    sb.AppendLine("\nPDF → " + Path.Combine(res.OutputFolder, "PDF"));
                if (res.ExportDwg)
                    sb.AppendLine("DWG → " + Path.Combine(res.OutputFolder, "DWG"));
            }
            else
            {
                sb.AppendLine("\nOutput: " + res.OutputFolder);
            }

            DrabebexMsg.Task("DRABEBEX Exporter", sb.ToString());
        }
    }
}
