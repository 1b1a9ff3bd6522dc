/*
 * Shows modal message dialogs for a Revit add-in as themed WPF windows, with entry points shaped
 * like TaskDialog and MessageBox calls. The public methods (Task, Box, Ask, Kind, Fail, Done) turn
 * their button options into a label array. They take a severity kind from the icon or buttons they
 * were given, or else from GuessKind's regex heuristics over title and message. They then call
 * Run, which makes sure an STA thread is used and calls Build to create and show the window. Build
 * returns the clicked button index, the cancel index on Escape, or -1, and callers map that index
 * back to their own result type. The shared QuietSuccess flag lets short success messages from
 * Task and OK-only Box go to Trace instead of a window.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace DRABEBEX
{
    internal static class DrabebexMsg
    {
        /// <summary>
        /// When true, Success-kind messages of six lines or fewer that pass through QuietIt are
        /// traced instead of shown; Ask, Kind and Done never consult it.
        /// </summary>
        public static bool QuietSuccess = true;

        private static readonly RegexOptions RxOpt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// Matches phrases that report zero problems, such as "errors: 0", "0 warnings" or "no
        /// errors", so GuessKind can blank them out before searching for failure words; the
        /// trailing lookahead keeps "Failed: 0.5" and "Failed: 10" from matching.
        /// </summary>
        private static readonly Regex RxZeroBad = new Regex(
            @"\b(fail(ed|ures?|s)?|errors?|exceptions?|problems?|issues?|warnings?|skipped)\b\s*(count|total)?\s*[:=\-\u2013]?\s*\(?0\)?(?![0-9]|[.,][0-9])|\b0\s+(fail(ed|ures?)?|errors?|exceptions?|problems?|issues?|warnings?|skipped)\b|\b(no|zero|without)\s+(any\s+)?(fail(ed|ures?)?|errors?|exceptions?|problems?|issues?|warnings?)\b",
            RxOpt);
        /// <summary>
        /// Failure words; GuessKind applies this only to the text after zero-problem phrases have
        /// been stripped.
        /// </summary>
        private static readonly Regex RxFail = new Regex(@"\b(fail(ed|ure|ures|s|ing)?|exceptions?|crash(ed|es)?|errors?)\b", RxOpt);
        /// <summary>
        /// Warning cues: the warning sign, negations, words ending in n't, and request words like
        /// must, select and please.
        /// </summary>
        private static readonly Regex RxWarn = new Regex(
            @"\u26A0|\bwarning|\b(not|never|none|nothing|cannot|unable|invalid|missing|required|incomplete|unexpected|unsupported|denied|refused|skipped)\b|n['\u2019]t\b|\bmust\b|\bselect\b|\bplease\b",
            RxOpt);
        /// <summary>
        /// Completion verbs; GuessKind tests these only against the first line of the message and
        /// the title.
        /// </summary>
        private static readonly Regex RxOk = new Regex(
            @"\b(success(ful(ly)?)?|done|complete(d)?|created|updated|exported|written|saved|placed|applied|deleted|copied)\b|\bup to date\b",
            RxOpt);

        /// <summary>
        /// Captures "label: number" pairs with a 2 to 31 character label; the lookahead rejects
        /// numbers followed by further digits after a separator, so "Created: 12" matches but
        /// "Ratio: 1.5" and "Created: 1,200" do not.
        /// </summary>
        private static readonly Regex RxPair = new Regex(
            @"([A-Za-z][A-Za-z ()\-/]{1,30}?)\s*[:=]\s*(\d+)(?![\d.,]*\d)", RxOpt);
        /// <summary>
        /// Label classes for CountVerdict, tested in the order fail, skip, ok, so a label like
        /// "Failed to export" counts only as a failure.
        /// </summary>
        private static readonly Regex RxLabFail = new Regex(@"fail|error|exception", RxOpt);
        private static readonly Regex RxLabSkip = new Regex(@"skip|not found|missing|unresolved|ignored|rejected", RxOpt);
        private static readonly Regex RxLabOk = new Regex(@"creat|updat|export|import|moved|added|delet|remov|copi|appl|placed|renam|written|saved|assign|changed|fixed|loaded|merged", RxOpt);

        /// <summary>
        /// Returns true after tracing only for Success kind with QuietSuccess on; a message split
        /// on '\n' into more than six pieces is always shown, and a null message counts as one
        /// line.
        /// </summary>
        private static bool QuietIt(string title, string message, DrabebexMsgKind kind)
        {
            if (!QuietSuccess || kind != DrabebexMsgKind.Success) return false;
            if ((message ?? "").Split('\n').Length > 6) return false;
            try { Trace.WriteLine("DRABEBEX: " + title + " - " + message); } catch { }
            return true;
        }

        /// <summary>
        /// Returns Close whether the message was shown with a single Close button or silenced.
        /// </summary>
        public static TaskDialogResult Task(string title, string message)
        {
            DrabebexMsgKind kind = GuessKind(title, message);
            if (QuietIt(title, message, kind)) return TaskDialogResult.Close;
            Ask(title, null, message, kind, "Close");
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Task(string title, string message, TaskDialogCommonButtons buttons)
        {
            return Task(title, message, buttons, TaskDialogResult.None);
        }

        /// <summary>
        /// Labels are added in the fixed order Yes, No, OK, Retry, Cancel, Close regardless of flag
        /// order, and an empty flag set yields a lone Close button.
        /// </summary>
        public static TaskDialogResult Task(string title, string message, TaskDialogCommonButtons buttons,
            TaskDialogResult defaultButton)
        {
            var labels = new List<string>();
            var results = new List<TaskDialogResult>();
            Action<TaskDialogCommonButtons, string, TaskDialogResult> add = (flag, text, res) =>
            {
                if ((buttons & flag) == TaskDialogCommonButtons.None) return;
                labels.Add(text);
                results.Add(res);
            };
            add(TaskDialogCommonButtons.Yes, "Yes", TaskDialogResult.Yes);
            add(TaskDialogCommonButtons.No, "No", TaskDialogResult.No);
            add(TaskDialogCommonButtons.Ok, "OK", TaskDialogResult.Ok);
            add(TaskDialogCommonButtons.Retry, "Retry", TaskDialogResult.Retry);
            add(TaskDialogCommonButtons.Cancel, "Cancel", TaskDialogResult.Cancel);
            add(TaskDialogCommonButtons.Close, "Close", TaskDialogResult.Close);
            if (labels.Count == 0) { labels.Add("Close"); results.Add(TaskDialogResult.Close); }

            // A default that is not among the offered buttons, such as None, falls back to the
            // first button.
            int def = results.IndexOf(defaultButton);
            if (def < 0) def = 0;
            // Any Yes or No flag forces the Question kind instead of guessing from the text.
            bool decision = (buttons & (TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No)) != TaskDialogCommonButtons.None;
            int idx = Run(title, null, message,
                decision ? DrabebexMsgKind.Question : GuessKind(title, message),
                labels.ToArray(), def, FindCancel(labels.ToArray()));
            // An index of -1 (window closed from the title bar, Escape with no cancel-like button,
            // or a Build failure) returns the first No/Cancel/Close result; Yes|No gives No, while
            // OK alone gives Close.
            if (idx >= 0 && idx < results.Count) return results[idx];
            int c = FindCancel(labels.ToArray());
            return c >= 0 ? results[c] : TaskDialogResult.Close;
        }

        public static MessageBoxResult Box(string message)
        {
            return Box(message, "DRABEBEX", MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Box(string message, string caption)
        {
            return Box(message, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Box(string message, string caption, MessageBoxButton button)
        {
            return Box(message, caption, button, MessageBoxImage.None);
        }

        public static MessageBoxResult Box(string message, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            if (string.IsNullOrWhiteSpace(caption)) caption = "DRABEBEX";

            // An explicit icon decides the kind first, then YesNo or YesNoCancel buttons mean
            // Question, and only otherwise is the text guessed.
            DrabebexMsgKind kind;
            if (icon == MessageBoxImage.Error) kind = DrabebexMsgKind.Error;
            else if (icon == MessageBoxImage.Warning) kind = DrabebexMsgKind.Warning;
            else if (icon == MessageBoxImage.Question) kind = DrabebexMsgKind.Question;
            else if (icon == MessageBoxImage.Information) kind = DrabebexMsgKind.Info;
            else if (button == MessageBoxButton.YesNoCancel || button == MessageBoxButton.YesNo) kind = DrabebexMsgKind.Question;
            else kind = GuessKind(caption, message);

            // Only OK-only boxes can be silenced, and they then report OK as if clicked.
            if (button == MessageBoxButton.OK && QuietIt(caption, message, kind)) return MessageBoxResult.OK;

            string[] labels;
            MessageBoxResult[] results;
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    labels = new[] { "OK", "Cancel" };
                    results = new[] { MessageBoxResult.OK, MessageBoxResult.Cancel };
                    break;
                case MessageBoxButton.YesNo:
                    labels = new[] { "Yes", "No" };
                    results = new[] { MessageBoxResult.Yes, MessageBoxResult.No };
                    break;
                case MessageBoxButton.YesNoCancel:
                    labels = new[] { "Yes", "No", "Cancel" };
                    results = new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel };
                    break;
                default:
                    labels = new[] { "OK" };
                    results = new[] { MessageBoxResult.OK };
                    break;
            }

            // Escape maps to the first No/Cancel/Close label, so for YesNoCancel it picks No, for
            // OKCancel Cancel, and for OK it gives -1.
            int cancel = FindCancel(labels);
            int idx = Run(caption, null, message, kind, labels, 0, cancel);
            // Unpicked results fall back per button set: No for YesNo, OK for OK, Cancel
            // otherwise.
            if (idx >= 0 && idx < results.Length) return results[idx];
            if (button == MessageBoxButton.YesNo) return MessageBoxResult.No;
            if (button == MessageBoxButton.OK) return MessageBoxResult.OK;
            return MessageBoxResult.Cancel;
        }

        /// <summary>
        /// Returns the index of the clicked button, the index of the first No/Cancel/Close label on
        /// Escape, or -1; the first button is always the default.
        /// </summary>
        public static int Ask(string title, string header, string message, DrabebexMsgKind kind, params string[] buttons)
        {
            if (buttons == null || buttons.Length == 0) buttons = new[] { "OK" };
            return Run(title, header, message, kind, buttons, 0, FindCancel(buttons));
        }

        /// <summary>
        /// Always shows the dialog with the given kind, bypassing both GuessKind and QuietSuccess.
        /// </summary>
        public static TaskDialogResult Kind(string title, string message, DrabebexMsgKind kind)
        {
            Ask(title, null, message, kind, "Close");
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Fail(string title, string message) { return Kind(title, message, DrabebexMsgKind.Error); }
        public static TaskDialogResult Done(string title, string message) { return Kind(title, message, DrabebexMsgKind.Success); }

        /// <summary>
        /// Exact, case-sensitive label comparison; returns -1 when no label matches, so Escape then
        /// yields -1.
        /// </summary>
        private static int FindCancel(string[] labels)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                string l = labels[i];
                if (l == "No" || l == "Cancel" || l == "Close") return i;
            }
            return -1;
        }

        /// <summary>
        /// Sums the numbers of labelled pairs by class and derives a kind from the totals. For
        /// example, "Created: 5, Failed: 2" gives Warning, "Failed: 2" alone gives Error, "Skipped:
        /// 3, Updated: 4" gives Warning, and all-zero counts give Warning. Returns false when no
        /// pair has a recognised label, so GuessKind falls through to its word checks.
        /// </summary>
        private static bool CountVerdict(string raw, out DrabebexMsgKind kind)
        {
            kind = DrabebexMsgKind.Info;
            long bad = 0, skip = 0, ok = 0; int pairs = 0;
            foreach (Match m in RxPair.Matches(raw))
            {
                string label = m.Groups[1].Value;
                long n;
                // A number too large for long is skipped and does not count as a pair.
                if (!long.TryParse(m.Groups[2].Value, out n)) continue;
                if (RxLabFail.IsMatch(label)) { bad += n; pairs++; }
                else if (RxLabSkip.IsMatch(label)) { skip += n; pairs++; }
                else if (RxLabOk.IsMatch(label)) { ok += n; pairs++; }
            }
            if (pairs == 0) return false;
            if (bad > 0) kind = ok > 0 ? DrabebexMsgKind.Warning : DrabebexMsgKind.Error;
            else if (skip > 0) kind = DrabebexMsgKind.Warning;
            else if (ok > 0) kind = DrabebexMsgKind.Success;
            else kind = DrabebexMsgKind.Warning;
            return true;
        }

        /// <summary>
        /// Checks run in priority order: a leading check, cross or warning symbol; labelled counts
        /// unless the title mentions error; failure words; warning words; completion words in the
        /// first line or title; otherwise Info.
        /// </summary>
        private static DrabebexMsgKind GuessKind(string title, string message)
        {
            string t = (title ?? "").ToLowerInvariant();
            string m = (message ?? "").Trim();
            if (m.Length > 0)
            {
                char c = m[0];
                if (c == '\u2714' || c == '\u2713') return DrabebexMsgKind.Success;
                if (c == '\u2718' || c == '\u2717' || c == '\u2715' || c == '\u2716') return DrabebexMsgKind.Error;
                if (c == '\u26A0') return DrabebexMsgKind.Warning;
            }

            string lc = m.ToLowerInvariant();
            // Zero-problem phrases are replaced in a separate copy, so "0 errors" does not trigger
            // RxFail while the lowercase original stays available for the symbol and prefix
            // checks.
            string strip = RxZeroBad.Replace(lc, " ");

            DrabebexMsgKind counted;
            if (!t.Contains("error") && CountVerdict(m, out counted))
            {
                // A count-based success is downgraded when failure words remain outside the
                // counts, e.g. "Created: 3 (1 error logged)" becomes Warning.
                if (counted == DrabebexMsgKind.Success && RxFail.IsMatch(strip)) counted = DrabebexMsgKind.Warning;
                return counted;
            }

            // Failure is reported as Error unless a check mark appears anywhere in the message,
            // which softens it to Warning.
            if (t.Contains("error") || RxFail.IsMatch(strip))
                return (lc.IndexOf('\u2714') < 0 && lc.IndexOf('\u2713') < 0) ? DrabebexMsgKind.Error : DrabebexMsgKind.Warning;
            if (lc.StartsWith("no ") || lc.StartsWith("please") || RxWarn.IsMatch(strip))
                return DrabebexMsgKind.Warning;

            // Only the first line of the stripped text is tested for success words, so a success
            // verb on a later line cannot make the message Success.
            string first = strip.Trim();
            int nl = first.IndexOf('\n');
            if (nl > 0) first = first.Substring(0, nl);
            if (RxOk.IsMatch(first) || RxOk.IsMatch(t)) return DrabebexMsgKind.Success;
            return DrabebexMsgKind.Info;
        }

        /// <summary>
        /// Looks for any character in the Arabic block U+0600 to U+06FF; Build uses the result to
        /// switch text to right-to-left flow.
        /// </summary>
        private static bool HasArabic(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c >= '\u0600' && c <= '\u06FF') return true;
            return false;
        }

        private static int Run(string title, string header, string message, DrabebexMsgKind kind,
            string[] buttons, int defIndex, int cancelIndex)
        {
            int result = -1;
            Action show = () =>
            {
                // Any exception from Build falls back to a plain Revit TaskDialog and returns -1,
                // so callers take their cancel or close path.
                try { result = Build(title, header, message, kind, buttons, defIndex, cancelIndex); }
                catch
                {
                    try
                    {
                        Autodesk.Revit.UI.TaskDialog.Show(string.IsNullOrEmpty(title) ? "DRABEBEX" : title, message ?? "");
                    }
                    catch { }
                    result = -1;
                }
            };
            // WPF windows need an STA thread; otherwise the dialog runs on a new STA thread and
            // Join blocks until it closes, with the result passed back through the captured
            // variable.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) show();
            else
            {
                var t = new Thread(() => show());
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
            }
            return result;
        }

        private static int Build(string title, string header, string message, DrabebexMsgKind kind, string[] buttons, int defIndex, int cancelIndex)
        {
            System.Windows.Media.SolidColorBrush accent;
            string glyph;
            // Maps the kind to the accent colour and the glyph shown in the round icon; unknown
            // kinds use the Info look.
            switch (kind)
            {
                case DrabebexMsgKind.Error: accent = SpTheme.RED; glyph = "\u2715"; break;
                case DrabebexMsgKind.Warning: accent = SpTheme.YELLOW; glyph = "!"; break;
                case DrabebexMsgKind.Success: accent = SpTheme.GREEN; glyph = "\u2713"; break;
                case DrabebexMsgKind.Question: accent = SpTheme.ACCENT; glyph = "?"; break;
                default: accent = SpTheme.ACCENT; glyph = "i"; break;
            }
            if (string.IsNullOrWhiteSpace(title)) title = "DRABEBEX";
            string headerText = string.IsNullOrWhiteSpace(header) ? title : header;
            message = message ?? "";
            bool hdrRtl = HasArabic(headerText);
            bool msgRtl = HasArabic(message);

            // Stays -1 unless a button or Escape sets it, e.g. when the window is closed from the
            // title bar.
            int picked = -1;
            var win = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 380,
                MaxWidth = 540,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = SpTheme.BG
            };
            // When the process has a main window, the dialog is owned by it and centred over it;
            // otherwise it stays centred on screen.
            using (var p = System.Diagnostics.Process.GetCurrentProcess())
            {
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(win).Owner = p.MainWindowHandle;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }

            var root = new System.Windows.Controls.StackPanel();

            var icon = new System.Windows.Controls.Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = accent, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = glyph, Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var headRow = new System.Windows.Controls.DockPanel { LastChildFill = true };
            System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            headRow.Children.Add(icon);
            headRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = headerText, FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = SpTheme.TEXT, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = hdrRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            });

            root.Children.Add(new System.Windows.Controls.Border
            {
                Background = SpTheme.PANEL,
                BorderBrush = accent,
                BorderThickness = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(16, 14, 18, 14),
                Child = headRow
            });

            if (message.Length > 0)
            {
                var msgText = new System.Windows.Controls.TextBlock
                {
                    Text = message, FontSize = 12, Foreground = SpTheme.TEXT,
                    TextWrapping = TextWrapping.Wrap,
                    FlowDirection = msgRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                };
                root.Children.Add(new System.Windows.Controls.ScrollViewer
                {
                    Content = msgText, MaxHeight = 340,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    Margin = new Thickness(18, 16, 18, 4)
                });
            }

            var footer = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(18, 14, 15, 16)
            };
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copies the loop variable so each click handler captures its own index rather
                // than the shared loop counter's final value.
                int idx = i;
                // The default button gets the accent colour and the others grey.
                var b = SpTheme.MakeButton(buttons[i], i == defIndex ? SpTheme.ACCENT : Util.Rgb(60, 60, 60), 0);
                b.MinWidth = 84; b.Height = 28;
                // IsDefault lets Enter activate the default button.
                b.IsDefault = (i == defIndex);
                b.Click += (s, e) => { picked = idx; win.Close(); };
                footer.Children.Add(b);
            }
            root.Children.Add(footer);

            win.Content = Util.WrapWithLogo(root, true);

            win.PreviewKeyDown += (s, e) =>
            {
                // Escape reports cancelIndex, which is -1 when no cancel-like label exists.
                if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; picked = cancelIndex; win.Close(); }
            };
            // Title-bar styling is applied once the native window handle exists.
            win.SourceInitialized += (s, e) => DrabebexTitleBar.Apply(win);
            win.Loaded += (s, e) => win.Activate();
            // ShowDialog blocks until the window closes, so picked holds the final choice when it
            // is returned.
            win.ShowDialog();
            return picked;
        }
    }
}
