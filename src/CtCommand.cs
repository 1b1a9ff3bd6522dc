/*
 * Revit external command that opens one modeless cable tray window, or brings the existing one
 * forward, after collecting drafting view names, panel suggestions, riser data and an optional
 * edit context. Window buttons raise an ExternalEvent. Its handler, CtSectionsHandler, checks that
 * the same project is still active and then calls RunFromWindow in the Revit API context.
 * RunFromWindow reads the window's request flags in a fixed priority order: cable write-back,
 * riser save, riser picks, tray pick, the two AUTO modes, editing an existing section, and finally
 * building a new section with optional plan labels. Static state in CableTrayState and
 * CableTrayRoutes carries routes, the picked tray and drawing options between these steps, so the
 * order in which it is cleared and set matters.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    /// <summary>
    /// <para>
    /// DRABEBEX Cable Tray.
    /// </para>
    /// <para>
    /// Одна команда - все выбирается в окне: AUTO по нарисованным лоткам, AUTO по всему
    /// проекту или Section (лоток, кабели, куда рисовать). Section СТРОИТ графический
    /// разрез и по желанию пишет подписи сечения на лоток в плане.
    /// Окно НЕмодальное: остается открытым между командами. Кнопки шлют Raise()
    /// ExternalEvent -> IExternalEventHandler.Execute() выполняет команду в контексте
    /// Revit API. Повторный вызов пока окно открыто - активирует его (фокус), не
    /// открывает копию.
    /// </para>
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CableTrayCommand : IExternalCommand
    {
        // Иконка кнопки ленты: PNG в Base64.
        public const string IconBase64 =
                        "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAE5UlEQVR4nO1WTWxUVRT+zr33zW/bqaWghlRADBg0uCAxuBEaDLbVBEMYjexMNBo2lqALFfM6Go0LS2lcQAkmmhg0rRsTqGiCtpoYEBQNtpTWKFHwh5+2tp2Z92bePcfFtDrtTG1TWbDgS17ez/3Oved+5+dd4AZu4AZmINnZqZOdogGhazuvTM57nWHaLjd8Lqbi9OB9KhJzGCOnj+xYOwIRApEsbHohgOThjosxmx5fDwA6Xnn88NNLM1NjqsAryB3+tq+KFX9iopXHEOh1AJDsglro7ly3sEEvM7zMRGLHTCR2zMsMLyseM8UGTpSFfT0R5NJhUChY6MIzoWE4yGV46rl4zJTSSRFICQfXNAkJNKnk9GguWN5rhTIKlKJQPl1AF3BpzWLqTdXPGp5ibj/6NIDc/3Lg0mJQbz3NLx9EqIvIFn2xAEgs0WwrzeUA9dZT0NjW95h2Yk9CJCzM7x159o4Dk+UJTAXVFQUiLubCBocON6/ar8FcWKq0mmfNAbJKA5CGPf1ubNHyDzjIr7Qc1EZrbu1obBvoAJEkO0UlO0Un3R9CSBE/2Nq3exq3tm5fU9vAXkU6TVQ+p8sqQCCI5swDb5xKhGKJFm/kj3e6m1c9AQCN7UMtkcQS96H2Hw90PUrfTJrYTW/1LwqbqleLuU3tQ684scTLeX/sBNimiXQcMq0KZwkBKSgrnnIiq02kgr30yD7XFdWDHkW+v1/idjcLr21oHxwyOnzQBllNFt0UNmKDsQ7XdVUPNirjBfutk3+RraxTIA+K4vMMgSDQJhQS8xMHOaVNeFsqRdybqg8QMlt1KKKFcEIJv0nGbIHIJoBetzmPlDHbUqkU96bqAxtWW7UT1orUWSGE5h0CEQZsUHX4uTVXmlr7DsZvWfl8097B9YBkozVLN2eGLx49OnJooKl6++1i8zkTjmcCP/Mb573340tW7GraO3gvINnoorrNmau/fqiVfGZFVQjbkrVmb0QaYwDQveuupzJXLzxDxsRJmaX+6J8vfNy8uhGpFOfDejuYvwBoSJF5vHvnnc2ZKxd2THGzI7+/1N28Omm9IIsZP75ZFSAIC1vRUOub2s9GWUhxzv9aOeoMCyklNNHQ2r9BGVLiBbkc51/TDNKOrm3cM1Bn895xBfU9CynDnGloH9zAIssVswgRz+FAAiLZamEm7cTboHXBbaUBthAApDTADBEBhOFAAKVBpKCEJ8f/5WpmiFjYnA9tQtoP0lTqAJHAdVWs9sRY+uI9b4MoGfhpFiKa+lVPV1BABAKoqhBGGRdBUODIdC5BSESUEzbWT/eEYhO/QIRSVOhKZeOype3n6iCsCPgLQAJT93x2nGxIkc6xOFGu5lzopBOprAn88UeCIPhSmZDmIGedaKVMtwWA23BkR/XInDkA11Uf7VwxWs6xYiRbv8pO6Ju40I7l8qe77h6ey6bc6ap8f5TSA6nbAjp185mEZ2uUzo3+pwL+2OWx3paNpTVX5mhXvgyJ5J9r8v276vNV4odOhsU7p5VzTnKhkwSqCrwJhuBdrZ1zxHJWKzMYrlq8HETitoBK5pqBeZ0HACBboZVOY0U4llAS5AEiCFsIBKR0gorE9Meulu16C3Ng0nP/Qt1YLHHu/nx21LEsImxJMwgGIIZYpUXYEgA4E955AEilSuv+usPfE6ttrOBPB0MAAAAASUVORK5CYII=";

        // Немодальное окно. Ссылку держим в static
        // (owner передается через Application.MainWindowHandle).
        private static CableTrayWindow _win;

        // True, если строка rep содержит ошибку/проблему шага Cable Tray, и ее стоит
        // ПОКАЗАТЬ диалогом.
        private static bool CableTrayCmdProblem(string rep)
        {
            // A null report is treated as empty so the Contains calls do not throw. Matching is a
            // case-sensitive substring test: "Tray 3: Failed" returns true, but "failed" would
            // not.
            rep = rep ?? "";
            return rep.Contains("Failed") || rep.Contains("NOT marked") || rep.Contains("could not be marked");
        }

        /// <summary>
        /// Ribbon entry point. It returns Succeeded as soon as the window is shown or activated;
        /// the real work happens later, when a button raises the event and the handler runs.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                                     ref string message, ElementSet elements)
        {
            // A cancellation maps to Result.Cancelled. Any other exception goes to
            // DrabebexSafe.Fail, which receives the message by ref and supplies the returned
            // result.
            try
            {
                // Уже открыто - активируем его, второе не открываем.
                if (_win != null)
                {
                    // If any call on the stored window throws, the static reference is dropped and
                    // execution continues below to build a fresh window.
                    try
                    {
                        // RunFromWindow hides the window during picks, so a hidden window is shown
                        // again before it is restored and activated.
                        if (!_win.IsVisible) _win.Show();
                        if (_win.WindowState == System.Windows.WindowState.Minimized)
                            _win.WindowState = System.Windows.WindowState.Normal;
                        _win.Activate();
                        // Setting Topmost on and then off raises the window above Revit's main
                        // window once, without leaving it pinned above every other window.
                        _win.Topmost = true;    // фокус само по себе не перекроет Revit
                        _win.Topmost = false;
                        return Result.Succeeded;
                    }
                    catch { _win = null; }      // окно мертво - откроем заново
                }

                // The title of this document is stored in the handler, and every later button run
                // is checked against it.
                UIDocument uidoc = commandData.Application.ActiveUIDocument;

                // Список чертежных видов для выбора, куда рисовать, и подсказки панелей.
                List<string> drafting = new FilteredElementCollector(uidoc.Document)
                    .OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                    .Select(q => q.Name).OrderBy(q => q).ToList();
                // Panel suggestions are optional: if loading throws, the window is built with
                // null.
                List<CtSuggestion> sugg = null;
                try { sugg = CableTrayPanelSuggest.Load(uidoc.Document); } catch { }

                // Выбранное сечение с сохраненным кабельным реестром -> режим РЕДАКТИРОВАНИЯ.
                CtEditCtx edit = null;
                // Edit mode is used only when TryBegin returns true and also supplies a non-null
                // context. An exception here simply means a new section is built instead of an
                // edit.
                bool editCand = false;
                try { editCand = CableTrayEdit.TryBegin(uidoc, out edit); }
                catch { editCand = false; edit = null; }

                // Riser data is loaded before the window is constructed, and a load failure is
                // ignored.
                try { CtRiserStore.Load(uidoc.Document); } catch { }
                CableTrayWindow win = new CableTrayWindow(drafting, sugg);
                // Each window gets its own handler and ExternalEvent. The handler holds the
                // window, the project title and the edit context that RunFromWindow later reads
                // and clears.
                var reqH = new CtSectionsHandler
                {
                    Win = win,
                    DocTitle = uidoc.Document.Title,
                    Edit = (editCand && edit != null) ? edit : null
                };
                // The event is created now, during the command, and only raised later from the
                // modeless window, which itself cannot call the Revit API directly.
                ExternalEvent req = ExternalEvent.Create(reqH);
                // Raise only queues the request. Revit calls CtSectionsHandler.Execute when it is
                // ready, so the button handler returns at once.
                win.RunRequested = () => req.Raise();
                // Closing clears the static reference so the next command run builds a new window,
                // and disposes this window's event; errors from Dispose are ignored.
                win.Closed += (a, ev) => { _win = null; try { req.Dispose(); } catch { } };
                // Giving the WPF window Revit's main window as owner keeps it above Revit and lets
                // it minimise along with Revit.
                new System.Windows.Interop.WindowInteropHelper(win)
                    .Owner = commandData.Application.MainWindowHandle;
                // The reference is stored before Show, so a repeated command run finds this window
                // and activates it instead of opening a copy.
                _win = win;
                win.Show();  // НЕМОДАЛЬНО: кнопки ходят через ExternalEvent, проект открыт
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)   // DRABEBEX safety net
            { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        /// <summary>
        /// IExternalEventHandler (Execute): запускает команду, которую запросила
        /// кнопка окна.
        /// </summary>
        internal static void RunFromWindow(UIDocument uidoc, CableTrayWindow win,
                                            CtSectionsHandler h)
        {
                        // The flags are checked in priority order and each early branch returns,
                        // so one Raise performs one action. After whichever branch runs, the
                        // handler's finally calls ResetRun and SetBusy(false).
                        if (win.WriteCables)
                        {
                            // The write-back result string goes to the window through ShowNote
                            // rather than to a dialog.
                            win.ShowNote(CableTrayWriteBack.Run(uidoc.Document, win.CableWrites));
                            return;
                        }
                        else if (win.SaveRisers)
                        {
                            // Saving risers only stores the riser data; nothing is drawn.
                            CtRiserStore.Save(uidoc.Document);
                            return;
                        }
                        else if (!string.IsNullOrEmpty(win.PickRiserPanel))
                        {
                            // The window is hidden so the user can click in the Revit view, and
                            // finally shows and activates it again even if the pick throws. If the
                            // pick throws, the exception continues to the handler, so
                            // RefreshRiserTable is skipped.
                            win.Hide();
                            try { CableTrayDrawn.PickRiserOne(uidoc, win.PickRiserPanel); }
                            finally { win.Show(); try { win.Activate(); } catch { } }
                            win.RefreshRiserTable();
                            return;
                        }
                        else if (win.PickRiser)
                        {
                            // Same hide, pick and restore sequence as the single-panel riser pick,
                            // but it uses PickRiserFor.
                            win.Hide();
                            try { CableTrayDrawn.PickRiserFor(uidoc); }
                            finally { win.Show(); try { win.Activate(); } catch { } }
                            win.RefreshRiserTable();
                            return;
                        }
                        else if (win.PickTray)
                        {
                            // SELECT SINGLE TRAY: клик по лотку -> его данные в окне.
                            CableTrayState.PickedEid = null;
                            // PickedEid was set to null just above, so a non-null value after
                            // PickAndFill means a tray was actually picked.
                            win.Hide();
                            try { CableTrayDrawn.PickAndFill(uidoc); }
                            finally { win.Show(); try { win.Activate(); } catch { } }
                            win.ReloadFromState();
                            // With a picked tray and PrepareCreate returning true, the edit
                            // context is dropped and control falls through to the shared setup
                            // below. That ends in building a new section unless an AUTO flag is
                            // also set.
                            if (CableTrayState.PickedEid != null && win.PrepareCreate())
                                h.Edit = null;
                            else
                                return;     // пикнут не лоток: показали, и все
                        }

                        // Shared setup for every drawing path. The route list is emptied so each
                        // run draws only what it adds, and the view active at the time of the
                        // button press is captured before any later view switch.
                        CableTrayRoutes.UiDoc = uidoc;
                        View activeView = uidoc.ActiveView;
                        CableTrayState.Routes.Clear();
                        // The typed width is a minimum only for the AUTO modes. For example,
                        // AutoAll with 300 typed sets 300, while building a section sets 0. Each
                        // AUTO branch resets it to 0 after drawing.
                        CableTrayState.AutoMinWidthMm = (win.AutoDrawn || win.AutoAll)
                            ? win.TypedWidthMm : 0.0;

                        if (win.AutoDrawn)
                        {
                            // AUTO: трассирование НАРИСОВАННЫХ лотков.
                            string reportD;
                            // Run returns the new drafting view, or null, together with a text
                            // report. Draw then renders whatever this run added to
                            // CableTrayState.Routes onto the captured active view, and the
                            // returned text is appended to the report.
                            ViewDrafting createdD = CableTrayDrawn.Run(uidoc.Document,
                                win.GapMm, win.SideMm, win.Ladder,
                                CableTrayCalc.ParseWidths(CableTrayState.Widths),
                                win.SeparateViews, out reportD);
                            // ClearOld is set just before each AUTO Draw call. The section-label
                            // path sets ForceView instead.
                            CableTrayRoutes.ClearOld = true;
                            string canvasD = CableTrayRoutes.Draw(uidoc.Document, activeView, CableTrayState.Routes);  // канвас = текущий вью
                            reportD += canvasD;
                            // The view switch happens only after drawing on the original view, and
                            // a failed switch is ignored.
                            if (createdD != null)
                            {
                                try { uidoc.ActiveView = createdD; } catch { }
                            }
                            CableTrayState.AutoMinWidthMm = 0;
                            // Сообщение показываем ТОЛЬКО при проблеме.
                            if (createdD == null || CableTrayCmdProblem(reportD))
                            {
                                // A dialog appears only when no view was created or
                                // CableTrayCmdProblem matches the report; a successful run stays
                                // silent.
                                DrabebexMsg.Task("DRABEBEX - Cable Tray (drawn trays)", reportD);
                            }
                            return;
                        }
                        else if (win.AutoAll)
                        {
                            // The window's options are copied into CableTrayState because
                            // AutoLikeConnect receives only the UI document, the document and the
                            // view.
                            CableTrayState.Gap = win.GapMm;
                            CableTrayState.Side = win.SideMm;
                            CableTrayState.Ladder = win.Ladder;
                            CableTrayState.SeparateViews = win.SeparateViews;
                            // The view is cast with as, so a non-plan active view is passed as
                            // null. A true result means AutoLikeConnect handled the run, so only
                            // the minimum width is reset.
                            if (DrawCableTrayCommand.AutoLikeConnect(uidoc, uidoc.Document,
                                    activeView as ViewPlan))
                            { CableTrayState.AutoMinWidthMm = 0; return; }
                            // Counts placed cable tray instances, excluding types. A collector
                            // failure leaves 0, which sends the run down the whole-project path
                            // below.
                            int existingTrayN = 0;
                            try
                            {
                                existingTrayN = new FilteredElementCollector(uidoc.Document)
                                    .OfCategory(BuiltInCategory.OST_CableTray)
                                    .WhereElementIsNotElementType().GetElementCount();
                            }
                            catch { }
                            // Trays already exist, so this branch repeats the drawn-trays AUTO
                            // sequence: run, draw on the captured view, switch view, reset the
                            // width, and report a problem if any.
                            if (existingTrayN > 0)
                            {
                                // Лотки уже нарисованы -> трассирование по ним.
                                string reportEX;
                                // Same call and arguments as the drawn-trays AUTO branch.
                                ViewDrafting createdEX = CableTrayDrawn.Run(uidoc.Document,
                                    win.GapMm, win.SideMm, win.Ladder,
                                    CableTrayCalc.ParseWidths(CableTrayState.Widths),
                                    win.SeparateViews, out reportEX);
                                CableTrayRoutes.ClearOld = true;
                                string canvasEX = CableTrayRoutes.Draw(uidoc.Document,
                                    activeView, CableTrayState.Routes);
                                reportEX += canvasEX;
                                if (createdEX != null)
                                    try { uidoc.ActiveView = createdEX; } catch { }
                                CableTrayState.AutoMinWidthMm = 0;
                                if (createdEX == null || CableTrayCmdProblem(reportEX))
                                {
                                    DrabebexMsg.Task("DRABEBEX - Cable Tray (drawn trays)", reportEX);
                                }
                                return;
                            }
                            string reportSE;
                            // No tray instances were found, so CableTrayAuto.Run builds the layout
                            // for the whole project and returns its drafting view, or null.
                            ViewDrafting createdSy = CableTrayAuto.Run(uidoc.Document,
                                win.GapMm, win.SideMm, win.Ladder,
                                CableTrayCalc.ParseWidths(CableTrayState.Widths),
                                win.SeparateViews, out reportSE);
                            CableTrayRoutes.ClearOld = true;   // свежая раскладка -> очистить кабели
                            string canvasS = CableTrayRoutes.Draw(uidoc.Document, activeView, CableTrayState.Routes);
                            reportSE += canvasS;
                            if (createdSy != null)
                                try { uidoc.ActiveView = createdSy; } catch { }
                            CableTrayState.AutoMinWidthMm = 0;
                            // Same problem test as the other AUTO paths, but the dialog title
                            // omits "(drawn trays)".
                            if (createdSy == null || CableTrayCmdProblem(reportSE))
                            {
                                DrabebexMsg.Task("DRABEBEX - Cable Tray", reportSE);
                            }
                            return;
                        }

                        // === Режим РЕДАКТИРОВАНИЯ выбранного сечения.
                        if (h.Edit != null)
                        {
                            // The context is cleared before Finish, so it is used once. TryBegin
                            // only runs when the command opens the window, so later runs from this
                            // window build new sections.
                            CtEditCtx ec = h.Edit; h.Edit = null;
                            CableTrayEdit.Finish(uidoc, ec, win);
                            return;
                        }

                        // Секция СТРОИТ графический разрез (CableTraySection.Create).
                        ViewDrafting drop = null;
                        // With no target name, or a name that matches no drafting view, drop stays
                        // null when it is passed to Create.
                        if (win.TargetViewName != null)
                            drop = new FilteredElementCollector(uidoc.Document)
                                .OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                                .FirstOrDefault(q => q.Name == win.TargetViewName);
                        // CableTraySection.LastNo, which is used below for the label text and the
                        // route number, is read only after this call.
                        ViewDrafting created = CableTraySection.Create(
                            uidoc.Document, win.Cables, win.TrayWidthMm,
                            win.GapMm, win.SideMm, win.Ladder, drop);
                        // The window stays hidden through the label questions and the tray pick;
                        // the finally block shows and activates it again.
                        win.Hide();
                        try
                        {
                            // Подписи сечения на лоток в плане.
                            ElementId trayEid = CableTrayState.PickedEid;
                            // A tray picked earlier through SELECT SINGLE TRAY supplies its id and
                            // both end points here.
                            XYZ trayP0 = CableTrayState.PickedP0, trayP1 = CableTrayState.PickedP1;
                            // planLabels becomes true when labels are declined, either by the "no"
                            // setting or by answering No. It then clears trayEid, so no labels are
                            // written and the pick question below is skipped.
                            bool planLabels = false;
                            if (trayEid != null && activeView is ViewPlan)
                            {
                                // With the setting "no", labels are declined without asking; with
                                // "yes", the picked tray is kept without asking; any other value
                                // shows the question.
                                if (CableTrayState.PlanLabels == "no")
                                { planLabels = true; }
                                else if (CableTrayState.PlanLabels != "yes"
                                    && DrabebexMsg.Task("DRABEBEX - Cable Tray",
                                    "Write the section labels on the picked cable tray in the plan view?\n\n" +
                                    "SECTION " + CableTraySection.LastNo.ToString() + "-" +
                                    CableTraySection.LastNo.ToString() + " + the cable details, with a leader to the tray.\n\n" +
                                    "Yes = write the labels\nNo = no labels",
                                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                                    TaskDialogResult.Yes) != TaskDialogResult.Yes)
                                { planLabels = true; }
                                if (planLabels) trayEid = null;
                            }
                            // Лоток не выбран -> спросить и дать кликнуть лоток в плане.
                            if (trayEid == null && !planLabels
                                && activeView is ViewPlan && CableTrayState.PlanLabels != "no")
                            {
                                // Reached in a plan view with no tray yet and the setting not
                                // "no". The setting "yes" skips the question and goes straight to
                                // picking.
                                bool wrl = CableTrayState.PlanLabels == "yes";
                                if (!wrl)
                                    wrl = DrabebexMsg.Task("DRABEBEX - Cable Tray",
                                        "Write the section labels on a cable tray in the plan view?\n\n" +
                                        "SECTION " + CableTraySection.LastNo.ToString() + "-" +
                                        CableTraySection.LastNo.ToString() + " + the cable details, with a leader to the tray you click.\n\n" +
                                        "Yes = pick the tray\nNo = no labels\n\n" +
                                        "(To stop being asked: PLAN LABELS list in SETTINGS.)",
                                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                                        TaskDialogResult.Yes) == TaskDialogResult.Yes;
                                if (wrl)
                                {
                                    try
                                    {
                                        // CtTrayPickFilter limits what can be picked. Pressing Esc
                                        // throws OperationCanceledException, which the catch below
                                        // turns into no labels.
                                        Reference r = uidoc.Selection.PickObject(
                                            ObjectType.Element, new CtTrayPickFilter(),
                                            "Pick the cable tray for the section labels (ESC = no labels)");
                                        Element te = uidoc.Document.GetElement(r.ElementId);
                                        LocationCurve lc = te == null ? null : te.Location as LocationCurve;
                                        // Only an element with a LocationCurve gives end points.
                                        // Otherwise trayEid stays null and no labels are drawn.
                                        if (lc != null) { trayEid = te.Id; trayP0 = lc.Curve.GetEndPoint(0); trayP1 = lc.Curve.GetEndPoint(1); }
                                    }
                                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }  // Esc -> без подписей
                                }
                            }
                            // Labels are drawn only when a tray id and both end points are known
                            // and the view captured at the start is a plan.
                            if (trayEid != null && trayP0 != null && trayP1 != null && activeView is ViewPlan)
                            {
                                // A single route numbered LastNo, with one segment between the
                                // tray end points and one tray id. Each cable becomes {Desc, From,
                                // To}, with null turned into "".
                                var rt = new CtRoute { No = CableTraySection.LastNo, HasTray = true, WidthMm = win.TrayWidthMm };
                                rt.Segs.Add(new XYZ[] { trayP0, trayP1 });
                                rt.TrayEids.Add(trayEid);
                                foreach (CableTrayRow cr in win.Cables)
                                {
                                    rt.Cables.Add(new string[] { (cr.Desc ?? ""), (cr.From ?? ""), (cr.To ?? "") });
                                }
                                // BotMm is always assigned. HeightMm is assigned only when the
                                // measured value is positive, so a zero or negative reading leaves
                                // the route's own value.
                                rt.BotMm = CableTrayRoutes.BotMm(uidoc.Document, trayEid);
                                double htM = CableTrayRoutes.HeightMm(uidoc.Document, trayEid);
                                if (htM > 0) rt.HeightMm = htM;
                                // The list is replaced so Draw labels only this tray, and
                                // ForceView is set before the call.
                                CableTrayState.Routes.Clear();
                                CableTrayState.Routes.Add(rt);
                                CableTrayRoutes.ForceView = true;
                                CableTrayRoutes.Draw(uidoc.Document, activeView, CableTrayState.Routes);   // + нумерация
                            }
                        }
                        catch { }   // подписи не критичны
                        finally { try { win.Show(); win.Activate(); } catch { } }
                        // The picked tray is cleared so the next run does not label the same tray
                        // again without a new pick.
                        CableTrayState.PickedEid = null;
                        // После создания секции переключаемся на нее, чтобы сразу был виден результат.
                        try { uidoc.ActiveView = created; } catch { }
        }
    }

    // ---------------------------------------------------------------------------------------
    // CtSectionsHandler (IExternalEventHandler) - ЕДИНЫЙ путь запуска ВСЕХ команд
    // окна. Кнопки шлют Raise() -> Execute() выполняет команду, которую запросила
    // кнопка.
    // ---------------------------------------------------------------------------------------
    internal class CtSectionsHandler : IExternalEventHandler
    {
        // Окно, из которого пришел запрос.
        public CableTrayWindow Win;
        // Title проекта, в котором было открыто окно: команда не выполняется,
        // если активен другой проект.
        public string DocTitle;
        // Контекст редактирования выбранного сечения (или null).
        public CtEditCtx Edit;

        /// <summary>
        /// Revit calls this in the API context after the window raises the event. The window's
        /// request flags tell RunFromWindow which action to perform.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // The window is captured once so the finally block resets the same window the request
            // came from.
            CableTrayWindow win = Win;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // With no open project there is nothing to run, but the finally block still resets
                // the window.
                if (uidoc == null) return;   // нет активного проекта
                // Projects are matched by Title only, and a null DocTitle skips the check.
                if (DocTitle != null && uidoc.Document.Title != DocTitle)
                {
                    // Окно открыто в другом проекте - не рисуем в чужом.
                    DrabebexMsg.Task("DRABEBEX - Cable Tray",
                        "The window was opened in the project \"" + DocTitle + "\". " +
                        "Switch back to it, or close the window and open Cable Tray again here.");
                    return;
                }
                // The handler passes itself so RunFromWindow can read and clear the edit context.
                CableTrayCommand.RunFromWindow(uidoc, win, this);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* ESC/cancel - ignore */ }
            catch (Exception ex)
            {
                // Errors are shown as a dialog with only the exception message, while a
                // cancellation is ignored silently.
                DrabebexMsg.Task("DRABEBEX - Cable Tray", ex.Message);
            }
            finally
            {
                // Runs after every path, including the early returns, so the window always leaves
                // its busy state and its request is reset.
                win.ResetRun();
                win.SetBusy(false);
            }
        }

        /// <summary>
        /// The name Revit reports for this external event handler.
        /// </summary>
        public string GetName() { return "DRABEBEX Cable Tray"; }
    }

    // Контекст редактирования сечения между TryBegin и Finish.
    internal sealed class CtEditCtx
    {
        public ViewDrafting View;
        /// <summary>
        /// Ids starts as an empty list, so elements can be added without a null check; Rows has no
        /// initializer and stays null until it is assigned.
        /// </summary>
        public List<ElementId> Ids = new List<ElementId>();
        public int No;
        public XYZ TitlePos;
        public List<CableTrayState.Saved> Rows;
        public double WMm;
        public bool Ladder;
    }
}
