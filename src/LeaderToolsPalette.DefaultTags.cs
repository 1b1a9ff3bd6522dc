/*
 * Holds the default-tag settings of a Revit palette window and builds several of its option rows.
 * Each default-tag entry maps a model category name to a tag family and type. PopulateDtRowTypes
 * fills a row's type list from the chosen family and preselects the saved type. SaveDtRowState
 * writes the row's choice into _defaultTagEntries and rewrites the settings file on every call.
 * The file keeps names only, so entries loaded from it have null ids until ResolveDtTypeId finds
 * the type by name and caches its ids. The row builders store their controls and toggle flags in
 * fields that other code reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CategoryLocationOffsets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace DRABEBEX
{
    public partial class LeaderToolsPalette : Window
    {
        // -- PopulateDtRowTypes -----------------------------------------------
        private void PopulateDtRowTypes(Document doc, DtRow row)
        {
            // Index 0 is always the "— None —" item with a null Tag, so the later type search
            // starts at index 1.
            row.TypeCombo.Items.Clear();
            row.TypeCombo.Items.Add(new ComboBoxItem
            {
                Content    = "— None —",
                Tag        = null,
                Background = C_INPUT,
                Foreground = C_SUB,
                FontSize   = 9
            });

            // The family combo's selected item carries the family ElementId in its Tag. No family,
            // or the None item, leaves only the None choice selected.
            var sampleFamItem = row.FamilyCombo.SelectedItem as ComboBoxItem;
            var sampleFamId   = sampleFamItem?.Tag as ElementId;
            if (sampleFamId == null || sampleFamId == ElementId.InvalidElementId)
            {
                row.TypeCombo.SelectedIndex = 0;
                return;
            }

            var fam = doc.GetElement(sampleFamId) as Family;
            if (fam == null)
            {
                row.TypeCombo.SelectedIndex = 0;
                return;
            }

            // The saved entry is found by a case-insensitive match on the row's category name. Its
            // TypeName decides which type is preselected below.
            var matchType = _defaultTagEntries
                .FirstOrDefault(e => string.Equals(e.CategoryName, row.ModelCatName,
                                                   StringComparison.OrdinalIgnoreCase));

            // Symbols that fail to resolve are dropped and the rest are sorted by name. Each Tag
            // holds the symbol id, which SaveDtRowState reads back as TypeId.
            foreach (var fsid in fam.GetFamilySymbolIds()
                         .Select(id => doc.GetElement(id) as FamilySymbol)
                         .Where(fs => fs != null)
                         .OrderBy(fs => fs.Name))
            {
                row.TypeCombo.Items.Add(new ComboBoxItem
                {
                    Content    = fsid.Name,
                    Tag        = fsid.Id,
                    Background = C_INPUT,
                    Foreground = C_TEXT,
                    FontSize   = 9
                });
            }

            // For example, with types "A" and "B" and a saved TypeName of "b", the items are None,
            // A, B, and the case-insensitive match selects index 2.
            if (matchType != null && !string.IsNullOrEmpty(matchType.TypeName))
            {
                for (int i = 1; i < row.TypeCombo.Items.Count; i++)
                    if (string.Equals((row.TypeCombo.Items[i] as ComboBoxItem)?.Content?.ToString(),
                                      matchType.TypeName, StringComparison.OrdinalIgnoreCase))
                    { row.TypeCombo.SelectedIndex = i; return; }
            }
            // With no saved match, the first real type is selected. If the family has no types,
            // the selection falls back to None.
            row.TypeCombo.SelectedIndex = row.TypeCombo.Items.Count > 1 ? 1 : 0;
        }

        private void SaveDtRowState(DtRow row)
        {
            // While _dtSuppressSave is set, no entry changes and no file write happen, so combo
            // changes made under the flag leave stored choices untouched.
            if (_dtSuppressSave) return;
            var famItem  = row.FamilyCombo.SelectedItem as ComboBoxItem;
            var typeItem = row.TypeCombo.SelectedItem as ComboBoxItem;
            string famName  = famItem?.Content?.ToString()  ?? "";
            string typeName = typeItem?.Content?.ToString() ?? "";

            // An entry is only kept when both the family and the type are real selections. Picking
            // None in either combo, or having nothing selected, counts as disabled.
            bool enabled = famName != "— None —" && typeName != "— None —"
                           && !string.IsNullOrEmpty(famName) && !string.IsNullOrEmpty(typeName);

            // Entries are keyed by category name, compared case-insensitively. This gives at most
            // one entry per category as long as every change goes through this method.
            var existing = _defaultTagEntries
                .FirstOrDefault(e => string.Equals(e.CategoryName, row.ModelCatName,
                                                   StringComparison.OrdinalIgnoreCase));

            if (enabled)
            {
                if (existing != null)
                {
                    existing.FamilyName = famName;
                    existing.TypeName   = typeName;
                    existing.FamilyId   = famItem?.Tag as ElementId;
                    existing.TypeId     = typeItem?.Tag as ElementId;
                }
                else
                {
                    // A new entry takes the ids from the combo item Tags, so entries made here
                    // skip the name search in ResolveDtTypeId.
                    _defaultTagEntries.Add(new DefaultTagEntry
                    {
                        CategoryName = row.ModelCatName,
                        FamilyName   = famName,
                        TypeName     = typeName,
                        FamilyId     = famItem?.Tag as ElementId,
                        TypeId       = typeItem?.Tag as ElementId
                    });
                }
            }
            else if (existing != null)
            {
                // Disabling a row deletes its entry, so that category has no default tag
                // afterwards.
                _defaultTagEntries.Remove(existing);
            }

            // The whole list is written out again after every change, including removals.
            SaveDefaultTagSettings();
        }

        private Document GetDtDoc()
        {
            // Reads the non-public instance field "_uiApp" of LeaderToolsHandler from _handler by
            // reflection. The result is null if the field is missing, its value is not a
            // UIApplication, or no document is active.
            var uiAppField = typeof(LeaderToolsHandler).GetField("_uiApp",
                BindingFlags.NonPublic | BindingFlags.Instance);
            return (uiAppField?.GetValue(_handler) as UIApplication)?.ActiveUIDocument?.Document;
        }

        private void RefreshDtListPanel()
        {
        }



        // ========================================================================
        //  PERSISTENCE
        // ========================================================================

        private void SaveDefaultTagSettings()
        {
            try
            {
                // Writes a JSON array by hand with only Cat, Fam and Type per entry. FamilyId and
                // TypeId are not stored, so they must be resolved again after loading.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[");
                for (int i = 0; i < _defaultTagEntries.Count; i++)
                {
                    var e = _defaultTagEntries[i];
                    sb.Append("  {");
                    sb.Append($"\"Cat\":\"{Esc(e.CategoryName)}\",");
                    sb.Append($"\"Fam\":\"{Esc(e.FamilyName)}\",");
                    sb.Append($"\"Type\":\"{Esc(e.TypeName)}\"");
                    sb.Append("}");
                    // A comma follows every object except the last, so the output stays a valid
                    // JSON array. An empty list gives just the brackets.
                    if (i < _defaultTagEntries.Count - 1) sb.AppendLine(",");
                    else sb.AppendLine();
                }
                sb.AppendLine("]");
                // Creates the target folder first, because WriteAllText fails when the folder does
                // not exist. Any I/O error is swallowed and the settings are not saved.
                Directory.CreateDirectory(Path.GetDirectoryName(_defaultTagStorePath));
                File.WriteAllText(_defaultTagStorePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added for a quote would be doubled again. Example: a"b becomes a\"b, and a\b becomes
        /// a\\b.
        /// </summary>
        private static string Esc(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        private void LoadDefaultTagSettings()
        {
            // The list is cleared first, so a missing or unreadable file leaves no defaults. An
            // exception partway through keeps only the entries added before it.
            _defaultTagEntries.Clear();
            try
            {
                if (!File.Exists(_defaultTagStorePath)) return;
                string json = File.ReadAllText(_defaultTagStorePath, System.Text.Encoding.UTF8);
                int pos = 0;
                while (pos < json.Length)
                {
                    // Each {...} block is parsed on its own by searching for keys, so key order
                    // and whitespace do not matter. The array brackets are never parsed.
                    int open = json.IndexOf('{', pos);
                    if (open < 0) break;
                    int close = json.IndexOf('}', open);
                    if (close < 0) break;
                    string block = json.Substring(open + 1, close - open - 1);
                    string cat = ExtractJsonString(block, "Cat");
                    string fam = ExtractJsonString(block, "Fam");
                    string typ = ExtractJsonString(block, "Type");
                    // Blocks without a category name are skipped. A missing or empty Fam or Type
                    // becomes "", and the ids stay null for ResolveDtTypeId to fill in.
                    if (!string.IsNullOrEmpty(cat))
                        _defaultTagEntries.Add(new DefaultTagEntry
                        {
                            CategoryName = cat,
                            FamilyName = fam ?? "",
                            TypeName = typ ?? ""
                        });
                    // Scanning resumes after the closing brace, which stops the loop once no
                    // further '{' is found.
                    pos = close + 1;
                }
            }
            catch { }
        }

        private static string ExtractJsonString(string json, string key)
        {
            // Only string values written as "key":"value", with no space around the colon, are
            // found, which matches what SaveDefaultTagSettings writes.
            string search = "\"" + key + "\":\"";
            int start = json.IndexOf(search, StringComparison.Ordinal);
            if (start < 0) return null;
            start += search.Length;
            int end = start;
            while (end < json.Length)
            {
                // A backslash skips itself and the next character, so an escaped quote does not
                // end the value. Example: in "Fam":"a\"b" the scan stops at the final quote and
                // returns a"b.
                if (json[end] == '\\') { end += 2; continue; }
                if (json[end] == '"') break;
                end++;
            }
            // An empty value ("") returns null, just like a missing key. The loader then treats a
            // null Cat as no entry.
            if (end <= start) return null;
            return json.Substring(start, end - start)
                       .Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>Returns the DefaultTagEntry for the category of the given element, or null.</summary>
        private DefaultTagEntry GetDtEntryForElement(Document doc, Element el)
        {
            if (el?.Category == null) return null;
            // Matches the element's category name against the stored CategoryName, ignoring case.
            // Elements without a category get no entry.
            string catName = el.Category.Name ?? "";
            return _defaultTagEntries.FirstOrDefault(e =>
                string.Equals(e.CategoryName, catName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Resolves the ElementId of the type for a DT entry, scanning the doc if needed.</summary>
        private ElementId ResolveDtTypeId(Document doc, DefaultTagEntry entry)
        {
            if (entry == null) return null;
            // A stored id is returned without checking the document. Ids come from the row combos
            // or from an earlier name search.
            if (entry.TypeId != null && entry.TypeId != ElementId.InvalidElementId)
                return entry.TypeId;
            // Fall back to name-based search
            var sym = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(fs =>
                    string.Equals(fs.Family?.Name, entry.FamilyName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(fs.Name, entry.TypeName, StringComparison.OrdinalIgnoreCase));
            // Caches the first symbol whose family name and type name both match, ignoring case,
            // so later calls skip the collector scan. With no match, the entry's unchanged TypeId
            // is returned, which is null for entries loaded from the file.
            if (sym != null) { entry.TypeId = sym.Id; entry.FamilyId = sym.Family?.Id; }
            return entry.TypeId;
        }

        // ========================================================================
        //  LABEL ROW HELPERS
        // ========================================================================

        private TextBlock SectLabel(string text) =>
            new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = C_SUB, Margin = new Thickness(0, 0, 0, 6)
            };

        /// <summary>
        /// Builds a label and input in two columns and returns the TextBox through the out
        /// parameter, so the caller can keep it in a field.
        /// </summary>
        private Grid Row(string label, out TextBox tb, string def)
        {
            var g = TwoColGrid();
            g.Children.Add(Lbl(label));
            var t = InputBox(def);
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            tb = t;
            return g;
        }
        private Grid VertOffsetRow()
        {
            // Three columns: the label stretches, the input is 75 wide, and the direction button
            // sizes to its content.
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            g.Children.Add(Lbl("Vert Offset (mm)"));

            // The initial text comes from the "Tag_VertOffset" user setting. The value is read
            // later from _tbVertOff.
            var tb = InputBox(DrabebexUserSettings.GetString("Tag_VertOffset"));
            Grid.SetColumn(tb, 1);
            g.Children.Add(tb);
            _tbVertOff = tb;

            // _vertDirTop starts as true to match the "Top" label. Each click flips the flag and
            // relabels the button, which keeps its active colours in both states.
            _btnVertDir = DirToggleBtn("Top");
            _vertDirTop = true;
            _btnVertDir.Click += (s, e) =>
            {
                _vertDirTop = !_vertDirTop;
                ApplyDirBtnStyle(_btnVertDir, _vertDirTop ? "Top" : "Bottom", true);
            };
            ApplyDirBtnStyle(_btnVertDir, "Top", true);
            Grid.SetColumn(_btnVertDir, 2);
            g.Children.Add(_btnVertDir);

            return g;
        }

        private Grid HorizOffsetRow()
        {
            // Same layout as VertOffsetRow, but for the horizontal offset and a Right/Left
            // direction.
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            g.Children.Add(Lbl("Horiz Offset (mm)"));

            var tb = InputBox(DrabebexUserSettings.GetString("Tag_HorizOffset"));
            Grid.SetColumn(tb, 1);
            g.Children.Add(tb);
            _tbHorizOff = tb;

            // _horizDirRight starts as true to match "Right". Each click swaps between Right and
            // Left and updates the flag.
            _btnHorizDir = DirToggleBtn("Right");
            _horizDirRight = true;
            _btnHorizDir.Click += (s, e) =>
            {
                _horizDirRight = !_horizDirRight;
                ApplyDirBtnStyle(_btnHorizDir, _horizDirRight ? "Right" : "Left", true);
            };
            ApplyDirBtnStyle(_btnHorizDir, "Right", true);
            Grid.SetColumn(_btnHorizDir, 2);
            g.Children.Add(_btnHorizDir);

            return g;
        }

        /// <summary>Creates a small toggle button — caller attaches Click handler.</summary>
        private Button DirToggleBtn(string initialLabel)
        {
            // Only size, font and cursor are set here. Colours and the current label come from
            // ApplyDirBtnStyle.
            var btn = new Button
            {
                Content         = initialLabel,
                Width           = 58,
                Height          = 22,
                FontSize        = 10,
                Margin          = new Thickness(4, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            return btn;
        }

        private void ApplyDirBtnStyle(Button btn, string label, bool active)
        {
            btn.Content    = label;
            // Active buttons get the highlight background with white text, inactive ones the plain
            // colours. Every call in this file passes true.
            btn.Background = active ? C_BTN_HO : C_BTN;
            btn.Foreground = active ? System.Windows.Media.Brushes.White : C_TEXT;
        }



        // ========================================================================
        //  DT MODE + STYLE ROWS
        // ========================================================================

        private static Style MakeDarkComboItemStyle()
        {
            // The items get dark grey by default and a blue highlight with white text on hover or
            // selection. Both triggers set the same values, so an item that is hovered and
            // selected looks the same as either alone.
            var normalBg   = Util.Rgb(30, 30, 30);
            var hoverBg    = Util.Rgb(0, 100, 200);
            var normalFg   = Util.Rgb(220, 220, 220);

            var style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(ComboBoxItem.BackgroundProperty, normalBg));
            style.Setters.Add(new Setter(ComboBoxItem.ForegroundProperty, normalFg));
            style.Setters.Add(new Setter(ComboBoxItem.PaddingProperty, new Thickness(4, 2, 4, 2)));

            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(ComboBoxItem.BackgroundProperty, hoverBg));
            hoverTrigger.Setters.Add(new Setter(ComboBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Triggers.Add(hoverTrigger);

            var selectedTrigger = new Trigger { Property = ComboBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(ComboBoxItem.BackgroundProperty, hoverBg));
            selectedTrigger.Setters.Add(new Setter(ComboBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Triggers.Add(selectedTrigger);

            return style;
        }

        private StackPanel LeaderAngleRow()
        {
            var outer = new StackPanel();
            // Add Leader row: label "Add Leader", value Yes/No toggle
            var addLeaderGrid = TwoColGrid();
            addLeaderGrid.Children.Add(Lbl("Add Leader"));
            var addLeaderPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The hidden CheckBox holds the Add Leader state for other code. The Yes/No buttons
            // only drive it through SetLeaderToggle.
            _cbAddLeader = new CheckBox { IsChecked = true, Visibility = Visibility.Collapsed };
            var btnYes = new Button
            {
                Content         = "Yes", Width = 40, Height = 22, FontSize = 10,
                Margin          = new Thickness(0, 0, 3, 0),
                Background      = C_BTN_HO, Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                Tag             = true
            };
            var btnNo = new Button
            {
                Content         = "No", Width = 40, Height = 22, FontSize = 10,
                Background      = C_BTN, Foreground = C_TEXT,
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
                Tag             = false
            };
            // Sets the hidden checkbox and gives exactly one of the two buttons the highlight, so
            // the pair acts as a two-way switch.
            void SetLeaderToggle(bool value)
            {
                _cbAddLeader.IsChecked = value;
                btnYes.Background = value ? C_BTN_HO : C_BTN;
                btnYes.Foreground = value ? System.Windows.Media.Brushes.White : C_TEXT;
                btnNo.Background  = value ? C_BTN : C_BTN_HO;
                btnNo.Foreground  = value ? C_TEXT : System.Windows.Media.Brushes.White;
            }
            btnYes.Click += (s, e) => SetLeaderToggle(true);
            btnNo.Click  += (s, e) => SetLeaderToggle(false);
            // Calling it once at build time makes the checkbox and both buttons agree on Yes from
            // the start.
            SetLeaderToggle(true);
            addLeaderPanel.Children.Add(btnYes);
            addLeaderPanel.Children.Add(btnNo);
            Grid.SetColumn(addLeaderPanel, 1);
            addLeaderGrid.Children.Add(addLeaderPanel);
            outer.Children.Add(addLeaderGrid);
            // Leader Angle row with degree symbol
            var angleG = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            angleG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The angle input is 60 wide, narrower than the offset rows, to leave room for the
            // degree label in the third column.
            angleG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            angleG.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            angleG.Children.Add(Lbl("Leader Angle"));
            // The initial angle text comes from the "Tag_LeaderAngle" user setting and is read
            // later through _tbAngle.
            var tbAngle = InputBox(DrabebexUserSettings.GetString("Tag_LeaderAngle"));
            Grid.SetColumn(tbAngle, 1);
            angleG.Children.Add(tbAngle);
            _tbAngle = tbAngle;
            var degreeLabel = new TextBlock
            {
                Text = " °", FontSize = 10, Foreground = C_SUB,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(degreeLabel, 2);
            angleG.Children.Add(degreeLabel);
            outer.Children.Add(angleG);
            return outer;
        }

        // ========================================================================
        //  STAGE 2 — Start Position (Stage 2)
        // ========================================================================

        private Grid StartPositionRow()
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            g.Children.Add(Lbl("Start Position"));

            // Container for toggle button + action button + status label
            var posPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // ── Toggle button: "Pick Point" (default) or "Existing Tag" ──────
            // DirToggleBtn returns fixed width=58; override for this wider button.
            _btnStartMode = DirToggleBtn("Pick Point");
            _btnStartMode.Width   = GridLength.Auto.Value;
            // A NaN width makes the WPF button size to its content, so "Existing Tag" fits, with
            // padding added on each side.
            _btnStartMode.Width   = double.NaN;
            _btnStartMode.Padding = new Thickness(8, 0, 8, 0);
            _startModePickPoint   = true;
            ApplyDirBtnStyle(_btnStartMode, "Pick Point", true);
            // Switching modes clears _pickPoint, _tagCounter and the status text, so a start
            // position taken in one mode is not reused in the other. _pickLabel is created further
            // down but before any click can run.
            _btnStartMode.Click += (s, e) =>
            {
                _startModePickPoint = !_startModePickPoint;
                _pickPoint          = null;
                _tagCounter         = 0;
                _pickLabel.Text     = "";
                _pickLabel.Foreground = C_SUB;
                ApplyDirBtnStyle(_btnStartMode,
                    _startModePickPoint ? "Pick Point" : "Existing Tag", true);
            };
            posPanel.Children.Add(_btnStartMode);

            // ── Acquire button (▶) ────────────────────────────────────────────
            var acquireBtn = SmallBtn("▶");
            acquireBtn.Margin  = new Thickness(4, 0, 0, 0);
            acquireBtn.ToolTip = "Acquire start position";
            // The ▶ button calls DoAcquireStart, which gets the start position for the mode
            // currently chosen.
            acquireBtn.Click  += (s, e) => DoAcquireStart();
            posPanel.Children.Add(acquireBtn);

            // The status label starts empty in the muted colour. The mode toggle resets it to this
            // same state.
            _pickLabel = new TextBlock
            {
                Text = "", FontSize = 9, Foreground = C_SUB,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            posPanel.Children.Add(_pickLabel);

            Grid.SetColumn(posPanel, 1);
            g.Children.Add(posPanel);

            return g;
        }
    }
}
