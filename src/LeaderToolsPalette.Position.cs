using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    public partial class LeaderToolsPalette : Window
    {
        // ── Position Tags: start point / existing tag ─────────────────────────
        private void DoPosAcquireStart()
        {
            var uidoc = (typeof(LeaderToolsHandler).GetField("_uiApp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(_handler) as UIApplication)?.ActiveUIDocument;
            if (uidoc == null) return;
            Hide();
            try
            {
                if (_posStartModePickPoint)
                {
                    _posPickPoint = uidoc.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Nearest |
                        ObjectSnapTypes.Intersections | ObjectSnapTypes.Centers | ObjectSnapTypes.Perpendicular | ObjectSnapTypes.Points,
                        "Pick the first tag position (snaps enabled — ESC to cancel)");
                    _posCounter = 0;
                    _posPickLabel.Text = "✓ picked";
                }
                else
                {
                    var r = uidoc.Selection.PickObject(ObjectType.Element, "Select an existing Tag — ESC to cancel");
                    if (!(uidoc.Document.GetElement(r.ElementId) is IndependentTag t) || t.TagHeadPosition == null)
                    {
                        DrabebexMsg.Task("Start Position", "The selected element is not a Tag.\nPlease select an existing Revit Tag.");
                        return;
                    }
                    _posPickPoint = t.TagHeadPosition;
                    _posCounter = 0;
                    _posPickLabel.Text = "✓ tag";
                }
                _posPickLabel.Foreground = Util.Rgb(80, 200, 80);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { DrabebexMsg.Fail("Start Position", ex.Message); }
            finally { Show(); Activate(); }
        }

        private static double ParseOr0(TextBox tb, out bool ok)
        {
            ok = double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v);
            return ok ? v : 0;
        }

        // ── Position Tags: fire ───────────────────────────────────────────────
        private void DoPosition()
        {
            if (_posPickPoint == null)
            {
                DrabebexMsg.Task("Position Tags", _posStartModePickPoint ? "Click ▶ to pick a start point first." : "Click ▶ to select an existing Tag first.");
                return;
            }
            double vOff = ParseOr0(_tbPosVertOff, out bool okV), hOff = ParseOr0(_tbPosHorizOff, out bool okH);
            if (okV) DrabebexUserSettings.Set("Pos_VertOffset", Math.Abs(vOff));
            if (okH) DrabebexUserSettings.Set("Pos_HorizOffset", Math.Abs(hOff));
            _handler.PosPickPoint = _posPickPoint;
            _handler.PosVertOffset = Math.Abs(vOff);
            _handler.PosHorizOffset = Math.Abs(hOff);
            _handler.PosHorizDir = _posHorizDirRight ? "Right" : "Left";
            _handler.PosVertDir = _posVertDirTop ? "Up" : "Down";
            _handler.PosStartMode = _posStartModePickPoint ? "PickPoint" : "ExistingTag";
            _handler.PosCounterBase = _posStartModePickPoint ? 0 : 1;
            _handler.PosCounter = _posCounter;
            Hide();
            Fire("PositionTags");
        }

        // ── Mode 2 ────────────────────────────────────────────────────────────
        private Document M2Doc() => GetDtDoc();

        /// <summary>The model categories that have elements in the active view.</summary>
        private void PopulateM2Categories()
        {
            _cmbM2Category.Items.Clear();
            var doc = M2Doc();
            if (doc?.ActiveView == null) return;
            foreach (var c in new FilteredElementCollector(doc, doc.ActiveView.Id).WhereElementIsNotElementType()
                         .Select(e => e.Category).Where(c => c != null && c.CategoryType == CategoryType.Model)
                         .GroupBy(c => c.Id.Value).Select(g => g.First()).OrderBy(c => c.Name))
                _cmbM2Category.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id, Background = C_INPUT, Foreground = C_TEXT });
            if (_cmbM2Category.Items.Count > 0) _cmbM2Category.SelectedIndex = 0;
        }

        /// <summary>The tag families of the chosen category ("&lt;category&gt; Tags"), then the multi-category tags.</summary>
        private void PopulateM2TagFamilies()
        {
            _cmbM2TagFamily.Items.Clear();
            var doc = M2Doc();
            string cat = (_cmbM2Category.SelectedItem as ComboBoxItem)?.Content?.ToString();
            if (doc == null || cat == null) return;
            foreach (var f in TagFamilies(doc, cat))
                _cmbM2TagFamily.Items.Add(new ComboBoxItem { Content = f.Name, Tag = f.Id, Background = C_INPUT, Foreground = C_TEXT });
            if (_cmbM2TagFamily.Items.Count > 0) _cmbM2TagFamily.SelectedIndex = 0;
        }

        private static List<Family> TagFamilies(Document doc, string modelCatName) =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.FamilyCategory != null && (string.Equals(f.FamilyCategory.Name, modelCatName + " Tags", StringComparison.OrdinalIgnoreCase)
                            || f.FamilyCategory.BuiltInCategory == BuiltInCategory.OST_MultiCategoryTags))
                .OrderBy(f => f.FamilyCategory.BuiltInCategory == BuiltInCategory.OST_MultiCategoryTags).ThenBy(f => f.Name).ToList();

        private void PopulateM2TagTypes()
        {
            _cmbM2TagType.Items.Clear();
            var doc = M2Doc();
            if (doc == null || !((_cmbM2TagFamily.SelectedItem as ComboBoxItem)?.Tag is ElementId fid) || !(doc.GetElement(fid) is Family fam)) return;
            foreach (var s in fam.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().OrderBy(s => s.Name))
                _cmbM2TagType.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id, Background = C_INPUT, Foreground = C_TEXT });
            if (_cmbM2TagType.Items.Count > 0) _cmbM2TagType.SelectedIndex = 0;
        }

        private void DoMode2Execute()
        {
            var doc = M2Doc();
            if (doc == null) return;
            double hOff = ParseOr0(_tbM2HorizOff, out bool okH), vOff = ParseOr0(_tbM2VertOff, out bool okV), angle = ParseOr0(_tbM2Angle, out bool okA);
            if (okH) DrabebexUserSettings.Set("M2_HorizOffset", Math.Abs(hOff));
            if (okV) DrabebexUserSettings.Set("M2_VertOffset", Math.Abs(vOff));
            if (okA) DrabebexUserSettings.Set("M2_LeaderAngle", angle);
            var uidoc = (typeof(LeaderToolsHandler).GetField("_uiApp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(_handler) as UIApplication)?.ActiveUIDocument;
            List<ElementId> targets;
            if (_m2ScopeSelected) targets = uidoc?.Selection.GetElementIds().ToList() ?? new List<ElementId>();
            else
            {
                var catId = (_cmbM2Category.SelectedItem as ComboBoxItem)?.Tag as ElementId;
                targets = catId == null ? new List<ElementId>() :
                    new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategoryId(catId).WhereElementIsNotElementType().ToElementIds().ToList();
            }
            if (targets.Count == 0) { _m2StatusLabel.Text = _m2ScopeSelected ? "Select elements first." : "No elements of that category in this view."; return; }
            _handler.M2TargetIds = targets;
            _handler.M2HorizOffset = Math.Abs(hOff);
            _handler.M2VertOffset = Math.Abs(vOff);
            _handler.M2HorizDir = _m2HorizRight ? "Right" : "Left";
            _handler.M2VertDir = _m2VertTop ? "Up" : "Down";
            _handler.M2Leader = _m2LeaderYes;
            _handler.M2LeaderAngle = _m2LeaderYes ? angle : 0;
            _handler.M2CategoryId = _m2ScopeSelected ? null : (_cmbM2Category.SelectedItem as ComboBoxItem)?.Tag as ElementId;
            _handler.M2TagFamilyId = _m2ScopeSelected ? null : (_cmbM2TagFamily.SelectedItem as ComboBoxItem)?.Tag as ElementId;
            _handler.M2TagTypeId = _m2ScopeSelected ? null : (_cmbM2TagType.SelectedItem as ComboBoxItem)?.Tag as ElementId;
            _handler.M2DefaultTagLookup = _defaultTagEntries.Count == 0 ? null : _defaultTagEntries
                .Select(e => (e.CategoryName, Id: ResolveDtTypeId(doc, e))).Where(x => x.Id != null && x.Id != ElementId.InvalidElementId)
                .GroupBy(x => x.CategoryName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().Id, StringComparer.OrdinalIgnoreCase);
            _m2StatusLabel.Text = $"{targets.Count} element(s)…";
            Fire(_m2IsCreate ? "Mode2Create" : "Mode2Position");
        }

        // ── Default Tag ───────────────────────────────────────────────────────
        /// <summary>One row per model category of the active document: the tag family and type
        /// that Create uses for that category by default.</summary>
        private StackPanel BuildDefaultTagPanel()
        {
            var outer = new StackPanel();
            var section = new Border { Background = C_SECT, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 10) };
            var stack = new StackPanel();
            stack.Children.Add(SectLabel("Default Tag per Category"));
            _dtListPanel = new StackPanel();
            stack.Children.Add(new ScrollViewer { Content = _dtListPanel, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            section.Child = stack;
            outer.Children.Add(section);

            LoadDefaultTagSettings();
            var doc = GetDtDoc();
            if (doc == null) return outer;
            _dtSuppressSave = true;
            try
            {
                foreach (var cat in doc.Settings.Categories.Cast<Category>().Where(c => c.CategoryType == CategoryType.Model && c.AllowsBoundParameters).OrderBy(c => c.Name))
                {
                    var fams = TagFamilies(doc, cat.Name);
                    if (fams.Count == 0) continue;
                    var row = new DtRow
                    {
                        ModelCatName = cat.Name, TagCatName = cat.Name + " Tags",
                        FamilyCombo = new ComboBox { Height = 22, FontSize = 9, Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER },
                        TypeCombo = new ComboBox { Height = 22, FontSize = 9, Background = C_INPUT, Foreground = C_TEXT, BorderBrush = C_BORDER }
                    };
                    row.FamilyCombo.Items.Add(new ComboBoxItem { Content = "— None —", Background = C_INPUT, Foreground = C_SUB, FontSize = 9 });
                    foreach (var f in fams) row.FamilyCombo.Items.Add(new ComboBoxItem { Content = f.Name, Tag = f.Id, Background = C_INPUT, Foreground = C_TEXT, FontSize = 9 });
                    var saved = _defaultTagEntries.FirstOrDefault(e => string.Equals(e.CategoryName, cat.Name, StringComparison.OrdinalIgnoreCase));
                    int idx = saved == null ? 0 : row.FamilyCombo.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => string.Equals(i.Content?.ToString(), saved.FamilyName, StringComparison.OrdinalIgnoreCase));
                    row.FamilyCombo.SelectedIndex = Math.Max(0, idx);
                    PopulateDtRowTypes(doc, row);
                    row.FamilyCombo.SelectionChanged += (s, e) => { _dtSuppressSave = true; PopulateDtRowTypes(doc, row); _dtSuppressSave = false; SaveDtRowState(row); };
                    row.TypeCombo.SelectionChanged += (s, e) => SaveDtRowState(row);
                    _dtRows.Add(row);

                    var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                    g.Children.Add(Lbl(cat.Name));
                    Grid.SetColumn(row.FamilyCombo, 1); g.Children.Add(row.FamilyCombo);
                    Grid.SetColumn(row.TypeCombo, 2); g.Children.Add(row.TypeCombo);
                    _dtListPanel.Children.Add(g);
                }
            }
            finally { _dtSuppressSave = false; }
            return outer;
        }
    }
}
