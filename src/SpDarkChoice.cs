/*
 * Shows a modal dark dialog with one button per choice plus a cancel button, and returns the
 * chosen index. Each button's Click handler stores its index in a captured local and closes the
 * window. ShowDialog blocks until the window closes, then the stored value is returned, so closing
 * by the X leaves the initial -1. The title bar is themed through DrabebexTitleBar.Apply once the
 * native handle exists.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DRABEBEX;

/// <summary>
/// Dark-themed double/triple-button choice dialog — the WPF equivalent of
/// Revit's TaskDialogCommonButtons.Yes|No, which we cannot recolor or make
/// borderless (they always have a visible blue outline). Returns the index of
/// the clicked choice button, or -1 for cancel (the red button / Esc / X).
/// </summary>
internal static class SpDarkChoice
{
    public static int Show(string title, string heading, string body,
        IList<string> choices, string cancelText = "Cancel", bool defaultCancel = false)
    {
        // Starts at -1 so any close that doesn't pass through a choice button reports cancel.
        int result = -1;
        var w = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = SpTheme.BG, Foreground = SpTheme.TEXT,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 12,
        };
        try
        {
            w.Owner = null;
            // Parents the dialog to the host process's main window at the native level so that
            // window owns it; if this throws, the dialog is shown without an owner.
            new System.Windows.Interop.WindowInteropHelper(w).Owner =
                Process.GetCurrentProcess().MainWindowHandle;
        }
        catch { /* fall back to no explicit owner; window still modal */ }

        var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
        stack.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = SpTheme.TEXT, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        if (!string.IsNullOrEmpty(body))
            stack.Children.Add(new TextBlock
            {
                Text = body, Foreground = SpTheme.SUB, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12),
            });

        // Flat choice buttons — hover highlights only, no border.
        for (int i = 0; i < choices.Count; i++)
        {
            // The copy is needed because a for-loop variable is shared by every lambda, so without
            // idx each handler would see i after the loop ends, e.g. 3 for three choices.
            int idx = i;
            var b = SpTheme.MakeButton("→  " + choices[i], i == 0 ? SpTheme.ACCENT : SpTheme.CARD);
            b.Height = 34; b.FontSize = 13;
            b.Margin = new Thickness(0, 0, 0, 6);
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            b.Padding = new Thickness(14, 0, 14, 0);
            // Enter presses the first choice unless defaultCancel moves the default to the cancel
            // button; with no choices and defaultCancel false, Enter does nothing.
            if (i == 0 && !defaultCancel) b.IsDefault = true;
            b.Click += (a, e) => { result = idx; w.Close(); };
            stack.Children.Add(b);
        }

        var cancel = SpTheme.MakeButton(cancelText, SpTheme.CARD, w: 90);
        cancel.IsCancel = true;
        if (defaultCancel) cancel.IsDefault = true;
        cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        cancel.Margin = new Thickness(0, 8, 0, 0);
        cancel.Click += (a, e) => { result = -1; w.Close(); };
        stack.Children.Add(cancel);

        w.Content = new Border
        {
            BorderBrush = SpTheme.BORDER, BorderThickness = new Thickness(1),
            Background = SpTheme.BG, Child = stack,
        };
        w.SourceInitialized += (a, e) => DrabebexTitleBar.Apply(w);
        w.ShowDialog();
        return result;
    }
}
