/*
 * Runs a small always-on-top WPF window that arranges the selected Revit elements in a grid of
 * rows and columns. A 200 ms timer re-reads the Revit selection. When the set of element ids
 * changes, it collects one point per element and asks DistributeSelectionAnalyzer for a row count,
 * column count, hint text and spacing, then writes these into the text boxes in teal. Typing in
 * Rows, Columns or Offset sets a per-field flag and reveals a button that restores the last
 * suggestion. Pick and Distribute validate the fields, copy values onto the shared handler, set
 * its PendingRequest and raise the external event. The handler reports back through the two
 * callbacks wired in the constructor, which re-enable the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// Modeless window for Distribute Elements.
    /// The selection is polled with a DispatcherTimer; model work is
    /// handed to an external event handler.
    /// </summary>
    internal class DistributeModelessWindow : Window
    {
        /// <summary>
        /// Read on every timer tick and again at Distribute time, for both the selection and the
        /// document.
        /// </summary>
        private readonly UIDocument              _uidoc;
        /// <summary>
        /// Raised for each model request; the request kind and its parameters travel on _handler,
        /// so they must be set before Raise.
        /// </summary>
        private readonly ExternalEvent           _extEvent;
        /// <summary>
        /// Shared channel to the external event: the window writes request fields here and receives
        /// results through its OnComplete and OnAnglePicked callbacks.
        /// </summary>
        private readonly DistributeExternalEventHandler _handler;

        // UI controls
        private System.Windows.Controls.TextBox _tbRows;
        private System.Windows.Controls.TextBox _tbCols;
        private System.Windows.Controls.TextBox _tbAngle;
        private System.Windows.Controls.TextBox _tbOffset;
        private System.Windows.Controls.TextBlock _lblStatus;
        private System.Windows.Controls.TextBlock _lblSelected;
        private System.Windows.Controls.TextBlock _lblSuggestion;
        private System.Windows.Controls.Button    _btnDistribute;
        private System.Windows.Controls.Button    _btnPickAngle;
        private System.Windows.Controls.Button    _btnRevert;

        // UCS active state (snapshot at window open)
        private bool   _ucsIsActive;
        /// <summary>
        /// Kept from the constructor; BuildUI is given the same two arguments directly and does not
        /// read these fields.
        /// </summary>
        private double _ucsAngleDeg;

        /// <summary>
        /// Created in the constructor and stopped when the window closes.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _selectionTimer;
        /// <summary>
        /// Starts at -1, which no real count equals, so the first RefreshSelection always passes
        /// the change check, even for an empty selection.
        /// </summary>
        private int    _lastSelCount = -1;
        /// <summary>
        /// Sorted, comma-joined id values of the last seen selection. It is compared alongside the
        /// count so that swapping one element for another keeps the count equal but is still seen
        /// as a change.
        /// </summary>
        private string _lastSelKey   = "";

        // ── Suggestion state ──────────────────────────────────────────
        private bool     _applyingSuggestion;
        /// <summary>
        /// Set by typing and cleared by a new selection or Revert; together with the column and
        /// offset flags it decides whether the Revert button shows and whether a field is coloured
        /// white or teal.
        /// </summary>
        private bool     _rowsUserEdited;
        private bool     _colsUserEdited;
        private bool     _offsetUserEdited;
        /// <summary>
        /// Kept so Revert can restore rows and columns without reading the selection again; an
        /// empty selection leaves it unchanged.
        /// </summary>
        private DistributeSelectionAnalyzer.Suggestion _lastSuggestion;
        /// <summary>
        /// Spacing from SuggestOffset for the current selection, written back by Revert with two
        /// decimals.
        /// </summary>
        private double   _lastOffsetSuggestion;

        public DistributeModelessWindow(
            UIDocument uidoc,
            ExternalEvent extEvent,
            DistributeExternalEventHandler handler,
            double ucsAngleDeg,
            bool   ucsIsActive)
        {
            _uidoc          = uidoc;
            _extEvent       = extEvent;
            _handler        = handler;
            _ucsIsActive    = ucsIsActive;
            _ucsAngleDeg    = ucsAngleDeg;

            Title                 = "Distribute Elements";
            Width                 = 360;
            Height                = 470;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode            = ResizeMode.NoResize;
            Topmost               = true;
            ShowInTaskbar         = false;
            Background            = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(30, 30, 30));
            Foreground            = System.Windows.Media.Brushes.White;

            // Assigned before any Raise can happen; because the handler is shared, any callbacks
            // it held before are replaced by this window's.
            _handler.OnComplete    = OnOperationComplete;
            _handler.OnAnglePicked = OnAnglePicked;

            BuildUI(ucsAngleDeg, ucsIsActive);
            // Fills the fields at once instead of waiting for the first 200 ms tick.
            RefreshSelection();

            // Poll selection every 200 ms.
            _selectionTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // DispatcherTimer ticks run on the window's dispatcher thread, so RefreshSelection can
            // update controls directly.
            _selectionTimer.Tick += (s, e) => RefreshSelection();
            _selectionTimer.Start();

            // Stops polling so the ticks no longer read the Revit selection once the window is
            // gone.
            Closed += (s, e) => { _selectionTimer.Stop(); };
        }

        // ----------------------------------------------------------------
        // UI construction — code-only, no XAML
        // ----------------------------------------------------------------

        private void BuildUI(double ucsAngleDeg, bool ucsIsActive)
        {
            var grid = new System.Windows.Controls.Grid();
            // Nine auto-height rows, indexes 0 to 8, match the row sections below; WPF places a
            // child with a larger row index in the last row.
            for (int i = 0; i < 9; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Two equal star columns hold labels on the left and inputs on the right; full-width
            // items span both columns with SetColumnSpan 2.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Margin = new Thickness(16);

            // Row 0 — hint
            var hint = new System.Windows.Controls.TextBlock
            {
                Text       = "Select elements in Revit — grid is suggested automatically.",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 180)),
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 8)
            };
            System.Windows.Controls.Grid.SetColumnSpan((System.Windows.UIElement)hint, 2);
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)hint, 0);
            grid.Children.Add(hint);

            // Row 1 — live selection count
            _lblSelected = new System.Windows.Controls.TextBlock
            {
                Text       = "Selected: 0 element(s)",
                Foreground = System.Windows.Media.Brushes.LightGray,
                Margin     = new Thickness(0, 0, 0, 2)
            };
            System.Windows.Controls.Grid.SetColumnSpan((System.Windows.UIElement)_lblSelected, 2);
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)_lblSelected, 1);
            grid.Children.Add(_lblSelected);

            // Row 2 — selection geometry suggestion hint
            _lblSuggestion = new System.Windows.Controls.TextBlock
            {
                Text              = "",
                Foreground        = new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 160, 160)),
                FontStyle         = System.Windows.FontStyles.Italic,
                FontSize          = 10.5,
                TextWrapping      = TextWrapping.Wrap,
                Margin            = new Thickness(0, 0, 4, 8),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The hint shares row 2 with the Revert button, taking column 0 while the button takes
            // column 1.
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)_lblSuggestion, 2);
            System.Windows.Controls.Grid.SetColumn((System.Windows.UIElement)_lblSuggestion, 0);
            grid.Children.Add(_lblSuggestion);

            // Revert button — only visible once the user has manually edited a value
            _btnRevert = new System.Windows.Controls.Button
            {
                Content          = "↩ Suggest",
                FontSize         = 10,
                Height           = 22,
                Padding          = new Thickness(5, 0, 5, 0),
                Margin           = new Thickness(0, 0, 0, 8),
                Background       = new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 80)),
                Foreground       = new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 160, 200)),
                BorderThickness  = new Thickness(0),
                Cursor           = System.Windows.Input.Cursors.Hand,
                ToolTip          = "Restore the auto-suggested values",
                Visibility       = Visibility.Collapsed,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            // Collapsed at first; UpdateRevertVisibility shows it once an edit flag is set.
            _btnRevert.Click += OnRevertClick;
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)_btnRevert, 2);
            System.Windows.Controls.Grid.SetColumn((System.Windows.UIElement)_btnRevert, 1);
            grid.Children.Add(_btnRevert);

            // Row 3 — Rows
            grid.Children.Add(MakeLabel("Rows:", 3, 0));
            // Rows and Columns start at "1" with teal text until the first selection supplies
            // suggested values.
            _tbRows = MakeSuggestionTextBox("1", 3, 1);
            // The lambda passes the field by ref so one MarkUserEdited serves both rows and
            // columns; the guard ignores writes made by RefreshSelection and OnRevertClick.
            _tbRows.TextChanged += (s, e) => { if (!_applyingSuggestion) MarkUserEdited(ref _rowsUserEdited); };
            grid.Children.Add(_tbRows);

            // Row 4 — Columns
            grid.Children.Add(MakeLabel("Columns:", 4, 0));
            _tbCols = MakeSuggestionTextBox("1", 4, 1);
            // Same guarded pattern as Rows, setting the column flag instead.
            _tbCols.TextChanged += (s, e) => { if (!_applyingSuggestion) MarkUserEdited(ref _colsUserEdited); };
            grid.Children.Add(_tbCols);

            // Row 5 — Angle + Pick button
            var angleLabel = new System.Windows.Controls.TextBlock
            {
                Text              = "Angle (°):",
                Foreground        = ucsIsActive
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 180))
                    : System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 8, 8),
                ToolTip           = ucsIsActive
                    ? "Pre-filled from active WiringPro UCS"
                    : "Grid rotation angle in degrees (0 = World X)"
            };
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)angleLabel, 5);
            System.Windows.Controls.Grid.SetColumn((System.Windows.UIElement)angleLabel, 0);
            grid.Children.Add(angleLabel);

            var angleSP = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            _btnPickAngle = new System.Windows.Controls.Button
            {
                Content         = "📐 Pick",
                Height          = 26,
                Padding         = new Thickness(6, 0, 6, 0),
                Margin          = new Thickness(0, 0, 6, 0),
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 180)),
                Foreground      = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                ToolTip         = "Pick two points in the model to define the angle",
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // Not a suggestion box: it has no TextChanged handler and RefreshSelection never
            // writes it, so only the constructor value or a picked angle fills it. For example, 30
            // is shown as "30.00".
            _tbAngle = new System.Windows.Controls.TextBox
            {
                Text        = $"{ucsAngleDeg:F2}",
                Width       = 70,
                Background  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50)),
                Foreground  = ucsIsActive
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 180))
                    : System.Windows.Media.Brushes.White,
                Padding     = new Thickness(4),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            angleSP.Children.Add(_btnPickAngle);
            angleSP.Children.Add(_tbAngle);
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)angleSP, 5);
            System.Windows.Controls.Grid.SetColumn((System.Windows.UIElement)angleSP, 1);
            grid.Children.Add(angleSP);
            // Picking needs the external event because the two model points must be picked inside
            // Revit's API context.
            _btnPickAngle.Click += OnPickAngleClick;

            // Row 6 — Offset (suggested spacing)
            grid.Children.Add(MakeLabel("Offset:", 6, 0));
            // "0.00" is also what an empty selection resets this field to.
            _tbOffset = MakeSuggestionTextBox("0.00", 6, 1);
            _tbOffset.ToolTip = "Suggested spacing between adjacent leaders (numeric distance)";
            // Uses its own method, with the same effect as MarkUserEdited for the offset flag.
            _tbOffset.TextChanged += (s, e) => { if (!_applyingSuggestion) MarkOffsetUserEdited(); };
            grid.Children.Add(_tbOffset);

            // Row 7 — Distribute button
            _btnDistribute = new System.Windows.Controls.Button
            {
                Content         = "▶  Distribute",
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 150, 136)),
                Foreground      = System.Windows.Media.Brushes.White,
                FontWeight      = FontWeights.Bold,
                Padding         = new Thickness(8, 6, 8, 6),
                Margin          = new Thickness(0, 12, 0, 0),
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            // Distribute reads the selection again at click time rather than trusting the last
            // tick.
            _btnDistribute.Click += OnDistributeClick;
            System.Windows.Controls.Grid.SetColumnSpan((System.Windows.UIElement)_btnDistribute, 2);
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)_btnDistribute, 7);
            grid.Children.Add(_btnDistribute);

            // Row 8 — Status
            _lblStatus = new System.Windows.Controls.TextBlock
            {
                Text        = "",
                Foreground  = System.Windows.Media.Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                Margin      = new Thickness(0, 10, 0, 0),
                FontSize    = 11
            };
            System.Windows.Controls.Grid.SetColumnSpan((System.Windows.UIElement)_lblStatus, 2);
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)_lblStatus, 8);
            grid.Children.Add(_lblStatus);

            // The finished grid is passed to Util.WrapWithLogo, and the result becomes the window
            // content.
            Content = Util.WrapWithLogo(grid, true);
        }

        // ----------------------------------------------------------------
        // UI helpers
        // ----------------------------------------------------------------

        private System.Windows.Controls.TextBlock MakeLabel(string text, int row, int col)
        {
            // The right and bottom margins of 8 separate each label from its input and from the
            // next row.
            var lbl = new System.Windows.Controls.TextBlock
            {
                Text              = text,
                Foreground        = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 8, 8)
            };
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)lbl, row);
            System.Windows.Controls.Grid.SetColumn((System.Windows.UIElement)lbl, col);
            return lbl;
        }

        private System.Windows.Controls.TextBox MakeSuggestionTextBox(string text, int row, int col)
        {
            // Teal marks a suggested value; ApplySuggestionColours later picks teal or white from
            // the edit flags.
            var tb = new System.Windows.Controls.TextBox
            {
                Text        = text,
                // Start with teal (suggested) colours
                Background  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50)),
                Foreground  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 180)),
                Margin      = new Thickness(0, 0, 0, 8),
                Padding     = new Thickness(4),
            };
            System.Windows.Controls.Grid.SetRow((System.Windows.UIElement)tb, row);
            System.Windows.Controls.Grid.SetColumn((System.Windows.UIElement)tb, col);
            return tb;
        }

        /// <summary>Called by TextChanged handler — marks a text box as user-edited.</summary>
        private void MarkUserEdited(ref bool flag)
        {
            // The first keystroke in either box makes the Revert button appear.
            flag = true;
            UpdateRevertVisibility();
        }

        /// <summary>Called by offset TextChanged handler.</summary>
        private void MarkOffsetUserEdited()
        {
            _offsetUserEdited = true;
            UpdateRevertVisibility();
        }

        /// <summary>
        /// Shows the Revert button when any value has been manually changed.
        /// </summary>
        private void UpdateRevertVisibility()
        {
            // Only rows, columns and offset count; editing the angle never shows the button.
            bool anyEdited     = _rowsUserEdited || _colsUserEdited || _offsetUserEdited;
            _btnRevert.Visibility = anyEdited ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// After a suggestion is applied or after Revert, restore teal on
        /// any field that is still at its suggested value and white for
        /// any field the user has manually typed in.
        /// </summary>
        private void ApplySuggestionColours()
        {
            // A new teal brush is built on each call; white uses the shared frozen brush.
            var teal  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 180));
            var white = System.Windows.Media.Brushes.White;

            _tbRows.Foreground   = _rowsUserEdited   ? white : teal;
            _tbCols.Foreground   = _colsUserEdited   ? white : teal;
            _tbOffset.Foreground = _offsetUserEdited ? white : teal;
        }

        /// <summary>
        /// Reads current selection and updates Rows, Cols, and offset fields
        /// with the auto-suggested values. Called on every selection change
        /// and whenever the window opens.
        /// </summary>
        private void RefreshSelection()
        {
            // Errors from reading the selection or its geometry are swallowed, so a failing tick
            // leaves the window as it was. If the failure comes after the count and key are
            // stored, later ticks see no change and skip that selection.
            try
            {
                var ids   = _uidoc.Selection.GetElementIds();
                int count = ids.Count;
                // For example, ids 12, 5 and 30 give "12,30,5". The order only needs to be stable
                // so that the same set always yields the same key.
                string key = string.Join(",", ids.Select(id => id.Value.ToString()).OrderBy(s => s));

                bool selectionChanged = (count != _lastSelCount);
                bool keyChanged       = (key   != _lastSelKey);

                // An unchanged selection returns here, so typed values survive the ticks; only a
                // changed selection overwrites them.
                if (!selectionChanged && !keyChanged)
                    return;

                _lastSelCount = count;
                _lastSelKey   = key;

                // Reset user-edit flags on new selection
                _rowsUserEdited   = false;
                _colsUserEdited   = false;
                _offsetUserEdited = false;

                _lblSelected.Text = $"Selected: {count} element(s)";
                _lblSelected.Foreground = count > 0
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 180))
                    : System.Windows.Media.Brushes.LightGray;

                // With nothing selected, the hint is cleared and the offset is reset, but Rows and
                // Columns keep their previous text.
                if (count == 0)
                {
                    _lblSuggestion.Text = "";
                    _applyingSuggestion = true;
                    _tbOffset.Text = "0.00";
                    _applyingSuggestion = false;
                    _btnRevert.Visibility = Visibility.Collapsed;
                    return;
                }

                // Extract XYZ points from current selection
                var doc    = _uidoc.Document;
                var points = new System.Collections.Generic.List<XYZ>();
                // One point per element; ids that no longer resolve are skipped.
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id);
                    if (el == null) continue;
                    // Point-based elements use their location. Other elements use their model
                    // bounding-box centre: Min (0,0,0) and Max (2,4,6) give (1,2,3). Elements with
                    // neither are skipped, so points can be shorter than count.
                    if (el.Location is LocationPoint lp)
                        points.Add(lp.Point);
                    else
                    {
                        var bb = el.get_BoundingBox(null);
                        if (bb != null) points.Add((bb.Min + bb.Max) * 0.5);
                    }
                }

                // Analyse and SuggestOffset receive the same point list.
                var suggestion = DistributeSelectionAnalyzer.Analyse(points);
                _lastSuggestion       = suggestion;
                _lastOffsetSuggestion = DistributeSelectionAnalyzer.SuggestOffset(points);

                // Apply suggestions without triggering the user-edit flags
                _applyingSuggestion = true;
                _tbRows.Text   = suggestion.Rows.ToString();
                _tbCols.Text   = suggestion.Cols.ToString();
                // Formatted with two decimals, so 1.5 becomes "1.50"; ValidateInputs later parses
                // this text.
                _tbOffset.Text = $"{_lastOffsetSuggestion:F2}";
                _applyingSuggestion = false;

                _lblSuggestion.Text = suggestion.Hint;

                // Restore suggestion colours (teal) on all three fields
                ApplySuggestionColours();
                // All flags are false at this point, so this collapses the Revert button.
                UpdateRevertVisibility();
            }
            catch { }
        }

        /// <summary>
        /// Called when the user clicks "↩ Suggest".
        /// Restores the auto-suggested values and teal colours.
        /// </summary>
        private void OnRevertClick(object sender, RoutedEventArgs e)
        {
            // The guard keeps these writes from re-setting the flags that are cleared just below.
            _applyingSuggestion = true;
            _tbRows.Text   = _lastSuggestion.Rows.ToString();
            _tbCols.Text   = _lastSuggestion.Cols.ToString();
            _tbOffset.Text = $"{_lastOffsetSuggestion:F2}";
            _applyingSuggestion = false;

            _rowsUserEdited   = false;
            _colsUserEdited   = false;
            _offsetUserEdited = false;

            // With every flag cleared, all three fields turn teal and the button collapses.
            ApplySuggestionColours();
            UpdateRevertVisibility();
            // For example, "Reverted to suggested 3×4".
            SetStatus($"Reverted to suggested {_lastSuggestion.Rows}×{_lastSuggestion.Cols}", false);
        }

        private void OnPickAngleClick(object sender, RoutedEventArgs e)
        {
            // Rows, columns and angle must all parse before the pick starts, even though only the
            // angle request is sent; the parsed values are not used here.
            if (!ValidateInputs(out int rows, out int cols, out double angle, out double offset))
                return;

            SetStatus("Click two points in the model to define the angle…", false);
            // The buttons stay disabled until the handler calls back through OnAnglePicked or
            // OnOperationComplete.
            SetBusy(true);

            // Set before Raise, because the handler reads PendingRequest when it runs.
            _handler.PendingRequest = DistributeExternalEventHandler.RequestType.PickAngle;
            _extEvent.Raise();
        }

        private void OnAnglePicked(double angle)
        {
            // Invoke runs the update on the window's thread, whichever thread the handler calls
            // from.
            Dispatcher.Invoke(() =>
            {
                _tbAngle.Text = $"{angle:F2}";
                // White sets the picked angle apart from the teal used when the window opened with
                // an active UCS.
                _tbAngle.Foreground = System.Windows.Media.Brushes.White;
                SetStatus($"Angle set to {angle:F1}°", false);
                SetBusy(false);
            });
        }

        private void OnDistributeClick(object sender, RoutedEventArgs e)
        {
            if (!ValidateInputs(out int rows, out int cols, out double angle, out double offset))
                return;

            List<ElementId> selectedIds;
            try
            {
                // If reading the selection throws, an empty list results and the no-selection
                // message below is shown.
                selectedIds = _uidoc.Selection.GetElementIds().ToList();
            }
            catch
            {
                selectedIds = new List<ElementId>();
            }

            // Checked here as well as in the timer, because the selection may have changed since
            // the last tick.
            if (selectedIds.Count == 0)
            {
                SetStatus("No elements selected. Select elements in Revit first.", true);
                return;
            }

            SetStatus("Pick boundary rectangle in the model…", false);
            SetBusy(true);

            // Every parameter is set before PendingRequest and Raise. ToList produced a new list,
            // so later selection changes do not alter the ids handed over.
            _handler.Rows        = rows;
            _handler.Cols        = cols;
            _handler.AngleDeg    = angle;
            _handler.OffsetFt    = offset;
            _handler.SelectedIds = selectedIds;
            _handler.PendingRequest = DistributeExternalEventHandler.RequestType.PickBoundaryAndDistribute;
            _extEvent.Raise();
        }

        /// <summary>
        /// The handler reports success with a message; a failure is shown in red, and either
        /// outcome re-enables the buttons.
        /// </summary>
        private void OnOperationComplete(bool success, string msg)
        {
            // Marshalled onto the window's thread, as in OnAnglePicked.
            Dispatcher.Invoke(() =>
            {
                SetStatus(msg, !success);
                SetBusy(false);
            });
        }

        private bool ValidateInputs(
            out int rows, out int cols, out double angle, out double offsetFt)
        {
            // Every out parameter must be assigned before any early return.
            rows = 0; cols = 0; angle = 0; offsetFt = 0;

            // Both counts must be positive integers: rows "3" with columns "0" fails, and so does
            // rows "-2"; the check stops at the first failure.
            if (!int.TryParse(_tbRows.Text.Trim(), out rows) || rows <= 0 ||
                !int.TryParse(_tbCols.Text.Trim(), out cols) || cols <= 0)
            {
                SetStatus("Enter valid positive numbers for rows and columns.", true);
                return false;
            }

            // Invariant culture with NumberStyles.Float accepts "30.5", "-45" and "1e1" (which is
            // 10), but rejects "12,5" because Float does not allow separators.
            if (!double.TryParse(
                    _tbAngle.Text.Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out angle))
            {
                SetStatus("Enter a valid angle (e.g. 0, 30, -45).", true);
                return false;
            }

            // An unparsable offset is not an error: it falls back to 0, so Distribute still
            // proceeds.
            if (!double.TryParse(
                    _tbOffset.Text.Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out offsetFt))
                offsetFt = 0.0;

            return true;
        }

        private void SetStatus(string msg, bool isError)
        {
            _lblStatus.Text       = msg;
            // Red marks errors; teal marks progress and success messages.
            _lblStatus.Foreground = isError
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 80,  80))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0,   200, 180));
        }

        private void SetBusy(bool busy)
        {
            // Revert is disabled too, so suggested values cannot change while a request is
            // pending.
            _btnDistribute.IsEnabled = !busy;
            _btnPickAngle.IsEnabled  = !busy;
            _btnRevert.IsEnabled     = !busy;
        }
    }
}
