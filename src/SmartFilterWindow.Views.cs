/*
 * Builds the results table for one filter tab and wires up the highlight context menu for the
 * contains tab. Every tab shares the check, category, family, type and count columns. Tab 0 adds
 * an in-place column, tab 4 a level column and tab 3 the visualize value column. A caller flag
 * adds the create-value column, which sits just before Count. The grid is bound to that tab's
 * _results collection and hosted in a DockPanel with a small left margin.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow
    {
        // ── Results UI ───────────────────────────────────────────────────

        private UIElement BuildResultsGrid(int tabIndex, bool withCreateValueColumn)
        {
            var panel = new DockPanel();
            panel.Margin = new Thickness(6, 0, 0, 0);
            var dg = NewGrid();
            dg.ItemsSource = _results[tabIndex];
            dg.Columns.Add(CheckCol("✓", "IsChecked", 32));
            dg.Columns.Add(TextCol("Category", "Category", 130));
            dg.Columns.Add(TextCol("Family Name", "Family", new DataGridLength(1.2, DataGridLengthUnitType.Star)));
            dg.Columns.Add(TextCol("Type Name", "TypeName", new DataGridLength(1.2, DataGridLengthUnitType.Star)));
            // Tab-specific columns are added in code order, so their left-to-right position
            // depends on the order of these checks.
            if (tabIndex == 0)
                dg.Columns.Add(TextCol("In-Place", "InPlaceText", 70));
            if (tabIndex == 4)
                dg.Columns.Add(TextCol("Level", "LevelName", 90));
            if (tabIndex == 3)
                dg.Columns.Add(VisValueColumn());
            if (withCreateValueColumn)
                dg.Columns.Add(CreateValueColumn());
            dg.Columns.Add(TextCol("Count", "Count", 70));
            // Only tab 2 gets the highlight menu; the other tabs keep the grid's default context
            // behavior.
            if (tabIndex == 2)
                AttachContainsResultsContextMenu(dg);
            panel.Children.Add(dg);
            return panel;
        }

        private void AttachContainsResultsContextMenu(DataGrid dg)
        {
            // The menu is rebuilt on every opening, so each action works on the rows highlighted
            // at that moment, not at grid creation.
            dg.ContextMenuOpening += (s, e) =>
            {
                var ids = HighlightedResultIds(dg);
                if (ids.Count == 0)
                {
                    // With nothing highlighted, marking the event handled stops any menu from
                    // opening.
                    e.Handled = true;
                    return;
                }

                var ctx = new ContextMenu();
                // Each lambda captures this opening's ids list, and the action runs through Run
                // like the window's other element actions.
                AddMenu(ctx, "Select Highlighted Elements", () => Run(a => ActSelect(ids)));
                AddMenu(ctx, "Show Highlighted Elements", () => Run(a => ActShow(ids)));
                AddMenu(ctx, "Isolate Highlighted Elements", () => Run(a => ActIsolate(ids)));
                dg.ContextMenu = ctx;
            };
        }
    }
}
