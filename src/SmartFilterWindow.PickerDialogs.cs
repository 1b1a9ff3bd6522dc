/*
 * Defines JSON record shapes for a Google Drive device-code authorization and file upload, a small
 * modal that shows the user code for that authorization, and a modal view picker. The auth dialog
 * only reports a choice. Authorize in Browser closes it with DialogResult true, Cancel closes it
 * with false, and clicking the code copies it. The view picker keeps a set of checked view ids
 * that outlives each rebuild of its list, so a search filter can hide rows without losing their
 * checks. Its Apply button copies that set into SelectedViewIds and closes the dialog only when at
 * least one view is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using WpfPoint = System.Windows.Point;
using WpfPath = System.Windows.Shapes.Path;
using WpfBrush = System.Windows.Media.Brush;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow : Window
    {
        /// <summary>
        /// Stored token record whose property names map to snake_case JSON keys through DataMember.
        /// The response types carry an int expires_in lifetime, but the expiry here is a long under
        /// expires_at, so the two fields are not interchangeable. Only members tagged DataMember
        /// take part in data-contract serialization.
        /// </summary>
        [DataContract]
        private class SfGDriveToken
        {
            [DataMember(Name = "access_token")]  public string AccessToken  { get; set; }
            [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
            [DataMember(Name = "expires_at")]    public long   ExpiresAt    { get; set; }
        }

        /// <summary>
        /// Reply to a device-code request in the OAuth device authorization flow. UserCode is what
        /// the person types at VerificationUrl, and DeviceCode identifies the pending grant.
        /// ExpiresIn bounds how long that grant stays valid, and Interval is the wait between token
        /// polls, both in seconds under that flow.
        /// </summary>
        [DataContract]
        private class GDriveDeviceCodeResp
        {
            [DataMember(Name = "device_code")]      public string DeviceCode      { get; set; }
            [DataMember(Name = "user_code")]         public string UserCode         { get; set; }
            [DataMember(Name = "verification_url")]  public string VerificationUrl { get; set; }
            [DataMember(Name = "expires_in")]        public int    ExpiresIn        { get; set; }
            [DataMember(Name = "interval")]          public int    Interval         { get; set; }
        }

        /// <summary>
        /// Token endpoint reply. Under the device flow, a poll returns an Error string such as a
        /// pending authorization instead of tokens until the user approves, so when Error is set
        /// the token fields carry nothing usable.
        /// </summary>
        [DataContract]
        private class GDriveTokenResp
        {
            [DataMember(Name = "access_token")]  public string AccessToken  { get; set; }
            [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
            [DataMember(Name = "expires_in")]    public int    ExpiresIn    { get; set; }
            [DataMember(Name = "error")]         public string Error        { get; set; }
        }

        /// <summary>
        /// Reply for a created file that keeps only its id and browser link; any other fields in
        /// the JSON are ignored on read.
        /// </summary>
        [DataContract]
        private class GDriveFileResp
        {
            [DataMember(Name = "id")]             public string Id             { get; set; }
            [DataMember(Name = "webViewLink")]    public string WebViewLink    { get; set; }
        }

        /// <summary>
        /// Modal prompt that shows the user code. It opens no browser and makes no network call
        /// itself; its only result is the DialogResult it closes with.
        /// </summary>
        private class GDriveAuthDialog : Window
        {
            public GDriveAuthDialog(string userCode, string verificationUrl)
            {
                Title           = "Authorize Google Drive";
                Width           = 420;
                Height          = 254;
                ResizeMode      = ResizeMode.NoResize;
                // CenterOwner centers the window only when the caller sets Owner before showing
                // it; without an owner the window is not centered on anything.
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30));

                var root = new StackPanel { Margin = new Thickness(20) };

                root.Children.Add(new TextBlock
                {
                    Text = "To upload to Google Drive, authorize DRABEBEX:",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                });
                root.Children.Add(new TextBlock
                {
                    Text = "1. Click \"Authorize in Browser\" below.",
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 180, 180)),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 4),
                });
                root.Children.Add(new TextBlock
                {
                    Text = "2. Enter this code when prompted:",
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 180, 180)),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 6),
                });
                var codeBox = new TextBlock
                {
                    Text = userCode,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 14),
                };
                // Clicking the large code copies the exact userCode string to the clipboard, so it
                // can be pasted at the verification page instead of retyped.
                codeBox.MouseLeftButtonUp += (s, e) => System.Windows.Clipboard.SetText(userCode);
                codeBox.ToolTip = "Click to copy";
                codeBox.Cursor = System.Windows.Input.Cursors.Hand;
                root.Children.Add(codeBox);

                var btnBar = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                };
                var cancelBtn = new Button
                {
                    Content = "Cancel",
                    Width = 90,
                    Height = 28,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 60)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 0, 8, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // false is the cancel answer returned to that caller.
                cancelBtn.Click += (s, e) => { DialogResult = false; Close(); };
                var okBtn = new Button
                {
                    Content = "Authorize in Browser",
                    Width = 150,
                    Height = 28,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 115, 232)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    FontWeight = FontWeights.SemiBold,
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // True is the only outcome meaning the user chose to authorize. Closing through
                // the title bar leaves DialogResult unset, so ShowDialog returns false.
                okBtn.Click += (s, e) => { DialogResult = true; Close(); };
                btnBar.Children.Add(cancelBtn);
                btnBar.Children.Add(okBtn);
                root.Children.Add(btnBar);

                Content = Util.WrapWithLogo(root, true);
            }
        }

        /// <summary>
        /// Modal dialog that lists every view in the document (filtered by
        /// an optional case-insensitive search over name and type) with
        /// checkboxes. The currently active view is pre-checked. Returns
        /// the chosen ElementIds via <see cref="SelectedViewIds"/> when
        /// the dialog closes with DialogResult == true.
        /// </summary>
        private partial class SfViewPickerDialog : Window
        {
            /// <summary>
            /// Filled only by Confirm. It stays an empty list after Cancel or a title-bar close, so
            /// a caller reading it without checking DialogResult gets no views rather than null.
            /// </summary>
            public List<ElementId> SelectedViewIds { get; private set; } = new List<ElementId>();

            /// <summary>
            /// Checked ids across every search, including views the current filter hides; this set
            /// is what survives each RebuildList.
            /// </summary>
            private readonly HashSet<ElementId>            _checked     = new HashSet<ElementId>();
            /// <summary>
            /// Only the rows currently displayed, each view paired with its checkbox; the list is
            /// replaced on every rebuild.
            /// </summary>
            private readonly List<(View V, CheckBox Cb)>   _rows        = new List<(View, CheckBox)>();

            private static readonly SolidColorBrush BG     = Util.Rgb(24, 24, 26);
            private static readonly SolidColorBrush INPUT  = Util.Rgb(42, 42, 46);
            private static readonly SolidColorBrush BORDER = Util.Rgb(58, 58, 64);
            private static readonly SolidColorBrush TEXT   = Util.Rgb(224, 224, 226);
            private static readonly SolidColorBrush DIM    = Util.Rgb(140, 140, 146);
            private static readonly SolidColorBrush ACCENT = Util.Rgb(52, 120, 200);
            private static readonly SolidColorBrush BTN    = Util.Rgb(52, 52, 56);

            public SfViewPickerDialog(List<View> allViews, ElementId activeViewId)
            {
                _allViews = allViews;
                // Pre-checks the active view. A null id is skipped, and an id with no matching
                // view in allViews is dropped later by Confirm.
                if (activeViewId != null) _checked.Add(activeViewId);

                Title = "DRABEBEX Smart Filter — Apply to Views";
                Width = 440; Height = 554;
                ResizeMode = ResizeMode.NoResize;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Background = BG;

                var root = new DockPanel { Margin = new Thickness(10) };

                // Header label
                var hdr = new TextBlock
                {
                    Text       = "Pick the views to apply the current colors to:",
                    Foreground = TEXT,
                    FontSize   = 11.5,
                    Margin     = new Thickness(0, 0, 0, 8),
                    TextWrapping = TextWrapping.Wrap,
                };
                DockPanel.SetDock(hdr, Dock.Top);
                root.Children.Add(hdr);

                // Search box
                _txSearch = new TextBox
                {
                    Height = 26, Margin = new Thickness(0, 0, 0, 6),
                    Background = INPUT, Foreground = TEXT,
                    CaretBrush = TEXT, BorderBrush = BORDER, BorderThickness = new Thickness(1),
                    FontSize = 11, Padding = new Thickness(6, 2, 6, 2),
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                };
                // Each keystroke rebuilds the whole list from the filtered views, while the checks
                // persist through _checked.
                _txSearch.TextChanged += (s, e) => RebuildList(FilterViews());
                DockPanel.SetDock(_txSearch, Dock.Top);
                root.Children.Add(_txSearch);

                // Select All / None row
                var allRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                var btnAll  = new Button { Content = "Select All",   Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 0), Background = BTN, Foreground = TEXT, BorderThickness = new Thickness(0), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand };
                var btnNone = new Button { Content = "Select None",  Padding = new Thickness(8, 3, 8, 3),                                       Background = BTN, Foreground = TEXT, BorderThickness = new Thickness(0), FontSize = 10.5, Cursor = System.Windows.Input.Cursors.Hand };
                // Select All and Select None touch only the visible rows. Each IsChecked change
                // fires that checkbox's Checked or Unchecked handler, which updates _checked, and
                // views hidden by the search keep their state.
                btnAll.Click  += (s, e) => { foreach (var row in _rows) row.Cb.IsChecked = true;  };
                btnNone.Click += (s, e) => { foreach (var row in _rows) row.Cb.IsChecked = false; };
                allRow.Children.Add(btnAll);
                allRow.Children.Add(btnNone);
                DockPanel.SetDock(allRow, Dock.Top);
                root.Children.Add(allRow);

                // Bottom Apply/Cancel
                var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
                var btnCancel = new Button { Content = "CANCEL", Height = 26, Padding = new Thickness(12, 0, 12, 0), Background = BTN,    Foreground = TEXT, BorderThickness = new Thickness(0), FontSize = 11, Margin = new Thickness(0,0,6,0), Cursor = System.Windows.Input.Cursors.Hand };
                var btnApply  = new Button { Content = "APPLY",  Height = 26, Padding = new Thickness(16, 0, 16, 0), Background = ACCENT, Foreground = TEXT, BorderThickness = new Thickness(0), FontSize = 11, FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand };
                // Setting DialogResult on a modal window closes it, so no Close call is made here;
                // SelectedViewIds keeps its previous value.
                btnCancel.Click += (s, e) => { DialogResult = false; };
                btnApply.Click  += (s, e) => { Confirm(); };
                btnPanel.Children.Add(btnCancel);
                btnPanel.Children.Add(btnApply);
                DockPanel.SetDock(btnPanel, Dock.Bottom);
                root.Children.Add(btnPanel);

                // List
                _listHost = new StackPanel();
                var sv = new ScrollViewer { Content = _listHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = INPUT };
                var border = new Border { Child = sv, BorderBrush = BORDER, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
                // Added last and without a dock, so as the DockPanel's last child it fills the
                // space left between the top rows and the bottom buttons.
                root.Children.Add(border);

                // The initial list shows every view, because no search text exists yet.
                RebuildList(_allViews);
                Content = Util.WrapWithLogo(root, true);
            }

            private List<View> FilterViews()
            {
                // Both sides are lowercased to make the match case-insensitive. For example, "
                // Plan " trims to "plan", which matches a view named "Level 1" through its
                // FloorPlan type as well as any view whose name contains "plan".
                string q = (_txSearch.Text ?? "").Trim().ToLowerInvariant();
                // A blank query returns the caller's list itself, not a copy.
                if (string.IsNullOrEmpty(q)) return _allViews;
                return _allViews.Where(v =>
                    v.Name.ToLowerInvariant().Contains(q) ||
                    v.ViewType.ToString().ToLowerInvariant().Contains(q)).ToList();
            }

            /// <summary>
            /// Saves the outgoing rows' states into _checked first, so nothing set on a row about
            /// to disappear is lost. It then creates a checkbox per view with its saved state and
            /// records the new rows.
            /// </summary>
            private void RebuildList(IEnumerable<View> views)
            {
                // Update _checked from current UI BEFORE we replace rows.
                foreach (var row in _rows)
                {
                    if (row.Cb.IsChecked == true) _checked.Add(row.V.Id);
                    else                          _checked.Remove(row.V.Id);
                }

                _listHost.Children.Clear();
                _rows.Clear();
                foreach (var v in views)
                {
                    // IsChecked is set in the initializer before the handlers below are attached,
                    // so restoring a saved state fires no Checked event.
                    var cb = new CheckBox
                    {
                        Content    = v.Name + "  [" + v.ViewType.ToString() + "]",
                        Foreground = TEXT,
                        FontSize   = 11,
                        Margin     = new Thickness(8, 4, 8, 4),
                        IsChecked  = _checked.Contains(v.Id),
                    };
                    View vv = v; // capture
                    // From here on, every click keeps _checked in step at once, which is what
                    // Select All and Select None rely on.
                    cb.Checked   += (s, e) => _checked.Add(vv.Id);
                    cb.Unchecked += (s, e) => _checked.Remove(vv.Id);
                    _listHost.Children.Add(cb);
                    _rows.Add((v, cb));
                }
            }

            /// <summary>
            /// Syncs the visible rows one last time, then builds the result from _checked.
            /// </summary>
            private void Confirm()
            {
                // Final pull of the checked state from the visible rows.
                foreach (var row in _rows)
                {
                    if (row.Cb.IsChecked == true) _checked.Add(row.V.Id);
                    else                          _checked.Remove(row.V.Id);
                }
                // Result order follows allViews, not the order of checking. For example, with
                // views A, B and C where C and then A were checked, the result is [A, C]. Ids in
                // _checked that match no view in allViews are dropped.
                SelectedViewIds = _allViews.Where(v => _checked.Contains(v.Id)).Select(v => v.Id).ToList();
                // An empty pick shows a message and leaves the dialog open, instead of returning
                // true with nothing selected.
                if (SelectedViewIds.Count == 0)
                {
                    DrabebexMsg.Task("DRABEBEX Smart Filter", "Pick at least one view.");
                    return;
                }
                // Reached only with a non-empty selection; setting true closes the modal dialog.
                DialogResult = true;
            }
        }
    }
}
