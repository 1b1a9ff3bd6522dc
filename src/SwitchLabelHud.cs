/*
 * A topmost floating WPF panel that holds the current switch label and drives the switch-label
 * pick loop and a parameter picker through two Revit external events. The label is built from a
 * letter index from 0 to 25, a wrap count that adds apostrophes, the Caps Lock state, and a count
 * of 1 to 3 letters per click. Keys reach ProcessKey both from the window's KeyDown and from a
 * low-level global keyboard hook installed on Loaded and removed on Closed. ProcessKey changes
 * state through the window's Dispatcher. The pick state lives in the handler's Active and
 * LoopRunning flags, which Pause/Resume, Change Parameter and the handler's callbacks
 * (OnPickLoopEnded, OnParamChanged, OnLabelWrittenSuccessfully) read and update together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace DRABEBEX
{
    // ══════════════════════════════════════════════════════════════════
    //  HUD — Combined Number Switcher + Alphabet Label + Parameter Writer
    // ══════════════════════════════════════════════════════════════════
    public class SwitchLabelHud : Window
    {
        // ── Alphabet State ────────────────────────────────────────────
        private int  _currentIndex;
        /// <summary>
        /// _cycle counts how many times the alphabet has wrapped forward, and each wrap adds one
        /// apostrophe to every letter: index 2 on cycle 1 reads "c'".
        /// </summary>
        private int  _cycle;
        /// <summary>
        /// _labelCount is kept between 1 and 3; only the three count buttons and the 1/2/3 keys
        /// change it, and the first button is highlighted initially to match the starting value of
        /// 1.
        /// </summary>
        private int  _labelCount = 1;
        /// <summary>
        /// _capsOn chooses 'A' (65) or 'a' (97) as the base character in Letter; it starts false
        /// and is read from the real Caps Lock state once the window has loaded.
        /// </summary>
        private bool _capsOn;

        // ── Controls ──────────────────────────────────────────────────
        private TextBlock             _tbCurrentLabel;
        private TextBlock             _tbStatus;
        private Button[]              _countBtns;
        private Button                _btnPickState;
        private readonly UIApplication _uiApp;
        private readonly ExternalEvent _event;
        private readonly SwitchLabelHandler _handler;
        private readonly Document      _doc;
        private readonly SwitchLabelParamEventHandler _paramHandler;
        private readonly ExternalEvent _paramEvent;
        private TextBlock _tbParam;

        // ── Colors ────────────────────────────────────────────────────
        private static readonly SolidColorBrush
            BG_DARK    = C(28,  28,  28),
            BG_MID     = C(45,  45,  45),
            BG_PANEL   = C(38,  38,  38),
            FG_WHITE   = C(220, 220, 220),
            FG_GREY    = C(130, 130, 130),
            ACCENT     = C(0,   140, 120),
            ACCENT_HI  = C(0,   170, 150),
            BTN_GREY   = C(60,  60,  60);

        public SwitchLabelHud(UIApplication uiApp, ExternalEvent extEvent,
            SwitchLabelHandler handler, Document doc)
        {
            _uiApp   = uiApp;
            _event   = extEvent;
            _handler = handler;
            _doc     = doc;

            // Parameter-picking handler + its own external event
            _paramHandler = new SwitchLabelParamEventHandler { Hud = this };
            // The parameter handler gets its own ExternalEvent, separate from the pick-loop event,
            // so the parameter picker can be raised whether or not a pick loop is running; the
            // handler keeps a back-reference to this window in Hud.
            _paramEvent   = ExternalEvent.Create(_paramHandler);

            // Window properties
            Title                 = "DRABEBEX – Switch Label";
            Width                 = 280;
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            Topmost               = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Places the 280-wide window 310 pixels from the right edge of the primary screen,
            // leaving a 30-pixel gap, and 120 pixels from the top.
            Left                  = SystemParameters.PrimaryScreenWidth - 310;
            Top                   = 120;
            Background            = BG_DARK;
            ShowInTaskbar         = false;
            Focusable             = true;

            // Keyboard handling
            KeyDown += OnKeyDown;

            // The delegate is created here in the constructor, and InstallHook passes this same
            // field instance when it runs later on Loaded.
            _hookProc = HookCallback;
            // Install low-level keyboard hook while window is active
            Loaded += (s, e) =>
            {
                // The display is built before Loaded with lowercase letters, so it is refreshed
                // here once the real Caps Lock state is known.
                _capsOn = CapsLockOn();
                RefreshLabel();
                // Install hook AFTER window is fully loaded (Focusable must be true)
                InstallHook();
            };

            Closed += (s, e) =>
            {
                _handler.Active = false;    // stop the pick loop from raising again
                // Active is cleared before Escape is posted, so when the running loop ends,
                // OnPickLoopEnded sees Active false and does not raise a new loop.
                CancelRunningPick();
                RemoveHook();
                // Dropping the parameter handler's reference to this window means it no longer
                // points at a closed HUD.
                _paramHandler.Hud = null;
            };

            BuildUI();
            RefreshPickButton();
            // The status is set only after BuildUI, because SetStatus does nothing while _tbStatus
            // is still null.
            SetStatus("Active — click a Lighting Fixture/Device  [" + CurrentLabel + "]");
        }

        // While a pick loop is running, tell Revit (via its main window) to end it,
        // instead of leaving the hosted selection loop running in the background
        // when the HUD is closed or paused.
        private void CancelRunningPick()
        {
            // There is nothing to cancel when no loop is running; ending a loop means posting an
            // Escape key-down and key-up pair to Revit's main window, and any failure is ignored.
            if (_handler == null || !_handler.LoopRunning) return;
            try
            {
                var mainWin = _uiApp.MainWindowHandle;
                if (mainWin == IntPtr.Zero) return;
                // PostMessage queues the messages and returns at once, so the loop may still be
                // running right after this call; that is why callers show a status telling the
                // user to press Esc.
                PostMessage(mainWin, WM_KEYDOWN,   (IntPtr)VK_ESCAPE, IntPtr.Zero);
                PostMessage(mainWin, WM_KEYUP_MSG, (IntPtr)VK_ESCAPE, IntPtr.Zero);
            }
            catch { }
        }

        // ── Low-level keyboard hook (intercepts Space before Revit) ──────
        // Must be stored as a field so GC doesn't collect it while the hook is active
        private LowLevelKeyboardProc _hookProc;

        private void InstallHook()
        {
            // A non-zero _hookId means a hook is already live, so a second Loaded event cannot
            // install a second hook.
            if (_hookId != IntPtr.Zero) return;
            // The main module's handle of the current process is passed as hMod, and thread id 0
            // asks for a system-wide hook, as WH_KEYBOARD_LL hooks are global.
            using (System.Diagnostics.Process p =
                   System.Diagnostics.Process.GetCurrentProcess())
                using (System.Diagnostics.ProcessModule m = p.MainModule)
                    _hookId = SetWindowsHookEx(WH_KEYBOARD_LL,
                        _hookProc, GetModuleHandle(m.ModuleName), 0);
        }

        private void RemoveHook()
        {
            if (_hookId == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hookId);
            // Resetting the id lets a second RemoveHook call return early and allows InstallHook
            // to run again.
            _hookId = IntPtr.Zero;
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must be passed straight on; only key-down and system key-down
            // messages are inspected, so key-up messages always pass through.
            if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
            {
                // The first 32-bit field of the KBDLLHOOKSTRUCT that lParam points to is the
                // virtual-key code, which KeyInterop turns into a WPF Key.
                int vkCode = System.Runtime.InteropServices.Marshal.ReadInt32(lParam);
                Key key    = KeyInterop.KeyFromVirtualKey(vkCode);

                // IsLoaded blocks key handling before the window is shown and after it has closed,
                // since a global hook can fire while the window's controls are missing or gone.
                // Label keys are only taken while this window or, during picking, Revit's main
                // window is in the foreground; Caps Lock is always tracked.
                if (IsLoaded && (key == Key.CapsLock || HookTargetActive()) && ProcessKey(key))
                    return (IntPtr)1;             // swallow — window handled it
            }
            // Unhandled keys are passed to the next hook, so Revit and other applications still
            // receive them.
            return CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        private bool HookTargetActive()
        {
            // The target is this window when it has focus, or Revit's main window but only while
            // picking is active; any other foreground window receives its keys untouched, except
            // that Caps Lock is still tracked.
            IntPtr fg = GetForegroundWindow();
            return fg == new System.Windows.Interop.WindowInteropHelper(this).Handle
                || (_handler.Active && fg == _uiApp.MainWindowHandle);
        }

        // ── Build UI ──────────────────────────────────────────────────
        private void BuildUI()
        {
            var stack = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };

            // ── Title ──
            stack.Children.Add(new TextBlock
            {
                Text       = "SWITCH LABEL",
                Foreground = FG_GREY,
                FontSize   = 9,
                FontWeight = FontWeights.Bold,
                Margin     = new Thickness(0, 0, 0, 6),
            });

            // ── Current Letter Display ──
            var displayBorder = new Border
            {
                Background   = BG_MID,
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(0, 8, 0, 8),
                Margin       = new Thickness(0, 0, 0, 10),
            };
            // The display starts from CurrentLabel at build time and is later updated by
            // RefreshLabel and by the Caps Lock path in ProcessKey.
            _tbCurrentLabel = new TextBlock
            {
                Text                = CurrentLabel,
                Foreground          = ACCENT,
                FontSize            = 36,
                FontWeight          = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily          = new FontFamily("Consolas"),
            };
            displayBorder.Child = _tbCurrentLabel;
            stack.Children.Add(displayBorder);

            // ── Label Count ──
            stack.Children.Add(new TextBlock
            {
                Text       = "LABELS PER CLICK",
                Foreground = FG_GREY,
                FontSize   = 9,
                Margin     = new Thickness(0, 0, 0, 4),
            });

            var countsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 0, 0, 10),
            };

            // ── Count Buttons ──
            _countBtns = new Button[3];
            // Each button stores its own count in Tag, and the shared click handler reads the
            // count back from the sender, so the three buttons need no separate handlers.
            for (int n = 1; n <= 3; n++)
            {
                int capN = n;
                var btn = new Button
                {
                    Content = n.ToString(),
                    Width   = 54,
                    Height  = 28,
                    Margin  = new Thickness(0, 0, n < 3 ? 6 : 0, 0),
                    Background      = n == _labelCount ? ACCENT : BTN_GREY,
                    Foreground      = FG_WHITE,
                    BorderThickness = new Thickness(0),
                    FontSize        = 13,
                    FontWeight      = FontWeights.Bold,
                    Tag             = capN,
                };
                btn.Click += (s, e) =>
                {
                    // The button colours and the label are both refreshed, because a count of 2 or
                    // 3 changes the label text (for example "a" becomes "a,b").
                    _labelCount = (int)(s as Button).Tag;
                    RefreshCountButtons();
                    RefreshLabel();
                };
                _countBtns[n - 1] = btn;
                countsPanel.Children.Add(btn);
            }
            stack.Children.Add(countsPanel);

            // ── Hints ──
            stack.Children.Add(new TextBlock
            {
                Text       = "Click any fixture/device → instantly assigns the label shown above\n" +
                             "Space / Enter → next letter\n" +
                             "Type a letter → jump to it\n" +
                             "Caps Lock → toggle CAPITAL/small\n" +
                             "Esc → stop picking",
                Foreground = FG_GREY,
                FontSize   = 10,
                Margin     = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap,
            });

            // ── Next / Prev ──
            var navPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 0, 0, 10),
            };
            var btnPrev = NavBtn("◀ Prev");
            // Prev and Next use Advance, which also sets the status line; typing a letter uses
            // JumpTo, which resets the apostrophe cycle instead.
            btnPrev.Click += (s, e) => Advance(-1);
            navPanel.Children.Add(btnPrev);
            navPanel.Children.Add(new Border { Width = 6 });
            var btnNext = NavBtn("Next ▶");
            btnNext.Width = 100;
            btnNext.Click += (s, e) => Advance(+1);
            navPanel.Children.Add(btnNext);
            stack.Children.Add(navPanel);

            // ── Stop Picking ──
            _btnPickState = new Button
            {
                Content         = "■  Stop Picking",
                Height          = 34,
                Background      = ACCENT,
                Foreground      = FG_WHITE,
                BorderThickness = new Thickness(0),
                FontSize        = 13,
                FontWeight      = FontWeights.SemiBold,
                Margin          = new Thickness(0, 0, 0, 8),
            };
            // The button toggles between pause and resume and never closes the window; its text
            // and colour come from RefreshPickButton.
            _btnPickState.Click += (s, e) => TogglePicking();
            stack.Children.Add(_btnPickState);

            // ── Status ──
            _tbStatus = new TextBlock
            {
                Text       = "Ready",
                Foreground = FG_GREY,
                FontSize   = 10,
                TextWrapping = TextWrapping.Wrap,
            };
            stack.Children.Add(_tbStatus);

            // ── Change Parameter ──
            var btnParam = new Button
            {
                Content         = "Change Parameter",
                Height          = 28,
                Foreground      = FG_WHITE,
                BorderThickness = new Thickness(0),
                Cursor          = System.Windows.Input.Cursors.Hand,
                Margin          = new Thickness(0, 8, 0, 0),
                ToolTip         = "Choose which project parameter receives the switch label",
                Template        = Util.MakeDarkButtonTemplate(BTN_GREY, FG_WHITE, BG_MID, FG_GREY),
            };
            // Remembers whether picking was active, ends any running loop so the parameter picker
            // does not compete with it, and then queues the parameter event; OnParamChanged
            // resumes picking afterwards if it was active before.
            btnParam.Click += (s, e) =>
            {
                _resumeAfterParam = _handler.Active;      // remember the pick state
                if (_handler.LoopRunning)
                {
                    _handler.Active = false;              // let the running pick exit on its own
                    CancelRunningPick();
                    SetStatus("Ending the current pick…  (press Esc if it does not stop)");
                }
                else
                {
                    SetStatus("Opening parameter picker…");
                }
                RefreshPickButton();
                _paramEvent.Raise();                      // run parameter picker
            };
            stack.Children.Add(btnParam);

            // The parameter name is read once here from SwitchLabelHandler.PARAM_NAME, and
            // OnParamChanged rereads it after a change.
            _tbParam = new TextBlock
            {
                Text       = "Parameter:  " + SwitchLabelHandler.PARAM_NAME,
                Foreground = FG_GREY,
                FontSize   = 10,
                Margin     = new Thickness(0, 6, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            stack.Children.Add(_tbParam);

            Content = Util.WrapWithLogo(stack, true);
        }

        // ── Label building with ALL-CAPS cycling ──────────────────────
        private string CurrentLabel
        {
            // With one label per click, this is just the current letter; otherwise it lists
            // consecutive letters joined by commas, and any letter that wraps past z restarts at a
            // and gets one extra apostrophe: index 24, cycle 0, count 3, caps off gives "y,z,a'".
            get
            {
                if (_labelCount == 1) return Letter(_currentIndex);
                var parts = new List<string>();
                for (int k = 0; k < _labelCount; k++)
                {
                    string s = Letter((_currentIndex + k) % 26);
                    if (_currentIndex + k > 25) s += "'";
                    parts.Add(s);
                }
                return string.Join(",", parts);
            }
        }

        // For use in SwitchLabelHandler
        public string CurrentLabelPublic => CurrentLabel;

        /// <summary>
        /// Adds idx to the base character, so idx must be 0 to 25, and then appends one apostrophe
        /// per completed cycle: idx 0 on cycle 2 with caps on gives "A''".
        /// </summary>
        private string Letter(int idx)
        {
            string l = ((char)((_capsOn ? 65 : 97) + idx)).ToString();
            if (_cycle > 0)
                l += new string('\'', _cycle);
            return l;
        }

        /// <summary>
        /// Going forward past z returns to a and adds a cycle; going back past a returns to z and
        /// removes a cycle, but never below 0. So Next on z at cycle 1 gives "a''", and Prev on a
        /// at cycle 0 gives "z".
        /// </summary>
        private void Advance(int direction)
        {
            int next = _currentIndex + direction;
            if (next > 25)       { _currentIndex = 0;  _cycle++; }
            else if (next < 0)   { _currentIndex = 25; _cycle = Math.Max(0, _cycle - 1); }
            else                 { _currentIndex = next; }
            RefreshLabel();
            SetStatus("Label → " + CurrentLabel);
        }

        private void JumpTo(int idx)
        {
            // Typing a letter jumps to it and clears every apostrophe, because the cycle returns
            // to 0.
            _currentIndex = idx;
            _cycle        = 0;
            RefreshLabel();
        }

        // ── Keyboard ──────────────────────────────────────────────────
        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Caps Lock is already tracked by the hook.
            if (e.Key != Key.CapsLock && ProcessKey(e.Key)) e.Handled = true;
        }

        // ── Win32 Hook P/Invoke ───────────────────────────────────────
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN     = 0x0100;
        private const int WM_SYSKEYDOWN  = 0x0104;

        /// <summary>
        /// The signature matches the native low-level keyboard callback, so the hook can call back
        /// into HookCallback.
        /// </summary>
        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SetWindowsHookEx(int idHook,
            LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr CallNextHookEx(IntPtr hhk,
            int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The low-order bit of the returned value holds the toggle state; CapsLockOn reads Caps
        /// Lock from that bit.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private const int    VK_CAPITAL   = 0x14;
        private const uint   WM_KEYUP_MSG = 0x0101;
        private const int    VK_ESCAPE    = 0x1B;

        /// <summary>
        /// Zero means no hook is installed; InstallHook and RemoveHook both use this to guard
        /// against repeated calls.
        /// </summary>
        private IntPtr _hookId = IntPtr.Zero;

        private static bool CapsLockOn()
        { return (GetKeyState(VK_CAPITAL) & 1) != 0; }

        /// <summary>
        /// Returns true if the key was handled and should not reach Revit.
        /// </summary>
        private bool ProcessKey(Key key)
        {
            if (key == Key.CapsLock)
            {
                // GetKeyState is already updated by the system before our hook fires,
                // so negating the current state gives us the correct NEW state.
                bool newCaps = (GetKeyState(VK_CAPITAL) & 1) == 0;
                // Dispatcher.Invoke applies the change on the window's dispatcher thread, so the
                // hook path and the KeyDown path update the state in the same way.
                Dispatcher.Invoke(() =>
                {
                    _capsOn = newCaps;
                    if (_tbCurrentLabel != null) _tbCurrentLabel.Text = CurrentLabel;
                    SetStatus(_capsOn
                        ? "CAPS ON — Label → " + CurrentLabel
                        : "caps off — Label → " + CurrentLabel);
                });
                return false;  // let caps lock toggle normally
            }

            // Space / Enter → advance while picking
            if (key == Key.Space || key == Key.Enter)
            {
                // Space and Enter each move the label forward by one letter, exactly like the Next
                // button.
                Dispatcher.Invoke(() => Advance(+1));
                // Space and Enter are swallowed while this window is in front, or while picking
                // in Revit's main window.
                return true;  // consumed — does not reach Revit
            }

            // Number count keys 1/2/3
            int newCount = 0;
            // Both the main-row digits and the numeric keypad set the count; other digits fall
            // through and reach Revit.
            if      (key == Key.D1 || key == Key.NumPad1) newCount = 1;
            else if (key == Key.D2 || key == Key.NumPad2) newCount = 2;
            else if (key == Key.D3 || key == Key.NumPad3) newCount = 3;
            if (newCount > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    _labelCount = newCount;
                    RefreshCountButtons();
                    RefreshLabel();
                    SetStatus($"Count → {_labelCount}  |  Label → {CurrentLabel}");
                });
                return true;
            }

            // A–Z → jump to that letter
            if (key >= Key.A && key <= Key.Z)
            {
                // Key.A to Key.Z are consecutive in the WPF Key enum, so the difference gives the
                // letter index: Key.D minus Key.A is 3.
                int idx = (int)key - (int)Key.A;
                Dispatcher.Invoke(() => { JumpTo(idx); SetStatus("Label → " + CurrentLabel); });
                return true;
            }

            // Every other key, including Escape, is left alone, so Revit can still end a pick
            // itself.
            return false;  // not a label key → let Revit handle it
        }

        // ── Pick toggle — never closes the window ─────────────────────
        private void TogglePicking()
        {
            // Pausing clears Active and posts Escape to Revit; the status depends on whether the
            // loop is still running after that request.
            if (_handler.Active)
            {
                _handler.Active = false;
                CancelRunningPick();
                SetStatus(_handler.LoopRunning
                    ? "Pausing…  (press Esc if the pick does not end)"
                    : "Paused — click Resume to continue");
            }
            else
            {
                // The handler receives the current label before it is made active, so the next
                // click writes what the display shows; an event is raised only when no loop exists
                // yet.
                _handler.LabelToWrite = CurrentLabel;
                _handler.Active       = true;
                SetStatus("Active — click a Lighting Fixture/Device  [" + CurrentLabel + "]");
                // Only start a new pick loop if one isn't already running
                if (!_handler.LoopRunning)
                    _event.Raise();
            }
            RefreshPickButton();
        }

        // Called by SwitchLabelHandler when pick mode turns itself off
        public void OnPickStateChanged()
        {
            // Refreshes the button to match the handler's Active flag and repeats the status
            // message used when picking starts.
            RefreshPickButton();
            SetStatus("Active — click a Lighting Fixture/Device  [" + CurrentLabel + "]");
        }

        // Called by SwitchLabelHandler when its internal selection loop ends
        public void OnPickLoopEnded()
        {
            // If the loop has finished while picking is still active, a new loop is raised at
            // once, so the user keeps picking without pressing Resume.
            if (_handler.Active && !_handler.LoopRunning)
            {
                // Loop ended while picking is still active: restart it so Resume
                // still works without a second click.
                _event.Raise();
                RefreshPickButton();
                return;
            }
            RefreshPickButton();
            // While a parameter change is pending, OnParamChanged sets the status and restarts
            // picking, so nothing more happens here.
            if (_resumeAfterParam) return;     // parameter-change handler restarts it
            // The handler's LoopError message, when set, replaces the plain paused message.
            SetStatus(_handler.LoopError ?? "Paused — click Resume to continue");
        }

        private void RefreshPickButton()
        {
            // The button is null until BuildUI has run; after that, the label and colour always
            // follow the handler's Active flag.
            if (_btnPickState == null) return;
            if (_handler.Active)
            {
                _btnPickState.Content    = "■  Pause";
                _btnPickState.Background = ACCENT;
            }
            else
            {
                _btnPickState.Content    = "▷  Resume";
                _btnPickState.Background = BTN_GREY;
            }
        }

        /// <summary>
        /// Shows the handler's LabelToWrite and LastWrittenTo; the label itself stays where it is
        /// until the user advances it.
        /// </summary>
        public void OnLabelWrittenSuccessfully()
        {
            // Don't advance again — the click already set the correct label
            SetStatus($"✔  Written: {_handler.LabelToWrite} → {_handler.LastWrittenTo}   |   Press Space/Enter for next label");
        }

        // ── Parameter picker ──────────────────────────────────────────

        private bool _resumeAfterParam;

        /// <summary>
        /// Refreshes the parameter name, shows the picker's message and, if picking was active
        /// before Change Parameter was clicked, hands the handler the current label and reactivates
        /// it.
        /// </summary>
        public void OnParamChanged(bool ok, string msg)
        {
            if (_tbParam != null)
                _tbParam.Text = "Parameter:  " + SwitchLabelHandler.PARAM_NAME;
            SetStatus(msg);

            if (_resumeAfterParam)
            {
                _resumeAfterParam     = false;
                // The label is copied again here because the user may have changed it while the
                // picker was open.
                _handler.LabelToWrite = CurrentLabel;
                _handler.Active       = true;
                // Only start a new pick loop if the old one already ended —
                // raising the event while a loop is still running would open a second one.
                if (!_handler.LoopRunning)
                    _event.Raise();
            }
            RefreshPickButton();
        }

        private void RefreshLabel()
        {
            // The null check lets this run safely before BuildUI has created the display.
            if (_tbCurrentLabel != null) _tbCurrentLabel.Text = CurrentLabel;
        }

        private void RefreshCountButtons()
        {
            if (_countBtns == null) return;
            // Highlights the button whose position plus one equals _labelCount and greys out the
            // other two.
            for (int i = 0; i < 3; i++)
                _countBtns[i].Background = (i + 1 == _labelCount) ? ACCENT : BTN_GREY;
        }

        private void SetStatus(string text)
        {
            // Calls made before BuildUI are silently dropped, because the status text block does
            // not exist yet.
            if (_tbStatus != null) _tbStatus.Text = text;
        }

        // ── Style helpers ─────────────────────────────────────────────
        private static SolidColorBrush C(byte r, byte g, byte b)
            => new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

        /// <summary>
        /// Builds a plain grey 100-wide navigation button; the callers attach their own click
        /// handlers.
        /// </summary>
        private static Button NavBtn(string label)
        {
            return new Button
            {
                Content         = label,
                Width           = 100,
                Height          = 28,
                Background      = BTN_GREY,
                Foreground      = FG_WHITE,
                BorderThickness = new Thickness(0),
                FontSize        = 12,
            };
        }
    }
}
