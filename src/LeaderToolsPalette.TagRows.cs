/*
 * Collects tag-placement input in a WPF palette for Revit and hands it to an external-event
 * handler. DoAcquireStart hides the window and sets the start point, either from a snapped pick or
 * from an existing IndependentTag's head position. DoCreate parses the offsets and angle and saves
 * the valid ones to user settings. It then copies every value, plus a category-to-tag-type lookup,
 * onto the handler and raises the event through Fire. UpdateTagCounter takes the count reported
 * back, and Btn builds styled buttons whose clicks also go through Fire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class LeaderToolsPalette : Window
    {
        // ── Theme ─────────────────────────────────────────────────────────────
        static readonly SolidColorBrush C_BG        = Util.Rgb( 24,  24,  24);
        static readonly SolidColorBrush C_HEADER    = Util.Rgb( 32,  32,  32);
        static readonly SolidColorBrush C_SECT      = Util.Rgb( 36,  36,  36);
        static readonly SolidColorBrush C_BTN       = Util.Rgb( 42,  42,  42);
        /// <summary>
        /// Hover and pressed backgrounds, applied by the triggers that Btn adds to each button
        /// style.
        /// </summary>
        static readonly SolidColorBrush C_BTN_HO    = Util.Rgb(  0, 100, 200);
        static readonly SolidColorBrush C_BTN_PR    = Util.Rgb(  0,  70, 150);
        static readonly SolidColorBrush C_ORANGE    = Util.Rgb(230, 120,  20);
        static readonly SolidColorBrush C_ORANGE_HO = Util.Rgb(255, 150,  40);
        static readonly SolidColorBrush C_ORANGE_PR = Util.Rgb(180,  90,  10);
        static readonly SolidColorBrush C_TEXT      = Util.Rgb(220, 220, 220);
        static readonly SolidColorBrush C_SUB       = Util.Rgb(130, 130, 130);
        static readonly SolidColorBrush C_DIV       = Util.Rgb( 52,  52,  52);
        static readonly SolidColorBrush C_INPUT     = Util.Rgb( 30,  30,  30);
        static readonly SolidColorBrush C_BORDER    = Util.Rgb( 70,  70,  70);

        /// <summary>
        /// Per-user JSON file in a DRABEBEX subfolder of the roaming application data folder.
        /// </summary>
        static readonly string _defaultTagStorePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "DRABEBEX", "DefaultTagSettings.json");

        static readonly string _commentStorePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "DRABEBEX", "comments.json");

        /// <summary>
        /// One saved default tag choice. CategoryName becomes the key of the lookup built in
        /// DoCreate. The ids are nullable, so an entry can exist with names only; when no document
        /// is available, TypeId is used as it stands.
        /// </summary>
        class DefaultTagEntry
        {
            public string      CategoryName { get; set; }
            public string      FamilyName   { get; set; }
            public string      TypeName     { get; set; }
            public ElementId?  CategoryId   { get; set; }
            public ElementId?  FamilyId     { get; set; }
            public ElementId?  TypeId       { get; set; }
        }

        /// <summary>
        /// Pairs a model category name and a tag category name with the combo boxes that hold the
        /// chosen tag family and type.
        /// </summary>
        class DtRow
        {
            public string ModelCatName { get; set; }
            public string TagCatName   { get; set; }
            public System.Windows.Controls.ComboBox FamilyCombo { get; set; }
            public System.Windows.Controls.ComboBox TypeCombo   { get; set; }
        }

        /// <summary>
        /// Compares ids by their Value rather than by reference, so two separate ElementId objects
        /// for the same element are equal. Two nulls compare equal, and a null id hashes to 0.
        /// </summary>
        class ElementIdComparer : IEqualityComparer<ElementId>
        {
            public bool Equals(ElementId x, ElementId y) =>
                x?.Value == y?.Value;
            public int GetHashCode(ElementId obj) =>
                obj?.Value.GetHashCode() ?? 0;
        }

        // ── Pick start point / existing tag ───────────────────────────────────
        void DoAcquireStart()
        {
            // The UIApplication is read by reflection from the handler's private _uiApp field. If
            // the field is missing or unset, uidoc ends up null and the method returns without
            // doing anything.
            var uiApp = typeof(LeaderToolsHandler)
                .GetField("_uiApp", System.Reflection.BindingFlags.NonPublic |
                                    System.Reflection.BindingFlags.Instance)
                ?.GetValue(_handler) as UIApplication;
            var uidoc = uiApp?.ActiveUIDocument;
            if (uidoc == null) return;

            // The palette is hidden so the user can click in the Revit view; the finally block
            // always shows it again.
            Hide();
            try
            {
                if (_startModePickPoint)
                {
                    // ── Pick a new start point with snapping ──────────────────
                    var pt = uidoc.Selection.PickPoint(
                        ObjectSnapTypes.Endpoints     | ObjectSnapTypes.Midpoints     |
                        ObjectSnapTypes.Nearest       | ObjectSnapTypes.Intersections |
                        ObjectSnapTypes.Centers       | ObjectSnapTypes.Perpendicular |
                        ObjectSnapTypes.Points,
                        "Pick the tag text start position (snaps enabled — ESC to cancel)");
                    // A new start point restarts the count reported on the label.
                    _pickPoint = pt;
                    _tagCounter = 0;
                    _pickLabel!.Text       = "✓ picked";
                    _pickLabel!.Foreground  = Util.Rgb(80, 200, 80);
                }
                else
                {
                    // ── Pick an existing Tag — use its TagHeadPosition ────────
                    while (true)
                    {
                        Reference r;
                        try
                        {
                            r = uidoc.Selection.PickObject(
                                ObjectType.Element, "Select an existing Tag — ESC to cancel");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                        var el = uidoc.Document.GetElement(r.ElementId) as Autodesk.Revit.DB.IndependentTag;
                        if (el == null)
                        {
                            DrabebexMsg.Task("Start Position",
                                "The selected element is not a Tag.\nPlease select an existing Revit Tag.");
                            continue;
                        }

                        // Any exception while reading the head position is treated like a missing
                        // position, and the user is asked to pick again.
                        XYZ? headPos = null;
                        try { headPos = el.TagHeadPosition; } catch { }
                        if (headPos == null)
                        {
                            DrabebexMsg.Task("Start Position",
                                "Could not read the tag head position.\nPlease select a different tag.");
                            continue;
                        }

                        _pickPoint = headPos;
                        _tagCounter = 0;
                        _pickLabel!.Text        = "✓ tag";
                        _pickLabel!.Foreground   = Util.Rgb(80, 200, 80);
                        break;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                DrabebexMsg.Fail("Start Position", ex.Message);
            }
            finally
            {
                Show();
                Activate();
            }
        }

        // ── Fire action ───────────────────────────────────────────────────────
        void DoCreate()
        {
            // Creation needs a start point from DoAcquireStart; the message names the step that
            // fits the current mode.
            if (_pickPoint == null)
            {
                string msg = _startModePickPoint
                    ? "Click ▶ to pick a start point first."
                    : "Click ▶ to select an existing Tag first.";
                DrabebexMsg.Task("Create Tag", msg);
                return;
            }

            // Invariant culture means "1.5" parses on every locale. "1,5" fails and falls back to
            // 0.
            bool okV = double.TryParse(_tbVertOff!.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double vOff);
            bool okH = double.TryParse(_tbHorizOff!.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double hOff);
            bool okA = double.TryParse(_tbAngle!.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double angle);

            // Unparseable fields become 0 but are not saved, so the previously stored value is
            // kept. For example, vertical "abc" and horizontal "-2.5" give vOff 0 (not saved) and
            // hOff stored and sent as 2.5. The direction comes from the toggle fields, not from
            // the sign.
            if (!okV) vOff = 0;
            if (!okH) hOff = 0;
            if (!okA) angle = 0;

            // Save last-used offsets and angle
            if (okV) DrabebexUserSettings.Set("Tag_VertOffset",  Math.Abs(vOff));
            if (okH) DrabebexUserSettings.Set("Tag_HorizOffset", Math.Abs(hOff));
            if (okA) DrabebexUserSettings.Set("Tag_LeaderAngle", angle);

            string horizDir = _horizDirRight ? "Right" : "Left";
            string vertDir  = _vertDirTop    ? "Up"    : "Down";

            _handler.TagPickPoint    = _pickPoint;
            _handler.TagVertOffset   = Math.Abs(vOff);
            _handler.TagHorizOffset  = Math.Abs(hOff);
            _handler.TagHorizDir     = horizDir;
            _handler.TagVertDir      = vertDir;
            _handler.TagLeaderAngle  = angle;
            _handler.TagAddLeader    = _cbAddLeader!.IsChecked == true;
            // The counter base is 0 in pick-point mode and 1 in existing-tag mode. The handler
            // receives it together with the current count.
            _handler.TagStartMode    = _startModePickPoint ? "PickPoint" : "ExistingTag";
            _handler.TagCounterBase  = _startModePickPoint ? 0 : 1;
            _handler.TagCounter      = _tagCounter;

            // Build lookup dictionary for the external event
            if (_defaultTagEntries.Count > 0)
            {
                // The active document is fetched through the same reflection path. When it is
                // null, each entry's saved TypeId is used without resolving.
                var doc = typeof(LeaderToolsHandler)
                    .GetField("_uiApp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(_handler) is UIApplication _app ? _app.ActiveUIDocument?.Document : null;

                // Keys ignore case, so a later entry with the same CategoryName overwrites an
                // earlier one. Entries that resolve to null or to InvalidElementId are left out.
                // With no entries at all, the handler gets null instead of an empty dictionary.
                var lookup = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in _defaultTagEntries)
                {
                    ElementId? resolved = doc != null ? ResolveDtTypeId(doc, e) : e.TypeId;
                    if (resolved != null && resolved != ElementId.InvalidElementId)
                        lookup[e.CategoryName] = resolved;
                }
                _handler.M2DefaultTagLookup = lookup;
            }
            else
            {
                _handler.M2DefaultTagLookup = null;
            }

            // The palette is hidden before the event is raised, so it is out of the way while the
            // handler works in Revit.
            Hide();
            Fire("CreateTag");
        }

        // ── Update counter from Revit after Create Tag ────────────────────────
        public void UpdateTagCounter(int count)
        {
            // The stored count is sent back as TagCounter on the next DoCreate. A count of 3 shows
            // as "✓ ×3".
            _tagCounter = count;
            _pickLabel!.Text       = $"✓ ×{_tagCounter}";
            _pickLabel!.Foreground  = Util.Rgb(80, 200, 80);
        }

        // ── External event ───────────────────────────────────────────────────
        void Fire(string action)
        {
            // PendingAction is set before Raise so the handler can read which action to run when
            // Revit executes the event. Because it is a single field, a second Fire before the
            // event runs replaces the first action.
            _handler.PendingAction = action;
            _extEvent.Raise();
        }

        // ── UI helpers ────────────────────────────────────────────────────────
        System.Windows.Controls.Border Sep() => new()
        {
            Height = 1, Background = C_DIV,
            Margin = new Thickness(0, 2, 0, 2)
        };

        /// <summary>
        /// Each call builds a fresh template and style. The action string is passed unchanged to
        /// Fire, so it must be a name the handler recognises.
        /// </summary>
        System.Windows.Controls.Button Btn(string label, string action, string tip)
        {
            // The template replaces the default button chrome with a rounded Border. Its
            // background is bound to the button's own Background, so the style setter and the
            // triggers below show through.
            var tpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var f   = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            f.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                         new System.Windows.Data.Binding("Background")
                         { RelativeSource = new System.Windows.Data.RelativeSource(
                             System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            f.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
            var cp  = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cp.SetValue(System.Windows.Controls.ContentPresenter.MarginProperty, new Thickness(10, 0, 10, 0));
            cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                        System.Windows.VerticalAlignment.Center);
            f.AppendChild(cp);
            tpl.VisualTree = f;

            var style = new System.Windows.Style(typeof(System.Windows.Controls.Button));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.TemplateProperty, tpl));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.BackgroundProperty, C_BTN));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.ForegroundProperty, C_TEXT));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.BorderThicknessProperty, new Thickness(0)));
            // The press trigger is added after the hover trigger, so while the mouse is held down
            // over the button, the pressed background overrides the hover one.
            var hover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.BackgroundProperty, C_BTN_HO));
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.ForegroundProperty, System.Windows.Media.Brushes.White));
            var press = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.BackgroundProperty, C_BTN_PR));
            style.Triggers.Add(hover); style.Triggers.Add(press);

            var b = new System.Windows.Controls.Button
            {
                Content = label, Style = style, Height = 34,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 0, 4, 0), FontSize = 12,
                ToolTip = tip, Margin = new Thickness(0, 1, 0, 1),
                Cursor  = System.Windows.Input.Cursors.Hand
            };
            // Each click raises the external event with this button's action name; no other state
            // is changed here.
            b.Click += (_, _) => Fire(action);
            return b;
        }
    }
}
