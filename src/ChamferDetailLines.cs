/*
 * Collects fillet settings in a dark WPF dialog and starts the Switch Label tool.
 * FilletOptionsDialog builds its controls in code; when Apply passes validation it exposes
 * RadiusMm and SelectedStyles and closes with DialogResult true. SwitchLabelCommand first resolves
 * which text parameter to write. It then either reuses the open HUD window or creates a new
 * SwitchLabelHandler, its ExternalEvent and the HUD, and raises the event to begin picking. The
 * three static fields keep that trio between runs and are cleared together when the window closes,
 * so a later run builds a fresh set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TextBox = System.Windows.Controls.TextBox;

namespace DRABEBEX;

// ════════════════════════════════════════════════════════════════════════════
//  FILLET LINES DIALOG
// ════════════════════════════════════════════════════════════════════════════
public class FilletOptionsDialog : Window
{
    private TextBox _tbRadius;
    /// <summary>
    /// Stays null when the style list is empty, because BuildUI then skips the whole filter
    /// section; OnOk treats null the same as checked.
    /// </summary>
    private CheckBox _cbAll;
    /// <summary>
    /// One check box per style name, in list order; each carries its name in Tag, which OnOk reads
    /// back.
    /// </summary>
    private readonly System.Collections.Generic.List<CheckBox> _styleChecks = new();
    private readonly System.Collections.Generic.List<string> _styleNames;

    public double RadiusMm { get; private set; }
    /// <summary>
    /// Null means no style filter (all styles). Otherwise it is the set of ticked names, which is
    /// empty if All styles was cleared and nothing ticked.
    /// </summary>
    public HashSet<string> SelectedStyles { get; private set; }

    private static readonly SolidColorBrush BG_DARK  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30,  30,  30));
    private static readonly SolidColorBrush BG_INPUT = new SolidColorBrush(System.Windows.Media.Color.FromRgb(55,  55,  55));
    private static readonly SolidColorBrush BG_MID   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(45,  45,  45));
    private static readonly SolidColorBrush FG_WHITE = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
    private static readonly SolidColorBrush FG_GREY  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150));
    private static readonly SolidColorBrush ACCENT   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0,   150, 136));
    private static readonly SolidColorBrush BTN_CAN  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(70,  70,  70));

    /// <summary>
    /// The list is kept by reference, not copied; an empty list hides the style filter section.
    /// </summary>
    public FilletOptionsDialog(System.Collections.Generic.List<string> styleNames)
    {
        _styleNames = styleNames;

        Title                 = "Fillet Lines";
        Width                 = 420;
        // Width is fixed while height follows the content, so a long style list makes the window
        // taller.
        SizeToContent         = SizeToContent.Height;
        ResizeMode            = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost               = true;
        Background            = BG_DARK;

        BuildUI();
    }

    private void BuildUI()
    {
        var body = new StackPanel { Margin = new Thickness(16,14,16,14), Background = BG_DARK };

        // ── Radius ────────────────────────────────────────────────────────
        body.Children.Add(Label("RADIUS (mm)"));
        _tbRadius = new TextBox
        {
            Text            = "50",
            Background      = BG_INPUT,
            Foreground      = FG_WHITE,
            CaretBrush      = FG_WHITE,
            BorderBrush     = BG_MID,
            Padding         = new Thickness(6,4,6,4),
            Margin          = new Thickness(0,4,0,0),
            FontSize        = 14,
        };
        // Selects the default text so that typing can replace it.
        _tbRadius.SelectAll();
        body.Children.Add(_tbRadius);

        // ── Style filter ──────────────────────────────────────────────────
        if (_styleNames.Count >= 1)
        {
            body.Children.Add(Gap(10));
            body.Children.Add(Label("STYLE FILTER"));

            // The Checked and Unchecked handlers are attached after IsChecked is set in the
            // initializer, so ToggleStyles does not run during construction. The style boxes
            // already start in the matching disabled, unchecked state.
            _cbAll = new CheckBox
            {
                Content    = "All styles",
                IsChecked  = true,
                Foreground = FG_WHITE,
                Margin     = new Thickness(0,4,0,4),
            };
            _cbAll.Checked   += ToggleStyles;
            _cbAll.Unchecked += ToggleStyles;
            body.Children.Add(_cbAll);

            foreach (var name in _styleNames)
            {
                var cb = new CheckBox
                {
                    IsChecked  = false,
                    IsEnabled  = false,          // greyed when "All styles" checked
                    Foreground = FG_GREY,
                    Margin     = new Thickness(12,1,0,1),
                    Tag        = name,
                    Content    = new TextBlock
                    {
                        Text         = name,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground   = FG_GREY,
                    },
                };
                _styleChecks.Add(cb);
                body.Children.Add(cb);
            }
        }

        body.Children.Add(Gap(14));

        // ── Buttons ───────────────────────────────────────────────────────
        var buttons = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

        var btnOk  = Btn("Apply", ACCENT);
        // IsDefault lets Enter trigger OnOk, and IsCancel lets Esc close the dialog with a false
        // result.
        btnOk.IsDefault = true;
        btnOk.Click    += OnOk;

        var btnCan = Btn("Cancel", BTN_CAN);
        btnCan.IsCancel = true;
        // Setting DialogResult closes a window opened with ShowDialog.
        btnCan.Click   += (s, e) => DialogResult = false;

        buttons.Children.Add(btnOk);
        buttons.Children.Add(Gap(8, horiz: true));
        buttons.Children.Add(btnCan);
        body.Children.Add(buttons);

        Content = Util.WrapWithLogo(body);
    }

    private void ToggleStyles(object s, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so comparing it with true treats null (indeterminate) as
        // unchecked.
        bool allChecked = _cbAll.IsChecked == true;
        foreach (var cb in _styleChecks)
        {
            // Individual boxes can be changed only while All is cleared; the grey foreground marks
            // the disabled state.
            cb.IsEnabled  = !allChecked;
            cb.Foreground = allChecked ? FG_GREY : FG_WHITE;
            if (allChecked) cb.IsChecked = false;  // uncheck individual when All is checked
        }
    }

    private void OnOk(object s, RoutedEventArgs e)
    {
        // TryParse uses the current culture, so the decimal separator follows the user's locale.
        // For example, "12.5" passes where the separator is a point, while "0", "-3" or "abc" show
        // the warning and leave the dialog open.
        if (!double.TryParse(_tbRadius.Text.Trim(), out double r) || r <= 0)
        {
            DrabebexMsg.Box("Enter a valid positive radius.", "Invalid",
                      MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RadiusMm = r;

        // A null _cbAll means no styles were listed, so there is nothing to filter.
        if (_cbAll == null || _cbAll.IsChecked == true)
            SelectedStyles = null;   // null = all
        else
        {
            // Reads Tag rather than the displayed TextBlock, so the set holds the names exactly as
            // passed in styleNames.
            SelectedStyles = new HashSet<string>(
                _styleChecks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag));
        }

        DialogResult = true;
    }

    private static TextBlock Label(string t) => new TextBlock
    {
        Text       = t,
        Foreground = FG_GREY,
        FontSize   = 10,
        Margin     = new Thickness(0,6,0,2),
    };

    /// <summary>
    /// Transparent spacer: horiz sets the width, for the horizontal button row; otherwise it sets
    /// the height, for the vertical body.
    /// </summary>
    private static System.Windows.UIElement Gap(double sz, bool horiz = false)
    {
        var b = new Border { Background = System.Windows.Media.Brushes.Transparent };
        if (horiz) b.Width  = sz;
        else       b.Height = sz;
        return b;
    }

    private static Button Btn(string label, SolidColorBrush bg) => new Button
    {
        Content           = label,
        Background        = bg,
        Foreground        = FG_WHITE,
        BorderThickness   = new Thickness(0),
        Padding           = new Thickness(18,6,18,6),
        FontSize          = 13,
    };
}


/// <summary>
/// Manual transaction mode is needed because the code opens its own Transaction objects, both in
/// the bind callback and in the handler.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
[Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
public class SwitchLabelCommand : IExternalCommand
{
    internal static SwitchLabelHud     ActiveHud;
    internal static Autodesk.Revit.UI.ExternalEvent    ActiveEvent;
    internal static SwitchLabelHandler ActiveHandler;

    public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A cancellation from the first-use parameter prompt ends the command quietly; any other
        // exception is passed to DrabebexSafe.Fail.
        try { return ExecuteCore(commandData, ref message, elements); }
        // Esc before Parameter is resolved → silently cancel (no error)
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Autodesk.Revit.UI.Result.Cancelled; }
        catch (System.Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
    }

    /// <summary>
    /// The parameter name is resolved before any HUD or handler exists, so a cancel or null result
    /// leaves no window behind.
    /// </summary>
    private Autodesk.Revit.UI.Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application;
        var uidoc = uiapp.ActiveUIDocument;
        var doc   = uidoc.Document;

        // ── First use: resolve / bind the Parameter ───────────────────────
        string paramName = DrabebexParamSettings.ResolveParameterName(
            doc, "SwitchLabelParam", SwitchLabelHandler.PARAM_NAME_DEFAULT,
            () => { using (var t = new Transaction(doc, "DRABEBEX - Bind SwitchLabel Param"))
                    { t.Start();
                      // Whenever ResolveParameterName invokes this callback, PARAM_NAME is set
                      // first, because EnsureSharedParameter checks the bindings and creates the
                      // definition under the current PARAM_NAME.
                      SwitchLabelHandler.PARAM_NAME = "DRABEBEX - SWITCH LABEL";
                      SwitchLabelHandler.EnsureSharedParameter(doc);
                      t.Commit(); } },
            SwitchLabelHandler.GetTargetCategories(doc),
            "Switch Label");
        // Null means no parameter was chosen; the command ends as Cancelled without opening the
        // window.
        if (paramName == null) return Autodesk.Revit.UI.Result.Cancelled;
        SwitchLabelHandler.PARAM_NAME = paramName;   // adopt bound/renamed Parameter

        // Reuse existing window if already open
        if (ActiveHud != null && ActiveHud.IsLoaded)
        {
            // Reopening re-arms the existing handler instead of creating a second event and
            // window.
            ActiveHud.Activate();
            if (ActiveHandler != null)
            {
                ActiveHandler.Active = true;
                ActiveHud.OnPickStateChanged();      // button → "Stop" while picking
                // LoopRunning is checked so a loop already blocked in PickObject is not asked to
                // start again; the handler's Execute would also drop such a raise.
                if (!ActiveHandler.LoopRunning && ActiveEvent != null)
                    ActiveEvent.Raise();             // walk the selection again
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        ActiveHandler           = new SwitchLabelHandler();
        // The event is created here inside the command, where API calls are allowed; the HUD can
        // raise it later to get back into Revit's API context.
        ActiveEvent             = Autodesk.Revit.UI.ExternalEvent.Create(ActiveHandler);
        ActiveHud               = new SwitchLabelHud(uiapp, ActiveEvent, ActiveHandler, doc);

        // Owning the HUD by Revit's main window ties the HUD to that window; a zero handle leaves
        // it unowned.
        var rvtHwnd = uiapp.MainWindowHandle;
        if (rvtHwnd != System.IntPtr.Zero)
            new System.Windows.Interop.WindowInteropHelper(ActiveHud).Owner = rvtHwnd;

        // Active is set false first, so a raise still pending returns at once. All three statics
        // are then cleared together, so the next run takes the creation path.
        ActiveHud.Closed += (s, e) => { if (ActiveHandler != null) ActiveHandler.Active = false; ActiveHud = null; ActiveEvent = null; ActiveHandler = null; };
        ActiveHud.Show();

        // Seeds the handler with the HUD's initial label after Show; on each pick, Execute reads
        // the label from the HUD while the HUD exists and falls back to this field otherwise.
        ActiveHandler.LabelToWrite = ActiveHud.CurrentLabelPublic;
        ActiveHandler.Active       = true;
        ActiveEvent.Raise();   // kick off first pick

        return Autodesk.Revit.UI.Result.Succeeded;
    }
}
