/*
 * Builds the palette's comment page: a Quick Copy button and a manager for stored comments, each
 * with a numeric code, kept as a JSON array at _commentStorePath. BuildCommentPage reloads the
 * store first and then gives the ListView _storedComments as its ItemsSource, so the handlers only
 * change that list. Add, Edit, Remove and Import each write the whole list back through
 * SaveStoredComments. Choosing a row copies its text into the Active Comment box, which Add, Edit,
 * Remove and Apply all read. Apply and Quick Copy hide the window and pass a named request to
 * Fire, and Apply first stores the trimmed text on _handler.CmtActiveComment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace DRABEBEX
{
    // ╔════════════════════════════════════════════════════╗
    // ║            Comment Manager — Palette UI            ║
    // ╚════════════════════════════════════════════════════╝

    public partial class LeaderToolsPalette : Window
    {
        // ─────────────────────────────────────────────────────────────────────
        // BuildCommentPage
        // ─────────────────────────────────────────────────────────────────────

        private StackPanel BuildCommentPage()
        {
            // Loading comes before the ListView is bound, so each build shows the file's current
            // contents and resets _commentStoreUnreadable.
            LoadStoredComments();
            var panel = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };

            // ── Quick Copy section ───────────────────────────────────────────
            var qcSect = new Border
            {
                Background = C_SECT,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 10),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var qcInner = new StackPanel();
            qcInner.Children.Add(new TextBlock
            {
                Text = "Quick Copy Comment",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = C_TEXT,
                Margin = new Thickness(0, 0, 0, 6)
            });
            var qcBtn = new Button
            {
                Content = "Quick Copy",
                Height = 28,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = C_BTN_HO,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO,
                                                       System.Windows.Media.Brushes.White,
                                                       C_BTN_PR,
                                                       Util.Rgb(0, 130, 240))
            };
            // Quick Copy reads no input; it only hides the window and fires its request.
            qcBtn.Click += (s, e) => DoQuickCopy();
            qcInner.Children.Add(qcBtn);
            qcSect.Child = qcInner;
            panel.Children.Add(qcSect);

            // ── Comment Manager section ──────────────────────────────────────
            var cmSect = new Border
            {
                Background = C_SECT,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 10),
                Margin = new Thickness(0, 0, 0, 0)
            };
            var cmInner = new StackPanel();

            // Header
            cmInner.Children.Add(new TextBlock
            {
                Text = "Comment Manager",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = C_TEXT,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Active comment input
            cmInner.Children.Add(new TextBlock { Text = "Active Comment", FontSize = 9, Foreground = C_SUB, Margin = new Thickness(0, 0, 0, 2) });
            // The box is kept in a field because the selection handler writes it and the Add,
            // Edit, Remove and Apply handlers read it.
            _tbActiveComment = new TextBox
            {
                Height = 26,
                FontSize = 10,
                Background = C_INPUT,
                Foreground = C_TEXT,
                CaretBrush = C_TEXT,
                BorderBrush = C_BORDER,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            };
            cmInner.Children.Add(_tbActiveComment);

            var applyBtn = new Button
            {
                Content = "Apply",
                Height = 28,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = C_BTN_HO,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 8),
                Template = Util.MakeDarkButtonTemplate(C_BTN_HO,
                                                       System.Windows.Media.Brushes.White,
                                                       C_BTN_PR,
                                                       Util.Rgb(0, 130, 240))
            };
            // Apply uses whatever is in the box, whether it was typed or copied from a selected
            // row.
            applyBtn.Click += (s, e) => DoApplyComment();
            cmInner.Children.Add(applyBtn);

            // Dark list header
            cmInner.Children.Add(new TextBlock { Text = "Stored Comments", FontSize = 9, Foreground = C_SUB, Margin = new Thickness(0, 0, 0, 2) });

            // ListView with explicit dark styling
            _lvComments = new ListView
            {
                Height = 140,
                Background = C_INPUT,
                Foreground = C_TEXT,
                BorderBrush = C_BORDER,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 6),
                ItemsSource = _storedComments,
                SelectionMode = SelectionMode.Single,
            };
            var gridView = new GridView();
            // Each column calls MakeDarkHeaderStyle, so each gets its own Style instance; the
            // bindings read the Code and Comment properties of each StoredComment.
            gridView.Columns.Add(new GridViewColumn { Header = "Code", Width = 46, DisplayMemberBinding = new System.Windows.Data.Binding("Code"), HeaderContainerStyle = MakeDarkHeaderStyle() });
            gridView.Columns.Add(new GridViewColumn { Header = "Comment", Width = 270, DisplayMemberBinding = new System.Windows.Data.Binding("Comment"), HeaderContainerStyle = MakeDarkHeaderStyle() });
            _lvComments.View = gridView;
            _lvComments.ItemContainerStyle = MakeDarkListItemStyle();
            _lvComments.SelectionChanged += (s, e) =>
            {
                // Text is copied only when a StoredComment is selected; a cleared selection, such
                // as after Remove, leaves the box as it is.
                if (_lvComments.SelectedItem is StoredComment sc)
                    _tbActiveComment.Text = sc.Comment;
            };
            cmInner.Children.Add(_lvComments);

            // Add button
            var addPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
            var addBtn = CmtBtn("Add", 110);
            addBtn.Click += (s, e) => CmtAdd();
            addPanel.Children.Add(addBtn);
            cmInner.Children.Add(addPanel);

            // Import / Export row
            var ioPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            var importBtn = CmtBtn("Import", 140); importBtn.Margin = new Thickness(0, 0, 4, 0);
            importBtn.Click += (s, e) => CmtImport();
            var exportBtn = CmtBtn("Export", 140);
            exportBtn.Click += (s, e) => CmtExport();
            ioPanel.Children.Add(importBtn);
            ioPanel.Children.Add(exportBtn);
            cmInner.Children.Add(ioPanel);

            // Edit / Remove row
            var erPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0) };
            var editBtn = CmtBtn("Edit", 100); editBtn.Margin = new Thickness(0, 0, 4, 0);
            editBtn.Click += (s, e) => CmtEdit();
            var removeBtn = CmtBtn("Remove", 100);
            removeBtn.Click += (s, e) => CmtRemove();
            erPanel.Children.Add(editBtn);
            erPanel.Children.Add(removeBtn);
            cmInner.Children.Add(erPanel);

            cmSect.Child = cmInner;
            panel.Children.Add(cmSect);

            return panel;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Comment Manager helpers
        // ─────────────────────────────────────────────────────────────────────

        private Button CmtBtn(string label, double width)
        {
            // Shared factory for the manager's smaller buttons, with a fixed height of 24 and a
            // width chosen by the caller; callers attach the Click handlers and any margin.
            var btn = new Button
            {
                Content = label,
                Height = 24,
                Width = width,
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = C_BTN,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = Util.MakeDarkButtonTemplate(C_BTN,
                                                       System.Windows.Media.Brushes.White,
                                                       C_BTN_PR,
                                                       C_BTN_HO)
            };
            return btn;
        }

        private Style MakeDarkHeaderStyle()
        {
            var s = new Style(typeof(GridViewColumnHeader));
            // BackgroundProperty and the others used here resolve to the Control and UIElement
            // dependency properties, so these setters also work on GridViewColumnHeader.
            s.Setters.Add(new Setter(BackgroundProperty, Util.Rgb(36, 36, 36)));
            s.Setters.Add(new Setter(ForegroundProperty, C_TEXT));
            // The value must be a double literal because FontSize is a double property; a boxed
            // int would not match its type.
            s.Setters.Add(new Setter(FontSizeProperty, 10.0));
            s.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            s.Setters.Add(new Setter(BorderBrushProperty, C_DIV));
            s.Setters.Add(new Setter(PaddingProperty, new Thickness(4, 3, 4, 3)));
            return s;
        }

        private Style MakeDarkListItemStyle()
        {
            var s = new Style(typeof(ListViewItem));
            s.Setters.Add(new Setter(BackgroundProperty, C_INPUT));
            s.Setters.Add(new Setter(ForegroundProperty, C_TEXT));
            s.Setters.Add(new Setter(FontSizeProperty, 10.0));
            s.Setters.Add(new Setter(PaddingProperty, new Thickness(4, 2, 4, 2)));
            s.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
            // The hover trigger is added after the selection trigger, and later triggers win, so a
            // selected row under the mouse shows the hover grey.
            var selTrig = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selTrig.Setters.Add(new Setter(BackgroundProperty, Util.Rgb(0, 100, 200)));
            selTrig.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
            s.Triggers.Add(selTrig);
            var hovTrig = new Trigger { Property = IsMouseOverProperty, Value = true };
            hovTrig.Setters.Add(new Setter(BackgroundProperty, Util.Rgb(50, 50, 50)));
            s.Triggers.Add(hovTrig);
            return s;
        }

        private void CmtAdd()
        {
            // Null-conditionals make a missing box count as empty, and trimming means "  " is
            // rejected and "abc " is stored as "abc".
            var text = _tbActiveComment?.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            { DrabebexMsg.Task("Comment Manager", "Enter a comment in the Active Comment field first."); return; }

            // The duplicate check ignores case, so "Check span" blocks adding "check SPAN".
            if (_storedComments.Any(c => c.Comment.Equals(text, StringComparison.OrdinalIgnoreCase)))
            { DrabebexMsg.Task("Comment Manager", "That comment is already in the list."); return; }

            // The new code is the highest code plus one, not the count plus one: with codes 1, 2,
            // 5 the next is 6, but after removing 5 the next is 3, so only a top code can be
            // reused.
            int newCode = _storedComments.Count > 0 ? _storedComments.Max(c => c.Code) + 1 : 1;
            var sc = new StoredComment { Code = newCode, Comment = text };
            _storedComments.Add(sc);
            SaveStoredComments();

            // Select and scroll to new entry
            _lvComments.SelectedItem = sc;
            _lvComments.ScrollIntoView(sc);
            _tbActiveComment.Text = sc.Comment;
        }

        private void CmtEdit()
        {
            if (_lvComments?.SelectedItem is not StoredComment sc)
            { DrabebexMsg.Task("Comment Manager", "Select a comment to edit first."); return; }

            var newText = _tbActiveComment?.Text?.Trim();
            if (string.IsNullOrEmpty(newText))
            { DrabebexMsg.Task("Comment Manager", "Enter the new comment text in the Active Comment field."); return; }

            // The selected item is excluded from the check, so an edit that only changes case or
            // keeps the same text is accepted.
            if (_storedComments.Any(c => !ReferenceEquals(c, sc) && c.Comment.Equals(newText, StringComparison.OrdinalIgnoreCase)))
            { DrabebexMsg.Task("Comment Manager", "A comment with that text already exists."); return; }

            sc.Comment = newText;
            // Removing and reinserting the same object at the same index makes the collection
            // report a change, so the row shows the new text; the selection lost on removal is
            // then restored by index.
            int idx = _storedComments.IndexOf(sc);
            _storedComments.RemoveAt(idx);
            _storedComments.Insert(idx, sc);
            _lvComments.SelectedIndex = idx;
            SaveStoredComments();
        }

        private void CmtRemove()
        {
            if (_lvComments?.SelectedItem is not StoredComment sc)
            { DrabebexMsg.Task("Comment Manager", "Select a comment to remove first."); return; }

            var inputText = _tbActiveComment?.Text?.Trim();
            // The input is cleared only when it matches the removed comment, ignoring case, so
            // unrelated draft text survives the removal.
            bool clearInput = !string.IsNullOrEmpty(inputText) &&
                              inputText.Equals(sc.Comment, StringComparison.OrdinalIgnoreCase);

            _storedComments.Remove(sc);
            if (clearInput && _tbActiveComment != null) _tbActiveComment.Text = string.Empty;
            SaveStoredComments();
        }

        private void CmtImport()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Comments",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = ".json"
            };
            // A cancelled dialog returns before the list or the file is touched.
            if (dlg.ShowDialog() != true) return;
            try
            {
                var json = File.ReadAllText(dlg.FileName);
                var imported = ParseCommentJson(json);
                int added = 0;
                foreach (var sc in imported)
                {
                    // Blank entries are skipped, and codes in the file are ignored: each new entry
                    // gets the current highest code plus one, so two equal texts in one file add
                    // only the first.
                    if (string.IsNullOrWhiteSpace(sc.Comment)) continue;
                    var txt = sc.Comment.Trim();
                    bool exists = _storedComments.Any(c => c.Comment.Equals(txt, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                    {
                        int newCode = _storedComments.Count > 0 ? _storedComments.Max(c => c.Code) + 1 : 1;
                        _storedComments.Add(new StoredComment { Code = newCode, Comment = txt });
                        added++;
                    }
                }
                // A read or parse failure goes to the catch before any entry is added, so the list
                // is unchanged; the save runs even when nothing was added.
                SaveStoredComments();
                DrabebexMsg.Task("Import Comments", $"{added} comment(s) imported.");
            }
            catch (Exception ex)
            { DrabebexMsg.Task("Import Comments", "Failed to import: " + ex.Message); }
        }

        private void CmtExport()
        {
            // An empty list is refused before the dialog opens, so no file holding only "[]" is
            // written.
            if (_storedComments.Count == 0)
            { DrabebexMsg.Task("Export Comments", "No stored comments to export."); return; }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Comments",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = ".json",
                FileName = "drabebex_comments.json"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The serialization matches SaveStoredComments: each ToJson result joined by
                // commas inside one pair of brackets, in list order.
                var sb = new StringBuilder();
                sb.Append("[");
                for (int i = 0; i < _storedComments.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(_storedComments[i].ToJson());
                }
                sb.Append("]");
                // WriteAllText replaces an existing file at the chosen path rather than merging
                // into it.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                DrabebexMsg.Task("Export Comments", $"{_storedComments.Count} comment(s) exported to:\n{dlg.FileName}");
            }
            catch (Exception ex)
            { DrabebexMsg.Task("Export Comments", "Failed to export: " + ex.Message); }
        }

        /// <summary>
        /// Set when the store file exists but cannot be read or parsed; it blocks every save until
        /// the next LoadStoredComments resets it.
        /// </summary>
        private bool _commentStoreUnreadable;

        private void SaveStoredComments()
        {
            // While the flag is set, changes stay only in memory, so a file that could not be read
            // is not replaced with a partial list.
            if (_commentStoreUnreadable) return;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_commentStorePath);
                // Creates the parent folder on first save so the write below does not fail on a
                // missing directory.
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                sb.Append("[");
                for (int i = 0; i < _storedComments.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(_storedComments[i].ToJson());
                }
                sb.Append("]");
                // Any failure while writing is swallowed with no message; the in-memory list stays
                // as it is.
                System.IO.File.WriteAllText(_commentStorePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private void LoadStoredComments()
        {
            // Clearing the list in place keeps the same collection object that the ListView is
            // bound to.
            _storedComments.Clear();
            _commentStoreUnreadable = false;
            try
            {
                // The list was already cleared above. If the file is missing or reading it throws,
                // the page starts with an empty list instead of stale entries. After a failed read,
                // saving is held back so the existing file is not overwritten.
                if (!System.IO.File.Exists(_commentStorePath)) return;
                // Stored entries keep their codes as read and are not renumbered, so duplicate
                // codes in the file stay duplicates; null or blank entries are dropped.
                foreach (var sc in ParseCommentJson(System.IO.File.ReadAllText(_commentStorePath)))
                    if (sc != null && !string.IsNullOrWhiteSpace(sc.Comment)) _storedComments.Add(sc);
            }
            catch { _commentStoreUnreadable = true; }
        }

        private static List<StoredComment> ParseCommentJson(string json)
        {
            var result = new List<StoredComment>();
            // Empty or whitespace input gives an empty list, not an exception.
            if (string.IsNullOrWhiteSpace(json)) return result;
            // Each match runs from an opening brace to the first closing brace outside quoted
            // strings, so the objects must be flat. A '}' inside a comment's text is kept, but any
            // nested object is split apart. The outer array brackets are never checked, so any text that
            // contains brace-delimited fragments can yield entries.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(json, @"\{(?:[^{}""]|""(?:[^""\\]|\\.)*"")*\}"))
            {
                // FromJson can return null for a fragment it cannot read, and such fragments are
                // skipped without failing the whole parse.
                var sc = StoredComment.FromJson(m.Value);
                if (sc != null) result.Add(sc);
            }
            return result;
        }

        private void DoApplyComment()
        {
            var text = _tbActiveComment?.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                DrabebexMsg.Task("Apply Comment", "Please select or enter a comment first.");
                return;
            }
            // The text is placed on the handler before Fire runs, so the ApplyComment request
            // reads the current comment.
            _handler.CmtActiveComment = text;
            // The window hides before the request fires, so it is out of view while the handler
            // does its work.
            Hide(); Fire("ApplyComment");
        }

        /// <summary>
        /// No text check is done here, unlike Apply.
        /// </summary>
        private void DoQuickCopy() { Hide(); Fire("QuickCopyComment"); }

        public void UpdatePosCounter(int count)
        {
            // The count is stored and also shown as a green tick with a multiplier, for example "✓
            // ×3" for a count of 3.
            _posCounter = count;
            _posPickLabel.Text = $"✓ ×{_posCounter}";
            _posPickLabel.Foreground = Util.Rgb(80, 200, 80);
        }

        public void UpdateMode2Status(int succeeded, int failed)
        {
            // With no failures the label is green and shows only the success count; with any
            // failure it turns amber and shows both counts, for example "✓ 4  ✗ 1 failed".
            if (failed == 0)
            {
                _m2StatusLabel.Text = $"✓ {succeeded} tag(s) processed";
                _m2StatusLabel.Foreground = Util.Rgb(80, 200, 80);
            }
            else
            {
                _m2StatusLabel.Text = $"✓ {succeeded}  ✗ {failed} failed";
                _m2StatusLabel.Foreground = Util.Rgb(220, 150, 50);
            }
        }
    }
}
