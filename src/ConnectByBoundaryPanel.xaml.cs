/*
 * Defines the nested helpers of the boundary panel plus the row, column and prompt types used by
 * the view manager grid. ManageTypesDialog lists user-defined type names with their stored point
 * counts and, on Remove, copies the checked names into TypesToRemove. FixtureDeviceFilter limits
 * interactive picks to family instances in three fixture and device categories. The two external
 * event handlers forward Revit's Execute callback to panel methods so those steps run in Revit's
 * API context. VmViewRow derives a pending state from its flags and value lists and raises change
 * notifications so the grid can redraw its status column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// Connect by boundary panel code-behind.
    /// </summary>
    public partial class ConnectByBoundaryPanel : System.Windows.Controls.UserControl
    {
        // ─── "Manage types" popup ─────────────────────────────────────────────
        /// <summary>
        /// Small checkbox list dialog for selecting which user-defined line
        /// types to remove.
        /// </summary>
        private class ManageTypesDialog : System.Windows.Window
        {
            /// <summary>
            /// Filled only by the Remove click, so it stays empty after Cancel; read it only when
            /// ShowDialog returns true. Duplicate names in the input list produce duplicate entries
            /// here if both are checked.
            /// </summary>
            public List<string> TypesToRemove { get; } = new List<string>();

            // Dark theme colours
            static readonly System.Windows.Media.SolidColorBrush DkBg =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E));
            static readonly System.Windows.Media.SolidColorBrush DkSurface =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2D, 0x2D, 0x2D));
            static readonly System.Windows.Media.SolidColorBrush DkText =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0xDC, 0xDC));
            static readonly System.Windows.Media.SolidColorBrush DkBorder =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x46, 0x46, 0x46));
            static readonly System.Windows.Media.SolidColorBrush DkRed =
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x50, 0x50));

            /// <summary>
            /// Holds one checkbox per type name in input order; the select-all, select-none and
            /// remove handlers all walk this list.
            /// </summary>
            private readonly List<System.Windows.Controls.CheckBox> _checkBoxes =
                new List<System.Windows.Controls.CheckBox>();

            public ManageTypesDialog(List<string> typeNames)
            {
                Title = "Wiring Pro — Manage Types";
                Width = 340;
                // The width is fixed and the height follows the content, while the scroll viewer's
                // 320 cap keeps long lists from growing the window.
                SizeToContent = System.Windows.SizeToContent.Height;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                Background = DkBg;

                var panel = new System.Windows.Controls.StackPanel();
                panel.Margin = new System.Windows.Thickness(12);

                var heading = new System.Windows.Controls.TextBlock
                {
                    Text = "Select types to remove:",
                    Foreground = DkText,
                    FontSize = 12,
                    Margin = new System.Windows.Thickness(0, 0, 0, 8)
                };
                panel.Children.Add(heading);

                var scroll = new System.Windows.Controls.ScrollViewer
                {
                    MaxHeight = 320,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    Margin = new System.Windows.Thickness(0, 0, 0, 10)
                };

                var listPanel = new System.Windows.Controls.StackPanel();
                foreach (var name in typeNames)
                {
                    // A missing point list counts as zero. For example, a name with 3 stored
                    // points gives "Name  (3 pts)", and a name with 1 point gives "(1 pt)".
                    int pointCount = CustomPointsStore.GetPoints(name)?.Count ?? 0;
                    string label = name + $"  ({pointCount} pt" + (pointCount == 1 ? "" : "s") + ")";

                    // Tag keeps the raw type name, so removal uses the name rather than the label
                    // with its point count.
                    var cb = new System.Windows.Controls.CheckBox
                    {
                        Content = label,
                        Foreground = DkText,
                        Margin = new System.Windows.Thickness(0, 3, 0, 3),
                        Tag = name
                    };
                    _checkBoxes.Add(cb);
                    listPanel.Children.Add(cb);
                }
                scroll.Content = listPanel;
                panel.Children.Add(scroll);

                // Select all / none row
                var selRow = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new System.Windows.Thickness(0, 0, 0, 10)
                };
                var btnAll = MakeSmallBtn("Select All");
                var btnNone = MakeSmallBtn("Select None");
                // These toggle only the checkboxes and close nothing; the selection is read when
                // Remove is clicked.
                btnAll.Click += (s, e) => _checkBoxes.ForEach(c => c.IsChecked = true);
                btnNone.Click += (s, e) => _checkBoxes.ForEach(c => c.IsChecked = false);
                selRow.Children.Add(btnAll);
                selRow.Children.Add(new System.Windows.Controls.Border { Width = 8 });
                selRow.Children.Add(btnNone);
                panel.Children.Add(selRow);

                // OK / Cancel row
                var btnRow = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };

                var btnRemove = new System.Windows.Controls.Button
                {
                    Content = "🗑 Remove Selected",
                    Height = 28,
                    FontSize = 11,
                    Padding = new System.Windows.Thickness(10, 0, 10, 0),
                    Background = DkSurface,
                    Foreground = DkRed,
                    BorderBrush = DkBorder,
                    BorderThickness = new System.Windows.Thickness(1),
                    Margin = new System.Windows.Thickness(0, 0, 8, 0)
                };

                var btnCancel = new System.Windows.Controls.Button
                {
                    Content = "Cancel",
                    Height = 28,
                    FontSize = 11,
                    Padding = new System.Windows.Thickness(10, 0, 10, 0),
                    Background = DkSurface,
                    Foreground = DkText,
                    BorderBrush = DkBorder,
                    BorderThickness = new System.Windows.Thickness(1)
                };

                btnRemove.Click += (s, e) =>
                {
                    // IsChecked is nullable, so the comparison with true skips both unchecked and
                    // indeterminate boxes.
                    foreach (var cb in _checkBoxes)
                        if (cb.IsChecked == true)
                            TypesToRemove.Add(cb.Tag as string);
                    // Setting DialogResult on a modal window closes it and makes ShowDialog return
                    // this value.
                    DialogResult = true;
                };
                btnCancel.Click += (s, e) => DialogResult = false;

                btnRow.Children.Add(btnRemove);
                btnRow.Children.Add(btnCancel);
                panel.Children.Add(btnRow);

                Content = Util.WrapWithLogo(panel, true);
            }

            /// <summary>
            /// Builds the smaller button used for the select-all and select-none row, in the same
            /// dark colours as the larger buttons.
            /// </summary>
            private static System.Windows.Controls.Button MakeSmallBtn(string label)
            {
                return new System.Windows.Controls.Button
                {
                    Content = label,
                    Height = 22,
                    FontSize = 10,
                    Padding = new System.Windows.Thickness(6, 0, 6, 0),
                    Background = DkSurface,
                    Foreground = DkText,
                    BorderBrush = DkBorder,
                    BorderThickness = new System.Windows.Thickness(1)
                };
            }
        }

        // ─── Shift+click crosshair fixture/device filter ────────────────────

        private class FixtureDeviceFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            /// <summary>
            /// Only these categories pass the pick filter, so picks are limited to electrical
            /// fixtures, electrical devices and plumbing fixtures.
            /// </summary>
            private static readonly BuiltInCategory[] _allowed =
            {
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_ElectricalDevices,
                BuiltInCategory.OST_PlumbingFixtures,
            };

            /// <summary>
            /// A set copy of the array gives constant-time membership checks on every hover during
            /// picking.
            /// </summary>
            private static readonly System.Collections.Generic.HashSet<BuiltInCategory>
                _allowedSet = new System.Collections.Generic.HashSet<BuiltInCategory>(_allowed);

            public bool AllowElement(Element elem)
            {
                // Elements without a category are rejected before the category id is read.
                if (elem?.Category == null) return false;
                // A non-family element is rejected even if its category is one of the allowed
                // ones.
                if (!(elem is FamilyInstance)) return false;
                // The category id value is cast to the enum; ids that match no allowed entry
                // simply fail the set lookup.
                var cat = (BuiltInCategory)elem.Category.Id.Value;
                return _allowedSet.Contains(cat);
            }
            /// <summary>
            /// Rejecting every reference means only whole elements can be picked, never faces or
            /// edges.
            /// </summary>
            public bool AllowReference(Autodesk.Revit.DB.Reference reference, XYZ position) => false;
        }

        // ─── External event handlers ─────────────────────────────────────────

        private class DefineCustomPointHandler : IExternalEventHandler
        {
            /// <summary>
            /// The owning panel, whose method runs each time Revit raises this handler's external
            /// event.
            /// </summary>
            private readonly ConnectByBoundaryPanel _panel;
            public DefineCustomPointHandler(ConnectByBoundaryPanel panel) { _panel = panel; }
            /// <summary>
            /// Revit calls Execute in its API context, so the panel method can use the document
            /// there and not from the WPF thread.
            /// </summary>
            public void Execute(UIApplication app) => _panel.OnDefineCustomPoint();
            public string GetName() => "WiringPro_DefineCustomPoint";
        }

        /// <summary>
        /// External event handler that runs the Set UCS step on Revit's thread.
        /// </summary>
        private class SetUcsHandler : IExternalEventHandler
        {
            private readonly ConnectByBoundaryPanel _panel;
            public SetUcsHandler(ConnectByBoundaryPanel panel) { _panel = panel; }
            /// <summary>
            /// Forwards to the panel's Set UCS step in the same way as the custom point handler.
            /// </summary>
            public void Execute(UIApplication app) => _panel.OnSetUcs();
            public string GetName() => "WiringPro_SetUcs";
        }
    }

    /// <summary>
    /// Row model for the view manager grid.
    /// </summary>
    internal class VmViewRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _checked;
        private string _viewName;
        /// <summary>
        /// Vals and Orig must stay index-aligned, because IsModified compares them position by
        /// position.
        /// </summary>
        public List<string> Vals { get; set; } = new List<string>();  // current column values, visible order
        public List<string> Orig { get; set; } = new List<string>();  // snapshot, visible order
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// This is a plain delegate field, invoked after PropertyChanged whenever IsChecked really
        /// changes.
        /// </summary>
        public System.Action CheckedChanged;

        public bool IsChecked
        {
            get => _checked;
            // The equality guard stops redundant notifications and keeps CheckedChanged from
            // firing when the value is set to what it already is.
            set { if (_checked == value) return; _checked = value; OnPc(nameof(IsChecked)); CheckedChanged?.Invoke(); }
        }

        /// <summary>
        /// The Id is invalid for rows that are still pending creation.
        /// </summary>
        public ElementId Id { get; set; }           // view's real ElementId (invalid if IsNew)
        public ElementId SourceId { get; set; }     // source view cloned from (invalid if not IsNew)
        public string OrigName { get; set; }
        public string ViewName
        {
            get => _viewName;
            // A rename also calls Refresh, because IsModified compares _viewName with OrigName and
            // the status can change.
            set { if (_viewName == value) return; _viewName = value; OnPc(nameof(ViewName)); Refresh(); }
        }
        public string ViewType { get; set; }
        public string Template { get; set; }
        public string Scale { get; set; }
        public string OnSheet { get; set; }
        public bool IsNew { get; set; }             // pending creation
        public bool IsDeleted { get; set; }         // pending deletion
        public ViewDuplicateOption DupOption { get; set; }

        public bool IsModified
        {
            get
            {
                // New and deleted rows never report as modified, so their State comes from the
                // flags alone.
                if (IsNew || IsDeleted) return false;
                // string.Equals treats null and "" as different, so a null OrigName against an
                // empty name counts as a change.
                if (!string.Equals(_viewName, OrigName)) return true;
                // Only the overlapping prefix is compared. For example, with 3 Vals and 2 Orig
                // entries, only indices 0 and 1 are checked and the third value is ignored.
                int n = Math.Min(Vals.Count, Orig.Count);
                for (int i = 0; i < n; i++) if (!string.Equals(Vals[i], Orig[i])) return true;
                return false;
            }
        }

        /// <summary>
        /// Deletion takes precedence over creation, and creation over modification. For example, a
        /// row that is both IsNew and IsDeleted reports "ToDelete".
        /// </summary>
        public string State => IsDeleted ? "ToDelete" : IsNew ? "ToCreate" : IsModified ? "Modified" : "Unmodified";
        public string StatusGlyph => State switch
        {
            "ToDelete" => "✕",
            "ToCreate" => "＋",
            "Modified" => "✎",
            _ => "✓"
        };

        /// <summary>
        /// Vals, IsNew and IsDeleted raise no notifications of their own, so callers must call
        /// Refresh after changing them to update State and StatusGlyph.
        /// </summary>
        public void Refresh()
        {
            OnPc(nameof(State));
            OnPc(nameof(StatusGlyph));
        }

        private void OnPc(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Describes one parameter column; ReadOnly is always the inverse of Editable.
    /// </summary>
    internal class VmParamMeta
    {
        public string Name;
        public bool Editable;
        public bool IsBool;
        public bool ReadOnly => !Editable;
    }

    /// <summary>
    /// A modal dialog that asks for one line of text with a default value, returned through
    /// DialogResult and Value.
    /// </summary>
    internal class VmNamePrompt : System.Windows.Window
    {
        private System.Windows.Controls.TextBox _tb;
        /// <summary>
        /// Text is trimmed and null counts as empty, so whitespace-only input yields "".
        /// </summary>
        public string Value => (_tb.Text ?? "").Trim();
        public VmNamePrompt(string title, string label, string def)
        {
            Title = title;
            Width = 380; Height = 176;
            Background = Util.Rgb(28, 28, 28);
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                Foreground = Util.Rgb(220, 220, 220),
                FontSize = 12,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            });
            // A null default shows as an empty box.
            _tb = new System.Windows.Controls.TextBox
            {
                Text = def ?? "",
                Height = 26,
                Background = Util.Rgb(50, 50, 50),
                Foreground = Util.Rgb(220, 220, 220),
                CaretBrush = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(60, 60, 60),
                BorderThickness = new System.Windows.Thickness(1),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new System.Windows.Thickness(6, 0, 6, 0)
            };
            panel.Children.Add(_tb);
            var btnRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 16, 0, 0)
            };
            var ok = new System.Windows.Controls.Button
            {
                Template = SgUi.DarkBtnTemplate(),
                FocusVisualStyle = null,
                Content = "OK",
                Width = 80, Height = 28,
                Background = Util.Rgb(0, 120, 215),
                Foreground = Util.Rgb(220, 220, 220),
                BorderThickness = new System.Windows.Thickness(0),
                FontSize = 11
            };
            var cancel = new System.Windows.Controls.Button
            {
                Template = SgUi.DarkBtnTemplate(),
                FocusVisualStyle = null,
                Content = "Cancel",
                Width = 70, Height = 28,
                Background = Util.Rgb(38, 38, 38),
                Foreground = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(60, 60, 60),
                BorderThickness = new System.Windows.Thickness(1),
                FontSize = 11,
                Margin = new System.Windows.Thickness(6, 0, 0, 0)
            };
            // OK does no validation, so the caller must check Value for an empty result.
            ok.Click += (s, e) => { DialogResult = true; };
            cancel.Click += (s, e) => { DialogResult = false; };
            btnRow.Children.Add(ok); btnRow.Children.Add(cancel);
            panel.Children.Add(btnRow);
            Content = Util.WrapWithLogo(panel, true);
            // Selecting the text once the window has loaded lets typing replace the default
            // straight away.
            Loaded += (s, e) => { _tb.Focus(); _tb.SelectAll(); };
        }
    }
}
