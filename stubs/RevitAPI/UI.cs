// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The UI side: commands, external events, dialogs, the ribbon, the user's picks.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Imitates Revit's add-in UI so code can run without Revit: commands, external events,
    /// dialogs, the ribbon and picks. Unlike Revit, nothing here waits for the user or for an idle
    /// moment: events run at once, dialogs print to the console and picks come from a queue.
    /// </summary>
    public enum Result { Succeeded, Failed, Cancelled }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
        public View View => Application?.ActiveUIDocument?.ActiveView;
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication { Result OnStartup(UIControlledApplication application); Result OnShutdown(UIControlledApplication application); }
    public interface IExternalEventHandler { void Execute(UIApplication app); string GetName(); }

    /// <summary>Raise runs the handler at once, on the UI application the host or test made last.</summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _h;
        private ExternalEvent(IExternalEventHandler h) { _h = h; }
        public static ExternalEvent Create(IExternalEventHandler h) => new ExternalEvent(h);
        /// <summary>
        /// Revit queues a raised event and runs its handler later; this stub runs the handler
        /// inside Raise, so IsPending is always false.
        /// </summary>
        public bool IsPending => false;
        public ExternalEventRequest Raise()
        {
            if (UIApplication.Current == null) return ExternalEventRequest.Denied;
            _h.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() { }
    }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class UIApplication
    {
        internal static UIApplication Current;
        public UIApplication(ApplicationServices.Application app) { Application = app; Current = this; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Revit gives the handle of its main window; this stub gives zero.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        /// <summary>
        /// Revit raises Idling while it is idle; nothing in this stub raises it.
        /// </summary>
        public event EventHandler<Events.IdlingEventArgs> Idling;
        /// <summary>
        /// Revit runs a posted command after the API call returns; this stub ignores the call.
        /// </summary>
        public void PostCommand(RevitCommandId id) { }
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection(doc); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public UIApplication Application => UIApplication.Current;
        /// <summary>
        /// Revit redraws the view, or zooms to the elements, in these methods; here their bodies
        /// are empty.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(ElementId id) { }
        public void ShowElements(Element e) { }
        public IList<UIView> GetOpenUIViews() => ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(ActiveView) };
        /// <summary>
        /// Revit makes the change asynchronously, after the API call; this stub switches the view
        /// at once.
        /// </summary>
        public void RequestViewChange(View v) { ActiveView = v; }
    }

    /// <summary>An open view window: the stand-in's window is a fixed 1000 x 600 pixels showing the view's crop box.</summary>
    public class UIView
    {
        private readonly View _v;
        internal UIView(View v) { _v = v; ViewId = v.Id; }
        public ElementId ViewId { get; }
        private XYZ _min, _max;
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1000, 600);
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { _min ?? _v.CropBox.Min, _max ?? _v.CropBox.Max };
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { _min = a; _max = b; }
        public void ZoomToFit() { _min = null; _max = null; }
    }

    /// <summary>Revit's message box: here the text goes to the console and the default button is returned.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        /// <summary>
        /// Revit shows a modal dialog and returns the button the user pressed; this stub never
        /// waits and returns Close, or the default button in the instance call.
        /// </summary>
        public static TaskDialogResult Show(string title, string text)
        {
            Console.WriteLine("[" + title + "] " + text);
            return TaskDialogResult.Close;
        }
        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + Title + "] " + MainInstruction + " " + MainContent);
            return DefaultButton == TaskDialogResult.None ? TaskDialogResult.Close : DefaultButton;
        }
    }
    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
    [Flags] public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>What the add-in gets at start-up: its id and the ribbon it builds (recorded, so a host can print it).</summary>
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();
        public UIControlledApplication(AddInId id) { ActiveAddInId = id; }
        public AddInId ActiveAddInId { get; }
        /// <summary>The application's document events.</summary>
        public ApplicationServices.Application ControlledApplication => ApplicationServices.Application.Current;
        public IReadOnlyDictionary<string, List<RibbonPanel>> Tabs => _tabs;
        public void CreateRibbonTab(string name)
        {
            if (_tabs.ContainsKey(name)) throw new Exceptions.ArgumentException("The tab already exists.");
            _tabs[name] = new List<RibbonPanel>();
        }
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            if (!_tabs.TryGetValue(tab, out var l)) throw new Exceptions.ArgumentException("No such tab.");
            if (l.Any(p => p.Name == name)) throw new Exceptions.ArgumentException("The panel already exists.");
            var p = new RibbonPanel(name); l.Add(p); return p;
        }
        public List<RibbonPanel> GetRibbonPanels(string tab) => _tabs.TryGetValue(tab, out var l) ? l.ToList() : new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public bool Enabled { get; set; } = true;
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public RibbonItem AddItem(RibbonItemData d) { var i = d.Make(); Items.Add(i); return i; }
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b) => Stack(a, b);
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) => Stack(a, b, c);
        private IList<RibbonItem> Stack(params RibbonItemData[] ds) { var l = ds.Select(d => d.Make()).ToList(); Items.AddRange(l); return l; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        internal abstract RibbonItem Make();
    }
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assembly, string className) : base(name, text) { AssemblyName = assembly; ClassName = className; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        internal override RibbonItem Make() => new PushButton(this);
    }
    public class SplitButtonData : RibbonItemData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
        internal override RibbonItem Make() => new SplitButton(this);
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData d) { Name = d.Name; ItemText = d.Text; ToolTip = d.ToolTip; Image = d.Image; LargeImage = d.LargeImage; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }
    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) : base(d) { ClassName = d.ClassName; }
        public string ClassName { get; }
    }
    public class SplitButton : RibbonItem
    {
        internal SplitButton(SplitButtonData d) : base(d) { }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
        public List<PushButton> Buttons { get; } = new List<PushButton>();
        public PushButton AddPushButton(PushButtonData d) { var b = new PushButton(d); Buttons.Add(b); return b; }
    }

    /// <summary>Revit's own commands that an add-in can post; the stand-in has none of them.</summary>
    public enum PostableCommand { }
    public class RevitCommandId
    {
        private RevitCommandId() { }
        /// <summary>
        /// Revit returns the command's id; this stub always returns null.
        /// </summary>
        public static RevitCommandId LookupPostableCommandId(PostableCommand c) => null;
    }

    public interface IDockablePaneProvider { void SetupDockablePane(DockablePaneProviderData data); }
    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }
    public class DockablePaneState { public DockPosition DockPosition { get; set; } }
    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }
    [Flags] public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CodePoints = 1024 }
    public enum PickBoxStyle { Crossing, Enclosing, Directional }
    public interface ISelectionFilter { bool AllowElement(Element elem); bool AllowReference(Reference reference, XYZ position); }

    /// <summary>The user's selection and picks. Each pick takes the next answer from
    /// <see cref="Answers"/> (filled by the host or a test); an empty queue is the user
    /// pressing Esc.</summary>
    public class Selection
    {
        private readonly Document _doc;
        private List<ElementId> _ids = new List<ElementId>();
        internal Selection(Document doc) { _doc = doc; }
        /// <summary>The answers to the next picks, in order: a Reference or Element, a list of them, an XYZ, or a PickedBox.</summary>
        public Queue<object> Answers { get; } = new Queue<object>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids?.ToList() ?? new List<ElementId>(); }
        public IList<Reference> GetReferences() => _ids.Select(i => new Reference(i)).ToList();
        public void SetReferences(IList<Reference> refs) { _ids = refs.Select(r => r.ElementId).ToList(); }

        private object Next()
        {
            if (Answers.Count == 0) throw new Exceptions.OperationCanceledException();
            return Answers.Dequeue();
        }
        private static Reference AsRef(object o) => o is Reference r ? r : o is Element e ? new Reference(e) : throw new Exceptions.OperationCanceledException();
        private Reference Pick(ISelectionFilter f)
        {
            var r = AsRef(Next());
            var e = _doc.GetElement(r.ElementId);
            // Revit does not let the user pick an element the filter refuses; this stub throws
            // instead.
            if (f != null && (e == null || !f.AllowElement(e))) throw new Exceptions.InvalidOperationException("The picked element is not allowed by the selection filter.");
            return r;
        }
        /// <summary>
        /// The object type and prompt are ignored here, while Revit limits the pick to that kind of
        /// object.
        /// </summary>
        public Reference PickObject(ObjectType t) => Pick(null);
        public Reference PickObject(ObjectType t, string prompt) => Pick(null);
        public Reference PickObject(ObjectType t, ISelectionFilter f) => Pick(f);
        public Reference PickObject(ObjectType t, ISelectionFilter f, string prompt) => Pick(f);
        private IList<Reference> PickMany(ISelectionFilter f)
        {
            var o = Next();
            var list = o is System.Collections.IEnumerable en && !(o is string) ? en.Cast<object>().Select(AsRef).ToList() : new List<Reference> { AsRef(o) };
            return list.Where(r => f == null || (_doc.GetElement(r.ElementId) is Element e && f.AllowElement(e))).ToList();
        }
        public IList<Reference> PickObjects(ObjectType t) => PickMany(null);
        public IList<Reference> PickObjects(ObjectType t, string prompt) => PickMany(null);
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter f) => PickMany(f);
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter f, string prompt) => PickMany(f);
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter f, string prompt, IList<Reference> preselected) => PickMany(f);
        private XYZ Point() => Next() is XYZ p ? p : throw new Exceptions.OperationCanceledException();
        public XYZ PickPoint() => Point();
        public XYZ PickPoint(string prompt) => Point();
        public XYZ PickPoint(ObjectSnapTypes snaps) => Point();
        public XYZ PickPoint(ObjectSnapTypes snaps, string prompt) => Point();
        public IList<Element> PickElementsByRectangle() => PickElementsByRectangle(null, null);
        public IList<Element> PickElementsByRectangle(string prompt) => PickElementsByRectangle(null, prompt);
        public IList<Element> PickElementsByRectangle(ISelectionFilter f) => PickElementsByRectangle(f, null);
        public IList<Element> PickElementsByRectangle(ISelectionFilter f, string prompt)
            => PickMany(f).Select(r => _doc.GetElement(r.ElementId)).Where(e => e != null).ToList();
        public PickedBox PickBox(PickBoxStyle style) => Next() as PickedBox ?? throw new Exceptions.OperationCanceledException();
        public PickedBox PickBox(PickBoxStyle style, string prompt) => PickBox(style);
    }

    public class PickedBox
    {
        public PickedBox(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; }
        public XYZ Max { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { public void SetRaiseWithoutDelay() { } }
}
