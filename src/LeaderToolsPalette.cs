/*
 * Builds a WPF tool window for Revit tag and leader work, with a three-tab bar that swaps one of
 * three prebuilt pages into a shared content area. The Tag page has a row of three mode buttons
 * that show one of three panels (Mode 1, Mode 2, Default Tag) and collapse the other two,
 * restyling the buttons to match. The window holds an ExternalEvent and its handler, which are
 * passed in at construction. It also keeps per-panel input state in fields: pick points, counters,
 * direction flags and the widgets whose text is read as offsets and angles.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WF = System.Windows.Forms;
using Autodesk.Revit.UI.Selection;
using System.Windows;
using System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Visibility = System.Windows.Visibility;

namespace DRABEBEX {
// ══════════════════════════════════════════════════════════════════════════════
//  TAG & LEADER TOOLS PALETTE
// ══════════════════════════════════════════════════════════════════════════════
public partial class LeaderToolsPalette : Window {
    // ── Revit event handles ─────────────────────────────────────────────────────
    private readonly ExternalEvent        _extEvent;
    /// <summary>
    /// Stored once in the constructor alongside _extEvent and never reassigned, since both are
    /// readonly.
    /// </summary>
    private readonly LeaderToolsHandler   _handler;
    /// <summary>
    /// Assigned to each new palette in its constructor and reset to null by that palette's Closed
    /// handler, so static code can reach the open window without holding a reference.
    /// </summary>
    public static LeaderToolsPalette ActiveWindow { get; private set; }


    // ── Revit state ─────────────────────────────────────────────────────────────
    private XYZ _pickPoint;
    /// <summary>
    /// Starts at zero for each new palette because it is an instance field.
    /// </summary>
    private int _tagCounter = 0;

    private TextBlock _pickLabel;

    // ── Mode 1 “Start Position” widgets ─────────────────────────────────────────
    private Button _btnStartMode;
    private bool   _startModePickPoint = true;

    // ── Mode 1 “Create” widgets ─────────────────────────────────────────────────
    private TextBox      _tbVertOff, _tbHorizOff, _tbAngle;
    /// <summary>
    /// True means right (or top for the next flag); the direction buttons are presumably styled
    /// from these defaults, so the stored value and the button label should change together.
    /// </summary>
    private bool         _horizDirRight = true;
    private bool         _vertDirTop    = true;
    private Button       _btnHorizDir, _btnVertDir;
    private CheckBox     _cbAddLeader;

    // ── Position Tags (Mode 1 sub-panel) ────────────────────────────────────────
    private XYZ          _posPickPoint;
    private int          _posCounter    = 0;
    private TextBlock    _posPickLabel;
    private TextBox      _tbPosVertOff;
    private TextBox      _tbPosHorizOff;
    private bool         _posHorizDirRight = true;
    private bool         _posVertDirTop    = true;
    private Button       _btnPosVertDir;
    private Button       _btnPosHorizDir;
    private Button       _btnPosStartMode;
    private bool         _posStartModePickPoint = true;

    // ── Leader Tools palette widgets ────────────────────────────────────────────
    private TextBox      _tbLdrOffset;
    private Button       _btnLdrOffsetDir;
    private bool         _ldrDirRight = true;
    private TextBox      _tbLdrAngle;

    // ── Tag Mode 1/2 ────────────────────────────────────────────────────────────
    private StackPanel   _mode1Panel;
    private StackPanel   _mode2Panel;
    /// <summary>
    /// Set true only by the Mode 1 button and false by both Mode 2 and Default Tag, so a false
    /// value does not tell those two panels apart.
    /// </summary>
    private bool         _tagMode1Active = true;

    private TextBox      _tbM2HorizOff;
    private TextBox      _tbM2VertOff;
    private Button       _btnM2HorizDir;
    private Button       _btnM2VertDir;
    private bool         _m2HorizRight  = true;
    private bool         _m2VertTop     = true;

    private ComboBox     _cmbM2Category;
    private ComboBox     _cmbM2TagFamily;
    private ComboBox     _cmbM2TagType;
    private TextBlock    _m2SelCatLabel;
    private TextBlock    _m2SelFamilyLabel;
    private TextBlock    _m2SelTypeLabel;
    private TextBlock    _m2StatusLabel;

    private Button       _btnM2LeaderYes;
    private Button       _btnM2LeaderNo;
    private bool         _m2LeaderYes = true;
    private StackPanel   _m2AngleRow;
    private TextBox      _tbM2Angle;

    /// <summary>
    /// Both flags default to true, so Mode 2 starts in create mode and acts on the selection.
    /// </summary>
    private bool         _m2IsCreate      = true;
    private bool         _m2ScopeSelected = true;

    private int          _tagSubMode      = 1;

    // ── Default Tag ─────────────────────────────────────────────────────────────
    private StackPanel                           _defaultTagPanel;
    private readonly List<DefaultTagEntry>        _defaultTagEntries = new();
    private StackPanel                           _dtListPanel;
    private readonly List<DtRow>                 _dtRows            = new();
    private bool                                 _dtSuppressSave;

    // ── Comments tab widgets ────────────────────────────────────────────────────
    private readonly System.Collections.ObjectModel.ObservableCollection<StoredComment>       _storedComments = new();
    private                         TextBox  _tbActiveComment;
    private                         ListView _lvComments;

    // ══════════════════════════════════════════════════════════════════════════
    //  CONSTRUCTOR
    // ══════════════════════════════════════════════════════════════════════════
    public LeaderToolsPalette(ExternalEvent extEvent, LeaderToolsHandler handler)
    {
        // The event and handler are stored before any UI is built, so page builders and click
        // handlers that run later can rely on them.
        _extEvent = extEvent;
        _handler  = handler;
        // Set before any other setup, so ActiveWindow points at this instance even while its pages
        // are still being built.
        ActiveWindow = this;   // track this instance
        Title            = "Tag & Leader Tools";
        Width            = 420;
        // Width stays fixed at 420 while height follows the current page, so a shorter or taller
        // tab resizes the window vertically.
        SizeToContent    = SizeToContent.Height;
        ResizeMode       = ResizeMode.CanResizeWithGrip;
        WindowStyle      = WindowStyle.ToolWindow;
        Topmost          = false;
        Background       = C_BG;
        // CenterOwner only centres the window when an Owner has been set; without an owner WPF
        // places it as if the location were Manual.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Closed += (s, e) => { ActiveWindow = null; }; // clear when closed
        // Merged into the window's resources before the pages are built, so its entries apply to
        // every element created below through normal resource lookup.
        Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

        // Root layout
        var outerRoot = new DockPanel();

        // ── Tab bar ────────────────────────────────────────────────────────────
        var tabBar = new Grid { Background = C_HEADER };
        // Three default star columns give each tab button an equal third of the bar width.
        tabBar.ColumnDefinitions.Add(new ColumnDefinition());
        tabBar.ColumnDefinitions.Add(new ColumnDefinition());
        tabBar.ColumnDefinitions.Add(new ColumnDefinition());

        // Tab content area
        var tabContent = new Border { Background = C_BG };

        // All three pages are built once, here, and each tab click only swaps which instance is
        // the Border's child, so typed values and field state survive switching tabs.
        var pageTag     = BuildTagPage();
        var pageLeader  = BuildLeaderPage();
        var pageComment = BuildCommentPage();

        // The Tag page is shown first, matching the ActivateTab call on the Tag button below.
        tabContent.Child = pageTag; // default tab

        var btnTabTag     = MakeTab("Tag", 0);
        var btnTabLeader  = MakeTab("Leader", 1);
        var btnTabComment = MakeTab("Comment", 2);

        Grid.SetColumn(btnTabTag,     0);
        Grid.SetColumn(btnTabLeader,  1);
        Grid.SetColumn(btnTabComment, 2);

        tabBar.Children.Add(btnTabTag);
        tabBar.Children.Add(btnTabLeader);
        tabBar.Children.Add(btnTabComment);

        // Sets the starting highlight directly because no click event fires for the default tab.
        ActivateTab(btnTabTag, C_BTN_HO);

        // Each handler restyles all three buttons so exactly one looks active. It then resets
        // SizeToContent, because dragging the resize grip switches WPF to Manual sizing and the
        // window would otherwise keep the old height for the new page.
        btnTabTag.Click += (s, e) =>
        {
            ActivateTab(btnTabTag, C_BTN_HO);
            DeactivateTab(btnTabLeader);
            DeactivateTab(btnTabComment);
            tabContent.Child = pageTag;
            SizeToContent = SizeToContent.Height;
        };
        btnTabLeader.Click += (s, e) =>
        {
            DeactivateTab(btnTabTag);
            ActivateTab(btnTabLeader, C_BTN_HO);
            DeactivateTab(btnTabComment);
            tabContent.Child = pageLeader;
            SizeToContent = SizeToContent.Height;
        };
        btnTabComment.Click += (s, e) =>
        {
            DeactivateTab(btnTabTag);
            DeactivateTab(btnTabLeader);
            ActivateTab(btnTabComment, C_BTN_HO);
            tabContent.Child = pageComment;
            SizeToContent = SizeToContent.Height;
        };

        // Only the tab bar is docked; as the last child, the content Border fills the remaining
        // space by DockPanel's default LastChildFill.
        DockPanel.SetDock(tabBar, Dock.Top);
        outerRoot.Children.Add(tabBar);
        outerRoot.Children.Add(tabContent);

        // The whole layout is handed to Util.WrapWithLogo, and whatever it returns becomes the
        // window content, so the tab bar and pages sit inside that wrapper.
        Content = Util.WrapWithLogo(outerRoot, true);
    }

    // ── Tab helpers ──────────────────────────────────────────────────────────────
    private Button MakeTab(string label, int col)
    {
        // The 2-pixel bottom border exists even when transparent, so ActivateTab only recolours it
        // and the button height never shifts when a tab is selected.
        var b = new Button
        {
            Content = label, Height = 30, FontSize = 11, FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0, 0, 0, 2),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Background = C_HEADER, Foreground = C_SUB,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        return b;
    }
    /// <summary>
    /// The accent brush becomes the underline colour; the background switches to the page colour so
    /// the active tab visually joins the content below it.
    /// </summary>
    private void ActivateTab(Button b, System.Windows.Media.SolidColorBrush accent)
    {
        b.Background  = C_BG;
        b.Foreground  = C_TEXT;
        b.BorderBrush = accent;
    }
    /// <summary>
    /// Restores exactly the colours MakeTab starts with, so an inactive tab looks the same as a
    /// freshly built one.
    /// </summary>
    private void DeactivateTab(Button b)
    {
        b.Background  = C_HEADER;
        b.Foreground  = C_SUB;
        b.BorderBrush = System.Windows.Media.Brushes.Transparent;
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  TAG PAGE
    // ══════════════════════════════════════════════════════════════════════════
    private StackPanel BuildTagPage()
    {
        // The page is a StackPanel holding the mode selector followed by all three mode panels.
        // Switching modes only changes their Visibility, and Collapsed panels take no space.
        var page = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };


        // ── Section: Mode ─────────────────────────────────────────────────────
        var modeSect = new Border { Background = C_SECT, CornerRadius = new CornerRadius(6),
                                     Padding = new Thickness(8, 6, 8, 8), Margin = new Thickness(0, 0, 0, 8) };
        var modeStack = new StackPanel();
        modeStack.Children.Add(SectLabel("Mode"));
        var modeRow = new StackPanel { Orientation = Orientation.Horizontal };

        // Mode 1 and Mode 2 carry a right margin of 4 to space them from the next button; Default
        // Tag is last and has none.
        var btnMode1 = new Button { Content = "Mode 1", Height = 26, Width = 118, FontSize = 10,
                                     FontWeight = FontWeights.SemiBold,
                                     Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0),
                                     Cursor = System.Windows.Input.Cursors.Hand };
        var btnMode2 = new Button { Content = "Mode 2", Height = 26, Width = 118, FontSize = 10,
                                     FontWeight = FontWeights.SemiBold,
                                     Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(0),
                                     Cursor = System.Windows.Input.Cursors.Hand };
        var btnDefaultTag = new Button { Content = "Default Tag", Height = 26, Width = 118, FontSize = 10,
                                          FontWeight = FontWeights.SemiBold,
                                          BorderThickness = new Thickness(0),
                                          Cursor = System.Windows.Input.Cursors.Hand };

        // Start: Mode 1 active (highlighted), Mode 2, Default Tag inactive
        ApplyDirBtnStyle(btnMode1,       "Mode 1",       true);
        // ApplyDirBtnStyle receives the label along with the active flag, and the click handlers
        // below reuse the same labels when restyling.
        ApplyDirBtnStyle(btnMode2,       "Mode 2",       false);
        ApplyDirBtnStyle(btnDefaultTag,  "Default Tag",  false);

        // Build panels
        _mode1Panel      = BuildMode1Panel();
        // The panels are built here and stored in fields before the click handlers are attached,
        // because the handlers read the fields rather than local variables.
        _mode2Panel      = BuildMode2Panel();
        _defaultTagPanel = BuildDefaultTagPanel();

        // Only Mode 1 stays visible at start, consistent with _tagMode1Active defaulting to true.
        _mode2Panel.Visibility      = Visibility.Collapsed;
        _defaultTagPanel.Visibility = Visibility.Collapsed;

        // Each handler sets all three Visibility values and all three button styles, not just the
        // changed ones, so the page stays consistent whichever mode was active before.
        btnMode1.Click += (s, e) => {
            _tagMode1Active = true;
            _mode1Panel.Visibility      = Visibility.Visible;
            _mode2Panel.Visibility      = Visibility.Collapsed;
            _defaultTagPanel.Visibility = Visibility.Collapsed;
            ApplyDirBtnStyle(btnMode1,      "Mode 1",      true);
            ApplyDirBtnStyle(btnMode2,      "Mode 2",      false);
            ApplyDirBtnStyle(btnDefaultTag, "Default Tag", false);
        };
        btnMode2.Click += (s, e) => {
            _tagMode1Active = false;
            _mode1Panel.Visibility      = Visibility.Collapsed;
            _mode2Panel.Visibility      = Visibility.Visible;
            _defaultTagPanel.Visibility = Visibility.Collapsed;
            ApplyDirBtnStyle(btnMode1,      "Mode 1",      false);
            ApplyDirBtnStyle(btnMode2,      "Mode 2",      true);
            ApplyDirBtnStyle(btnDefaultTag, "Default Tag", false);
        };
        btnDefaultTag.Click += (s, e) => {
            _tagMode1Active = false;
            _mode1Panel.Visibility      = Visibility.Collapsed;
            _mode2Panel.Visibility      = Visibility.Collapsed;
            _defaultTagPanel.Visibility = Visibility.Visible;
            ApplyDirBtnStyle(btnMode1,      "Mode 1",      false);
            ApplyDirBtnStyle(btnMode2,      "Mode 2",      false);
            ApplyDirBtnStyle(btnDefaultTag, "Default Tag", true);
        };

        // Buttons are added in display order left to right, matching the Mode 1, Mode 2, Default
        // Tag order of the panels added below.
        modeRow.Children.Add(btnMode1);
        modeRow.Children.Add(btnMode2);
        modeRow.Children.Add(btnDefaultTag);
        modeStack.Children.Add(modeRow);
        modeSect.Child = modeStack;
        page.Children.Add(modeSect);

        // ── Mode 1 panel ──────────────────────────────────────────────────────
        page.Children.Add(_mode1Panel);

        // ── Mode 2 panel ──────────────────────────────────────────────────────
        page.Children.Add(_mode2Panel);

        // ── Default Tag panel ─────────────────────────────────────────────────
        page.Children.Add(_defaultTagPanel);

        // The returned page is the instance kept as pageTag by the constructor and reused on every
        // tab switch.
        return page;
    }

    /// <summary>
    /// Builds two stacked sections: Create, made of vertical offset, horizontal offset, leader
    /// angle, start position and the create button, then Position Tags, made of its own offsets,
    /// start position and the position button. Each row builder is expected to assign the fields
    /// its widgets are read from later.
    /// </summary>
    private StackPanel BuildMode1Panel()
    {
        var panel = new StackPanel();

        // The bottom margin of 8 separates Create from the Position Tags section that follows.
        var createSect = new Border{Background=C_SECT,CornerRadius=new CornerRadius(6),Padding=new Thickness(10,8,10,10),Margin=new Thickness(0,0,0,8)};
        var s1 = new StackPanel();
        s1.Children.Add(SectLabel("Create"));
        s1.Children.Add(VertOffsetRow());
        s1.Children.Add(HorizOffsetRow());
        s1.Children.Add(LeaderAngleRow());
        s1.Children.Add(StartPositionRow());
        s1.Children.Add(CreateBtn());
        createSect.Child = s1;
        panel.Children.Add(createSect);

        // No bottom margin is set because this is the last section in the panel.
        var posPanel = new Border {
            Background=C_SECT, CornerRadius=new CornerRadius(6),
            Padding=new Thickness(10,8,10,10)
        };
        var posStack = new StackPanel();
        posStack.Children.Add(SectLabel("Position Tags"));
        posStack.Children.Add(PosVertOffsetRow());
        posStack.Children.Add(PosHorizOffsetRow());
        posStack.Children.Add(PosStartPositionRow());
        posStack.Children.Add(PositionBtn());
        posPanel.Child = posStack;
        panel.Children.Add(posPanel);

        return panel;
    }
}
}
