/*
 * Rebuilds a drawn cable tray section in a drafting view after the user changes its cable order.
 * EditCtHandler runs on Revit's thread through an external event. It checks that the active
 * project is the one the edit window was opened in, then hands off to
 * DrawCableTrayCommand.EditRun. EditSectionWindow swaps rows in place in the list it is given and
 * reports whether the same order should also go to the other sections of the route. CtEditSection
 * finds those sections by walking connected trays and fittings. It reorders rows by a text key and
 * redraws a section at its old rectangle and grid slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>The edit window runs outside Revit's API context, so it hands the rebuild to Revit's main thread.</summary>
    internal class EditCtHandler : IExternalEventHandler
    {
        public EditCableTrayWindow Win;
        public string DocTitle;
        public void Execute(UIApplication app)
        {
            // The window is read once, so the status, error and busy calls all reach the same
            // instance.
            EditCableTrayWindow win = Win;
            // The finally clears the busy state on every path, including both early returns.
            // Cancellation ends silently, and any other exception is shown in a task dialog.
            try
            {
                win.SetStatus("");
                win.SetErr("");
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                Document doc = uidoc.Document;
                // Projects are matched by title; a null DocTitle skips the check.
                if (DocTitle != null && doc.Title != DocTitle)
                {
                    DrabebexMsg.Task("DRABEBEX - Edit Cable Tray", "The window was opened in the project \"" + DocTitle + "\". Switch back to it, or close the window and open Edit Cable Tray again here.");
                    return;
                }
                DrawCableTrayCommand.EditRun(uidoc, doc, win);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { DrabebexMsg.Task("DRABEBEX - Edit Cable Tray", ex.Message); }
            finally { win.SetBusy(false); }
        }
        public string GetName() { return "DRABEBEX Edit Cable Tray"; }
    }

    /// <summary>
    /// Accepts any element and no reference, so a pick returns whole elements rather than faces or
    /// edges.
    /// </summary>
    internal sealed class CtSecTextFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) { return true; }
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }

    /// <summary>
    /// Changes the order of the section's cables with the Up and Down buttons.
    /// When other sections of the route were found, the same order can be written there too.
    /// </summary>
    internal sealed class EditSectionWindow : Window
    {
        /// <summary>
        /// Move swaps entries in this same list object, so the caller's list holds the new order as
        /// soon as a button is pressed.
        /// </summary>
        internal readonly List<CableTrayRow> Rows;
        private readonly ListBox _lb = new ListBox();
        private readonly CheckBox _cbRoute;

        internal EditSectionWindow(int no, List<CableTrayRow> rows, int otherCount)
        {
            Rows = rows;
            Title = "DRABEBEX - Edit Section " + no + "-" + no;
            Width = 640;
            Height = 430;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var dock = new DockPanel { Margin = new Thickness(12) };
            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "Apply", Width = 90, Height = 26, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            ok.Click += (a, b) => { DialogResult = true; };
            var cancel = new Button { Content = "Cancel", Width = 90, Height = 26, IsCancel = true };
            btns.Children.Add(ok); btns.Children.Add(cancel);
            DockPanel.SetDock(btns, Dock.Bottom);
            dock.Children.Add(btns);

            // The route option is checked and enabled only when otherCount is above zero.
            _cbRoute = new CheckBox
            {
                Content = "Same order in the other sections of this route (" + otherCount + " found)",
                IsChecked = otherCount > 0,
                IsEnabled = otherCount > 0,
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(_cbRoute, Dock.Bottom);
            dock.Children.Add(_cbRoute);

            var hint = new TextBlock { Text = "Select a cable and move it with Up / Down. NO. 1 is the first cable of the section.", Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(hint, Dock.Top);
            dock.Children.Add(hint);

            var side = new StackPanel { Margin = new Thickness(10, 0, 0, 0), Width = 80 };
            var up = new Button { Content = "Up", Height = 28, Margin = new Thickness(0, 0, 0, 6) };
            var dn = new Button { Content = "Down", Height = 28 };
            up.Click += (a, b) => Move(-1);
            dn.Click += (a, b) => Move(+1);
            side.Children.Add(up); side.Children.Add(dn);
            DockPanel.SetDock(side, Dock.Right);
            dock.Children.Add(side);

            // A monospaced font keeps the padded number column lined up.
            _lb.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            dock.Children.Add(_lb);

            Content = dock;
            Refill(0);
        }

        private string Line(int i)
        {
            CableTrayRow r = Rows[i];
            // With an earth conductor the diameter reads as a sum, e.g. Dia 25.4 and Earth 6 give
            // "(25.4+6)"; without one it is just "25.4".
            string od = r.Earth > 0 ? "(" + r.Dia.ToString("0.#", CultureInfo.InvariantCulture) + "+" + r.Earth.ToString("0.#", CultureInfo.InvariantCulture) + ")" : r.Dia.ToString("0.#", CultureInfo.InvariantCulture);
            // Numbers are one-based and padded to two characters (index 0 shows " 1"). Nulls
            // become empty text, and pipes become spaces.
            return (i + 1).ToString().PadLeft(2) + "   " + (r.From ?? "").Replace("|", " ") + "  >  " + (r.To ?? "").Replace("|", " ") + "    " + (r.Desc ?? "").Replace("|", " ") + "    O.D " + od;
        }

        private void Refill(int sel)
        {
            _lb.Items.Clear();
            for (int i = 0; i < Rows.Count; i++) _lb.Items.Add(Line(i));
            // The selection is clamped into range, e.g. sel 5 with 3 rows selects index 2. An
            // empty list is left with no selection.
            if (Rows.Count > 0) _lb.SelectedIndex = Math.Max(0, Math.Min(sel, Rows.Count - 1));
        }

        private void Move(int d)
        {
            int i = _lb.SelectedIndex, j = i + d;
            // With no selection i is -1. Moving the first row up or the last row down is also
            // ignored.
            if (i < 0 || j < 0 || j >= Rows.Count) return;
            CableTrayRow t = Rows[i];
            Rows[i] = Rows[j];
            Rows[j] = t;
            // The whole list is rebuilt and the selection follows the moved row to j. Focus goes
            // back to the list so the keys keep working.
            Refill(j);
            _lb.Focus();
        }

        /// <summary>
        /// IsChecked is a nullable bool; null counts as false.
        /// </summary>
        internal bool ApplyToRoute { get { return _cbRoute.IsChecked == true; } }
    }

    /// <summary>Find the route of the section and rebuild it with the new order.</summary>
    internal static class CtEditSection
    {
        /// <summary>
        /// Null becomes "". Text is upper-cased with spaces, line breaks and pipes removed, e.g.
        /// "Pump 1|A" becomes "PUMP1A".
        /// </summary>
        private static string Norm(string s) { return (s ?? "").ToUpperInvariant().Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace("|", ""); }

        /// <summary>Same cable in another section is a different text, so only the words are compared.</summary>
        internal static string Key(CableTrayRow r) { return Norm(r.Desc) + "#" + Norm(r.From) + "#" + Norm(r.To); }

        /// <summary>
        /// Trays are reached through their own ConnectorManager and fittings through MEPModel.
        /// Other elements yield no connectors.
        /// </summary>
        private static IEnumerable<Connector> Conns(Element e)
        {
            ConnectorManager cm = null;
            MEPCurve mc = e as MEPCurve;
            if (mc != null) cm = mc.ConnectorManager;
            else
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
            }
            if (cm == null) yield break;
            foreach (Connector c in cm.Connectors) yield return c;
        }

        private static string SecOf(Element e)
        {
            // A missing parameter or any failure gives "", so such elements never match a section
            // text.
            try { Parameter p = e.LookupParameter("DRABEBEX_CT_SECTION"); return (p != null ? p.AsString() : null) ?? ""; }
            catch { return ""; }
        }

        /// <summary>Walk from the section's trays along the connected trays and fittings; one route, so many sections.</summary>
        internal static HashSet<int> RouteNos(Document doc, int no)
        {
            string want = "SECTION " + no + "-" + no;
            // No 3 looks for "SECTION 3-3" on cable trays, after trimming and ignoring case.
            List<Element> seeds = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CableTray).WhereElementIsNotElementType().ToList().Where(t => string.Equals(SecOf(t).Trim(), want, StringComparison.OrdinalIgnoreCase)).ToList();
            // Null means no tray carries the section, which is different from an empty route.
            if (seeds.Count == 0) return null;
            ElementId fittingCat = new ElementId(BuiltInCategory.OST_CableTrayFitting);
            HashSet<ElementId> visited = new HashSet<ElementId>();
            Queue<Element> q = new Queue<Element>();
            // Elements are marked visited before they are queued, so each is queued once and loops
            // in the network end.
            foreach (Element e in seeds) { if (visited.Add(e.Id)) q.Enqueue(e); }

            HashSet<int> nos = new HashSet<int>();
            while (q.Count > 0)
            {
                Element e = q.Dequeue();
                // The number before the dash is taken from any element's text, e.g. "Section
                // 12-12" adds 12.
                Match m = Regex.Match(SecOf(e), @"SECTION\s+(\d+)-", RegexOptions.IgnoreCase);
                int k; if (m.Success && int.TryParse(m.Groups[1].Value, out k)) nos.Add(k);
                foreach (Connector c in Conns(e))
                {
                    // A connector whose references cannot be read is skipped, and the walk goes on
                    // with the rest.
                    try
                    {
                        foreach (Connector o in c.AllRefs)
                        {
                            Element owner = o.Owner;
                            if (owner == null || owner.Id == e.Id) continue;
                            // Only cable trays and cable tray fittings are followed, so other
                            // connected elements stop the walk.
                            if (!(owner is CableTray || (owner is FamilyInstance && owner.Category != null && owner.Category.Id == fittingCat))) continue;
                            if (visited.Add(owner.Id)) q.Enqueue(owner);
                        }
                    }
                    catch { }
                }
            }
            // The starting number is always in the result, even if its own text did not parse.
            nos.Add(no);
            return nos;
        }

        /// <summary>Rearranges the rows whose key is in the order list by that order; false when the order did not change.</summary>
        internal static bool Reorder(List<CableTrayRow> target, List<string> order)
        {
            // pos keeps the slots of rows found in order. Rows not in order keep their places.
            List<int> pos = new List<int>();
            List<CableTrayRow> rows = new List<CableTrayRow>();
            for (int i = 0; i < target.Count; i++)
            {
                if (!order.Contains(Key(target[i]))) continue;
                pos.Add(i);
                rows.Add(target[i]);
            }
            // Fewer than two matching rows cannot change the order.
            if (pos.Count < 2) return false;

            // Rows are ranked by the first index of their key. For example, target [A,X,B] with
            // order [B,A] gives pos [0,2] and result [B,X,A].
            List<CableTrayRow> ordered = rows.OrderBy(r => order.IndexOf(Key(r))).ToList();
            bool changed = false;
            for (int i = 0; i < pos.Count; i++)
            {
                // A change is detected by reference, so it counts only when a different row object
                // lands in a slot.
                if (!ReferenceEquals(target[pos[i]], ordered[i])) changed = true;
                target[pos[i]] = ordered[i];
            }
            // All rows are renumbered from 1, even when false is returned.
            for (int i = 0; i < target.Count; i++) target[i].No = i + 1;
            return changed;
        }

        /// <summary>Remove what the section drew, then draw it again with the order the user set. The section is given the old number and the old corner, and its grid slot keeps its place.</summary>
        internal static void Redraw(Document doc, ViewDrafting view, CtSecStore.Data d, List<CableTrayRow> rows)
        {
            CableTrayState.Grid grid = CableTrayState.GridFor(view);
            double[] rc = d.Rect;
            // The slot must match all four rectangle values within 1; k is -1 when none does.
            int k = grid.Items.FindIndex(delegate (double[] it) { return Math.Abs(it[0] - rc[0]) < 1.0 && Math.Abs(it[1] - rc[1]) < 1.0 && Math.Abs(it[2] - rc[2]) < 1.0 && Math.Abs(it[3] - rc[3]) < 1.0; });

            // everything drawn within the section's rectangle
            List<ElementId> del = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                try
                {
                    // Only view-owned elements count, so model elements are never deleted.
                    if (e.OwnerViewId != view.Id) continue;
                    BoundingBoxXYZ bb = e.get_BoundingBox(view);
                    if (bb == null) continue;
                    // The centre is converted from feet to millimetres (304.8 per foot) to compare
                    // with the rectangle. Its values are left, right, top and bottom.
                    double cx = (bb.Min.X + bb.Max.X) / 2.0 * 304.8, cy = (bb.Min.Y + bb.Max.Y) / 2.0 * 304.8;
                    // The margin is 5 around the sides and bottom and 80 above the top, which also
                    // catches text just over the section.
                    if (cx >= rc[0] - 5.0 && cx <= rc[1] + 5.0 && cy >= rc[3] - 5.0 && cy <= rc[2] + 80.0) del.Add(e.Id);
                }
                catch { }
            }
            using (Transaction sub = new Transaction(doc, "DRABEBEX - Edit Section (remove old)"))
            {
                sub.Start();
                // If the batch delete throws, each id is deleted on its own. Ids already removed
                // as dependents of earlier deletions are skipped.
                try { doc.Delete(del); }
                catch { foreach (ElementId id in del) { try { if (doc.GetElement(id) != null) doc.Delete(id); } catch { } } }
                sub.Commit();
            }
            if (k >= 0) grid.Items.RemoveAt(k);

            // Create reads these static fields to reuse the old number and top-left corner. The
            // finally resets them so later draws are unaffected even if Create throws.
            CableTraySection.EditNo = d.No;
            CableTraySection.EditAt = new double[] { rc[0], rc[2] };
            try { CableTraySection.Create(doc, rows, d.WidthMm, d.GapMm, d.SideMm, d.Ladder, view); }
            finally { CableTraySection.EditNo = 0; CableTraySection.EditAt = null; }

            // move the new grid slot back to where the old one was
            if (k >= 0 && grid.Items.Count > 0)
            {
                // The new slot is taken to be the last item and is put back at the old index,
                // clamped to the list length.
                double[] moved = grid.Items[grid.Items.Count - 1];
                grid.Items.RemoveAt(grid.Items.Count - 1);
                grid.Items.Insert(Math.Min(k, grid.Items.Count), moved);
            }
        }
    }
}
