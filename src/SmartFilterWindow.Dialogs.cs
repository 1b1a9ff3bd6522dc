/*
 * Builds three modal dialogs for the smart filter window: fitting a 3D view's section box around
 * found elements, picking which parameters make up a custom "contains" value, and a guarded entry
 * to setting parameter values. The section box path runs OpenSectionBoxDialog, which collects the
 * options and hands them to DoSectionBox. DoSectionBox merges the element bounding boxes, pads
 * them and applies the box in one transaction, using MakeUniqueViewName when it duplicates the
 * view. The value dialog writes its choices back to shared fields (_containsValueParams,
 * _containsUseSeparator, _containsSeparator) and then calls RebuildContainsRows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX;

internal partial class SmartFilterWindow
{
    // ── Section Box dialog ────────────────────────────────────────────────────
    private void OpenSectionBoxDialog(int tabIndex)
    {
        var ids = CheckedOrAllIds(tabIndex);
        // An empty id list stops here with a status message, so no dialog opens and no view is
        // touched.
        if (ids.Count == 0) { Status("No found elements to box."); return; }

        Run(app =>
        {
            // Gather 3D views
            var view3Ds = new FilteredElementCollector(_doc)
                .OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate).OrderBy(v => v.Name).ToList();

            // Sets the window cursor to the arrow before the modal dialog takes over.
            Cursor = Cursors.Arrow;
            var dlg = new Window
            {
                Title = "Section Box", Width = 360, Height = 294,
                Background = C_BG, Foreground = C_TEXT,
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };

            var sp = new StackPanel { Margin = new Thickness(14) };

            sp.Children.Add(Lbl("Select 3D View", C_DIM, 10.5));
            var cmbView = DarkCombo();
            cmbView.Margin = new Thickness(0, 3, 0, 10);
            foreach (var v in view3Ds) cmbView.Items.Add(v.Name);
            // The list is sorted by name, so the first alphabetical non-template 3D view is the
            // default. The active view replaces it below only if it is a non-template 3D view
            // whose name is in the list. Any exception there is swallowed and the first entry
            // stays selected.
            if (cmbView.Items.Count > 0) cmbView.SelectedIndex = 0;
            try
            {
                if (_uiApp.ActiveUIDocument.ActiveView is View3D av3 && !av3.IsTemplate
                    && cmbView.Items.Contains(av3.Name))
                    cmbView.SelectedItem = av3.Name;
            }
            catch { }
            sp.Children.Add(cmbView);

            sp.Children.Add(Lbl("Offset buffer from selection bounding box (mm)", C_DIM, 10.5));
            var txOffset = new TextBox
            {
                Text = "0", Background = C_INPUT, Foreground = C_TEXT,
                BorderBrush = C_BORDER, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 3, 0, 10)
            };
            sp.Children.Add(txOffset);

            var chkDuplicate = new CheckBox
            {
                Content = "Duplicate Selected View",
                Foreground = C_TEXT, IsChecked = false,
                Margin = new Thickness(0, 0, 0, 4)
            };
            sp.Children.Add(chkDuplicate);

            var txName = new TextBox
            {
                Text = "Smart Filter Section Box",
                Background = C_INPUT, Foreground = C_TEXT,
                BorderBrush = C_BORDER, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0, 8)
            };
            sp.Children.Add(txName);
            // The name box starts disabled and is enabled only while the duplicate box is checked.
            // Its text is always passed on, but DoSectionBox only uses it when duplicating.
            txName.IsEnabled = false;

            chkDuplicate.Checked   += (s, e) => txName.IsEnabled = true;
            chkDuplicate.Unchecked += (s, e) => txName.IsEnabled = false;

            // ── Isolate Selected Elements ──
            var chkIsolate = new CheckBox
            {
                Content = "Isolate Selected Elements",
                Foreground = C_TEXT, IsChecked = false,
                Margin = new Thickness(0, 0, 0, 10)
            };
            sp.Children.Add(chkIsolate);

            var btnOK = new Button
            {
                Content = "Apply", Background = C_ORANGE,
                Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Padding   = new Thickness(0, 6, 0, 6),
                FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand
            };
            sp.Children.Add(btnOK);

            bool doApply = false;
            // Only the Apply button sets this flag. Closing the dialog any other way leaves it
            // false, so the method returns without changes.
            btnOK.Click += (s, e) => { doApply = true; dlg.Close(); };
            dlg.Content = Util.WrapWithLogo(sp, showTabs: true);
            dlg.ShowDialog();
            if (!doApply) return;

            var selViewName = cmbView.SelectedItem as string;
            // A failed parse leaves offsetMm at 0, so text that is not a number gives a box that
            // fits the elements exactly with no padding.
            double.TryParse(txOffset.Text, out var offsetMm);
            DoSectionBox(ids, selViewName, offsetMm, chkDuplicate.IsChecked == true, txName.Text, chkIsolate.IsChecked == true);
        });
    }

    private void DoSectionBox(
        List<ElementId> ids, string? viewName, double offsetMm,
        bool duplicate, string? newName, bool isolate)
    {
        var view3Ds = new FilteredElementCollector(_doc)
            .OfClass(typeof(View3D)).Cast<View3D>().ToList();

        // Views are matched by name, and the first match wins. This list is not filtered for
        // templates, unlike the dialog's list.
        View3D? targetView = view3Ds.FirstOrDefault(v => v.Name == viewName);
        if (targetView == null) { Status("Pick a 3D view first."); return; }

        // Union bounding box
        BoundingBoxXYZ? union = null;
        foreach (var id in ids)
        {
            var elem = _doc.GetElement(id);
            if (elem == null) continue;
            // Passing null asks for the model-space box rather than one tied to a view. Missing
            // elements and elements with no box are skipped, not treated as errors.
            var bb = elem.get_BoundingBox(null);   // model space
            if (bb == null) continue;
            if (union == null)
                union = new BoundingBoxXYZ { Min = bb.Min, Max = bb.Max };
            else
            {
                // Min takes the smallest and Max the largest coordinate on each axis. For example,
                // boxes spanning X 0..2 and X 5..8 merge to X 0..8.
                union.Min = new XYZ(
                    Math.Min(union.Min.X, bb.Min.X),
                    Math.Min(union.Min.Y, bb.Min.Y),
                    Math.Min(union.Min.Z, bb.Min.Z));
                union.Max = new XYZ(
                    Math.Max(union.Max.X, bb.Max.X),
                    Math.Max(union.Max.Y, bb.Max.Y),
                    Math.Max(union.Max.Z, bb.Max.Z));
            }
        }
        // Reached when every id was skipped, so no transaction is opened.
        if (union == null) { Status("Selected elements have no geometry."); return; }

        // Converts millimetres to feet at 304.8 mm per foot. For example, 500 mm gives about 1.64
        // ft. The padding is added on every side, so each dimension grows by twice that amount. A
        // negative entry shrinks the box.
        double offsetFt = offsetMm / 304.8; // Revit internal units: feet
        union.Min -= new XYZ(offsetFt, offsetFt, offsetFt);
        union.Max += new XYZ(offsetFt, offsetFt, offsetFt);

        using var trans = new Transaction(_doc, "DRABEBEX Smart Filter – Section Box");
        trans.Start();

        View3D? workingView = targetView;

        // Duplicating creates a new view inside the same transaction, so the original view keeps
        // its section box. A failed rename is ignored and the copy keeps the name Revit gave it.
        if (duplicate) {
            var dupId = targetView.Duplicate(ViewDuplicateOption.Duplicate);
            workingView = _doc.GetElement(dupId) as View3D;
            if (workingView != null && !string.IsNullOrWhiteSpace(newName))
            {
                try { workingView.Name = MakeUniqueViewName(newName); } catch { }
            }
        }

        if (workingView != null)
        {
            // The section box is switched on before the merged box is set on the working view.
            workingView.IsSectionBoxActive = true;
            workingView.SetSectionBox(union);

            if (isolate)
            {
                // An existing temporary hide/isolate is cleared first so the new isolation starts
                // from the full view. The conversion to permanent is attempted, and if it throws
                // the isolation stays temporary.
                if (workingView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                    workingView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                workingView.IsolateElementsTemporary(ids);
                try { workingView.ConvertTemporaryHideIsolateToPermanent(); } catch { }
            }
        }

        trans.Commit();

        // Activate the resulting view
        if (workingView != null)
        {
            try
            {
                // The view is activated after the commit. A failure here is swallowed, and the
                // committed section box changes remain.
                _uiApp.ActiveUIDocument.ActiveView = workingView;
            }
            catch { }
        }

        Status("Section box applied.");
    }

    private string MakeUniqueViewName(string baseName)
    {
        var name = baseName;
        int counter = 1;
        var existing = new HashSet<string>(
            new FilteredElementCollector(_doc).OfClass(typeof(View)).Select(v => v.Name) );
        while (existing.Contains(name)) name = $"{baseName} {++counter}";
        return name;
    }

    // ── Create Parameter Value (Contains) ─────────────────────────────────────
    private void OpenCreateValueDialog()
    {
        var dlg = new Window
        {
            Title = "Create Parameter Value", Width = 460, Height = 454,
            Background = C_BG, Foreground = C_TEXT,
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var root = new DockPanel { Margin = new Thickness(12) };

        var lblDesc = new TextBlock
        {
            Text = "Please move parameters from left to right list to build the custom parameter value.",
            Foreground = C_DIM, FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(lblDesc, Dock.Top);
        root.Children.Add(lblDesc);

        // Bottom Row
        var bottomPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var chkSep = new CheckBox { Content = "Field Separator", Foreground = C_TEXT, IsChecked = _containsUseSeparator, VerticalAlignment = VerticalAlignment.Center };
        var txSep  = new TextBox
        {
            Width = 26, Text = _containsSeparator.ToString(),
            Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER, BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 0, 0), TextAlignment = TextAlignment.Center
        };
        var btnApply = new Button
        {
            Content = "Apply", Background = C_ORANGE, Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(14, 0, 0, 0),
            FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand
        };
        bottomPanel.Children.Add(chkSep);
        bottomPanel.Children.Add(txSep);
        bottomPanel.Children.Add(btnApply);
        DockPanel.SetDock(bottomPanel, Dock.Bottom);
        root.Children.Add(bottomPanel);

        // Main Grid
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var lbLeft = new ListBox
        {
            Background = C_INPUT, Foreground = C_TEXT,
            SelectionMode = SelectionMode.Extended
        };
        ApplyDarkListBoxStyle(lbLeft);

        string[] availParams = { "Number", "Name", "Level", "Area", "Comments", "Occupancy", "Department", "Base Offset", "Perimeter" };
        // The left list shows the fixed parameter names that are not already chosen. The right
        // list keeps the stored order of the current choices, and that order is what Apply saves.
        var availExcept = availParams.Except(_containsValueParams);
        foreach (var item in availExcept)
            lbLeft.Items.Add(item);
        Grid.SetColumn(lbLeft, 0);

        var leftBtns = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        var btnRight = SmallBtn("▶", C_BTN, C_TEXT);
        btnRight.Margin = new Thickness(0, 0, 0, 4);
        var btnLeft  = SmallBtn("◀", C_BTN, C_TEXT);
        leftBtns.Children.Add(btnRight);
        leftBtns.Children.Add(btnLeft);
        Grid.SetColumn(leftBtns, 1);

        var lbRight = new ListBox
        {
            Background = C_INPUT, Foreground = C_TEXT,
            SelectionMode = SelectionMode.Extended
        };
        ApplyDarkListBoxStyle(lbRight);

        foreach (var item in _containsValueParams)
            lbRight.Items.Add(item);
        Grid.SetColumn(lbRight, 2);

        btnRight.Click += (s, e) =>
        {
            // The selection is copied with ToList because removing items changes SelectedItems
            // while it is being looped over. Moved items are added at the end of the other list.
            foreach (var item in lbLeft.SelectedItems.Cast<string>().ToList())
            {
                lbLeft.Items.Remove(item);
                lbRight.Items.Add(item);
            }
        };
        btnLeft.Click += (s, e) =>
        {
            foreach (var item in lbRight.SelectedItems.Cast<string>().ToList())
            {
                lbRight.Items.Remove(item);
                lbLeft.Items.Add(item);
            }
        };

        panel.Children.Add(lbLeft);
        panel.Children.Add(leftBtns);
        panel.Children.Add(lbRight);
        
        root.Children.Add(panel);

        // Action
        btnApply.Click += (s, e) =>
        {
            // Saves the right-hand list in its displayed order, which replaces the earlier choice.
            _containsValueParams = lbRight.Items.Cast<string>().ToList();
            _containsUseSeparator = chkSep.IsChecked == true;
            // Only the first character of the separator box is kept. An empty box leaves the
            // previous separator unchanged.
            if (txSep.Text.Length > 0) _containsSeparator = txSep.Text[0];
            
            // The dialog is closed before the rows are rebuilt from the updated fields. Closing
            // without Apply changes none of the fields.
            dlg.Close();
            Run(app =>
            {
                RebuildContainsRows();
            });
        };

        dlg.Content = Util.WrapWithLogo(root, showTabs: true);
        dlg.ShowDialog();
    }

    // ── Set Parameter Value dialog ────────────────────────────────────────────
    private void OpenSetParameterValueDialog()
    {
        // Returns with a status message when the result list at index 2 is empty, so the
        // implementation dialog opens only when there are results.
        if (_results[2].Count == 0)
        {
            Status("Run Find first.");
            return;
        }

        Run(app =>
        {
            OpenSetParameterValueDialogImpl();
        });
    }
}
