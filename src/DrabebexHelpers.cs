/*
 * Supplies helpers for a Revit add-in. Two callback classes plug into Revit operations: one
 * answers duplicate type names when copying, and one strips warnings during transaction failure
 * processing. One-way WPF value converters turn a bool or an integer state into glyphs and
 * brushes. Plain classes carry parameter info and dialog options. The static SgUi factory builds
 * dark-themed WPF controls in code: Btn always attaches a freshly built DarkBtnTemplate, BtnBlue
 * builds on Btn, and MakeGrid wires AddCellSelect into its cell style.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace DRABEBEX
{
    // ---------------- failure handling / safety helpers ----------------
    class SgUseDestTypesHandler : IDuplicateTypeNamesHandler
    {
        /// <summary>
        /// When a copy brings in types whose names already exist in the target document, this makes
        /// Revit use the target's existing types instead of cancelling the copy.
        /// </summary>
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        { return DuplicateTypeAction.UseDestinationTypes; }
    }
    class SuppressAllWarningsPreprocessor : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            // The empty catch keeps an exception from DeleteAllWarnings from escaping into Revit's
            // failure processing, and Continue is still returned.
            try
            {
                // DeleteAllWarnings clears only warnings, so anything left at Error severity is
                // real; Continue hands it back to Revit's standard failure handling to resolve
                // or roll back.
                fa.DeleteAllWarnings();
            }
            catch { }
            return FailureProcessingResult.Continue;
        }
    }

    // ---------------- WPF value converters ----------------
    // ✓ if unchanged, ＋ if new
    class SgIsNewConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type t, object p, CultureInfo c)
        {
            // Anything other than a boxed true falls to the check mark. For example, null, false
            // or the string "yes" all give ✓.
            bool isNew = value is bool && (bool)value;
            return isNew ? "＋" : "✓";
        }
        /// <summary>
        /// The converter is one-way only, so a two-way binding that writes back will throw here.
        /// </summary>
        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
        { throw new System.NotSupportedException(); }
    }

    // Info about one parameter
    class SgParamInfo
    {
        public string Name;
        public string Key;
        public bool ReadOnly;
        public StorageType Storage;
    }

    // create-dialog options
    class SgCreateOptions
    {
        public bool Populate;
        public bool CopyRevisions;
        /// <summary>
        /// Legends and Schedules start true, so a new instance includes them unless cleared, while
        /// Populate, CopyRevisions and CopyParams start false.
        /// </summary>
        public bool Legends = true;
        public bool Schedules = true;
        public bool CopyParams;
    }

    // ---------------- change-check result converters ----------------
    class SgStateTextConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type t, object p, CultureInfo c)
        {
            // A value that is not a boxed int, such as null or a long, becomes 0. Any int outside
            // 1–3, such as -1 or 7, also lands on the default ✔.
            int s = value is int ? (int)value : 0;
            switch (s)
            {
                case 3: return "✖";
                case 2: return "+";
                case 1: return "✎";
                default: return "✔";
            }
        }
        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
        { throw new System.NotSupportedException(); }
    }
    class SgStateBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Themed only matters for state 1, where it picks ModBlue instead of Mod.
        /// </summary>
        public bool Themed;
        /// <summary>
        /// These static brushes are shared by every converter instance rather than created per
        /// call.
        /// </summary>
        static readonly SolidColorBrush Ok  = Util.Rgb(80, 190, 90);
        static readonly SolidColorBrush Mod = Util.Rgb(0, 120, 215);
        static readonly SolidColorBrush ModBlue = Util.Rgb(0, 120, 215);
        static readonly SolidColorBrush New = Util.Rgb(225, 80, 80);
        public object Convert(object value, System.Type t, object p, CultureInfo c)
        {
            int s = value is int ? (int)value : 0;
            // States 3 and 2 share the red brush. Traced: 2 gives New, 1 with Themed false gives
            // Mod, and 0, 5 or a non-int gives Ok.
            if (s == 3 || s == 2) return New;
            return s == 1 ? (Themed ? (Brush)ModBlue : Mod) : Ok;
        }
        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
        { throw new System.NotSupportedException(); }
    }

    // ---------------- UI theme (dark palette) ----------------
    static class SgUi
    {
        public static readonly SolidColorBrush BG     = Util.Rgb(28, 28, 28);
        public static readonly SolidColorBrush PANEL  = Util.Rgb(40, 40, 40);
        public static readonly SolidColorBrush BORDER = Util.Rgb(60, 60, 60);
        public static readonly SolidColorBrush TEXT   = Util.Rgb(220, 220, 220);
        public static readonly SolidColorBrush SUB    = Util.Rgb(140, 140, 140);
        public static readonly SolidColorBrush FIELD  = Util.Rgb(50, 50, 50);
        public static readonly SolidColorBrush ORANGE = Util.Rgb(0, 120, 215);
        public static readonly SolidColorBrush INK    = Util.Rgb(255, 255, 255);

        /// <summary>
        /// Builds the template in code: a Border named "bd" whose background, border brush,
        /// thickness and padding are template-bound to the Button's own properties, so values set
        /// on the Button show through. The setters below target it by that name, so the two must
        /// match.
        /// </summary>
        public static ControlTemplate DarkBtnTemplate()
        {
            var bd = new FrameworkElementFactory(typeof(Border)) { Name = "bd" };
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            // The content is centred vertically regardless of VerticalContentAlignment, while its
            // horizontal alignment follows the button's HorizontalContentAlignment.
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            var tpl = new ControlTemplate(typeof(Button)) { VisualTree = bd };
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BackgroundProperty, Util.Rgb(0, 90, 170), "bd"));
            tpl.Triggers.Add(over);
            // This trigger is added after the hover trigger, so when both are true during a click,
            // the darker pressed fill wins.
            var press = new Trigger { Property = Button.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(Border.BackgroundProperty, Util.Rgb(0, 70, 140), "bd"));
            tpl.Triggers.Add(press);
            // A disabled button keeps its fill colour and is only faded to 45% opacity.
            var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            tpl.Triggers.Add(dis);
            return tpl;
        }
        /// <summary>
        /// A primary button gets the ORANGE fill with INK text, and any other button gets a grey
        /// fill with TEXT.
        /// </summary>
        public static Button Btn(string text, bool primary)
        {
            var b = new Button();
            b.Content = text;
            b.Height = 26;
            b.MinWidth = 80;
            b.Padding = new Thickness(12, 0, 12, 0);
            b.Margin = new Thickness(4, 0, 0, 0);
            b.Background = primary ? ORANGE : Util.Rgb(60, 60, 60);
            b.Foreground = primary ? INK : TEXT;
            b.BorderBrush = BORDER;
            b.BorderThickness = new Thickness(1);
            b.FontSize = 11;
            b.FontWeight = FontWeights.SemiBold;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            // Each call builds a new template instance rather than sharing one.
            b.Template = DarkBtnTemplate();
            // Clearing FocusVisualStyle removes the dashed keyboard-focus rectangle, which the
            // custom template would otherwise show over the border.
            b.FocusVisualStyle = null;
            return b;
        }
        public static Button BtnBlue(string text, bool primary)
        {
            // Starting from the non-primary look means a non-primary BtnBlue is identical to
            // Btn(text, false). Only primary ones are then recoloured with TEXT foreground.
            var b = Btn(text, false);
            if (primary) { b.Background = Util.Rgb(0, 120, 215); b.Foreground = TEXT; }
            return b;
        }
        public static TextBlock Lbl(string text)
        {
            return new TextBlock {
                Text = text, Foreground = TEXT, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        }
        public static CheckBox Chk(string text, bool isChecked)
        {
            var c = new CheckBox();
            c.Content = text;
            c.IsChecked = isChecked;
            c.Foreground = TEXT;
            c.FontSize = 11;
            // With a right margin of 14 and a bottom margin of 4, checkboxes placed side by side
            // or wrapped stay spaced apart.
            c.Margin = new Thickness(0, 0, 14, 4);
            c.VerticalContentAlignment = VerticalAlignment.Center;
            return c;
        }
        public static TextBox Txt(double width)
        {
            var t = new TextBox();
            t.Width = width;
            t.Height = 24;
            t.Background = FIELD;
            t.Foreground = TEXT;
            t.CaretBrush = TEXT;
            t.BorderBrush = BORDER;
            t.BorderThickness = new Thickness(1);
            t.FontSize = 11;
            t.VerticalContentAlignment = VerticalAlignment.Center;
            t.Padding = new Thickness(4, 0, 4, 0);
            return t;
        }

        /// <summary>
        /// Appends a selected-cell trigger to a caller's style. While the trigger is active, its
        /// setters override the style's plain Background/Foreground setters, giving a blue cell
        /// with white text and no border.
        /// </summary>
        internal static void AddCellSelect(Style cs)
        {
            var t = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            t.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(0, 100, 190)));
            t.Setters.Add(new Setter(Control.ForegroundProperty, Util.Rgb(255, 255, 255)));
            t.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            cs.Triggers.Add(t);
        }

        /// <summary>
        /// Produces a read-only, single-selection grid with no user row editing. Because
        /// AutoGenerateColumns is false, callers must add every column themselves.
        /// </summary>
        public static DataGrid MakeGrid()
        {
            var dg = new DataGrid();
            dg.Background = Util.Rgb(28, 28, 28);
            dg.Foreground = TEXT;
            dg.RowBackground = Util.Rgb(33, 33, 33);
            dg.AlternatingRowBackground = Util.Rgb(38, 38, 38);
            dg.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            dg.HorizontalGridLinesBrush = Util.Rgb(50, 50, 50);
            dg.BorderBrush = BORDER;
            dg.BorderThickness = new Thickness(1);
            dg.ColumnHeaderHeight = 26;
            dg.RowHeight = 22;
            dg.FontSize = 11;
            dg.AutoGenerateColumns = false;
            dg.CanUserAddRows = false;
            dg.CanUserDeleteRows = false;
            dg.IsReadOnly = true;
            dg.SelectionMode = DataGridSelectionMode.Single;
            dg.HeadersVisibility = DataGridHeadersVisibility.Column;
            // The header style overrides only colours, size, weight and padding on top of the
            // default header template.
            var hs = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            hs.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(40, 40, 40)));
            hs.Setters.Add(new Setter(Control.ForegroundProperty, Util.Rgb(180, 180, 180)));
            hs.Setters.Add(new Setter(Control.FontSizeProperty, 10.0));
            hs.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            hs.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            dg.ColumnHeaderStyle = hs;
            // A selected row is filled with a darker blue than the selected cell itself, so the
            // current cell stands out within its row.
            var rs = new Style(typeof(DataGridRow));
            var rsel = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            rsel.Setters.Add(new Setter(Control.BackgroundProperty, Util.Rgb(0, 80, 160)));
            rs.Triggers.Add(rsel);
            dg.RowStyle = rs;
            var cs = new Style(typeof(DataGridCell));
            // A transparent cell background lets the row colours show through: alternating rows of
            // 33 and 38 grey, or the selected row's blue.
            cs.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cs.Setters.Add(new Setter(Control.ForegroundProperty, TEXT));
            cs.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            AddCellSelect(cs);
            dg.CellStyle = cs;

            return dg;
        }
    }
}
