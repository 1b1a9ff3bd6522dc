using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using StackPanel = System.Windows.Controls.StackPanel;
using Brushes = System.Windows.Media.Brushes;

namespace DRABEBEX
{
    /// <summary>
    /// 3D VIEW (GENERAL) - drag a rectangle on the current view and get a 3D view of that area:
    /// the rectangle becomes the 3D section box.
    /// Run it from a plan, section or elevation view.
    ///  * from a plan the z range comes from the source plan; from a section/elevation the
    ///    view's own crop depth is kept
    ///  * the 3D view gets a name: it is asked when no up-to-date view of this command exists;
    ///    afterwards the same view is updated silently.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class View3DBoxCommand : IExternalCommand
    {
        // persistent tag (survives renaming the view) - its own schema so it can't clash with other tools
        private static readonly Guid TagSchemaGuid = new Guid("db4a7b17-4deb-4305-bdbf-63f1c19f5723");
        // legacy GUID - accepted on read, retagged on first use
        private static readonly Guid OldTagSchemaGuid = new Guid("2f11bd88-b965-4439-9761-b5fdfaa55d58");
        private const string VIEW_NAME = "3D View (DRABEBEX)";   // default only - every view now gets a name
        private const string TITLE = "DRABEBEX - 3D View";
        // session memory per project: the view used last time - the next run updates it silently
        private static readonly Dictionary<string, string> _lastUsed = new Dictionary<string, string>();
        private const string TAG_VALUE = "DRABEBEX-3D-BOX";

        /// <summary>
        /// Creates the schema on first use in the session; later calls find it through
        /// Schema.Lookup. Both fields are public so any add-in may read or write them.
        /// </summary>
        private static Schema GetTagSchema()
        {
            Schema s = Schema.Lookup(TagSchemaGuid);
            if (s != null) return s;
            SchemaBuilder sb = new SchemaBuilder(TagSchemaGuid);
            sb.SetSchemaName("DRABEBEX3DBoxView2");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField("Tag", typeof(string));
            sb.AddSimpleField("Name", typeof(string));
            return sb.Finish();
        }
        // returns the stored custom name, or null if the view is not an DRABEBEX 3D view
        private static string ReadTagName(View v)
        {
            try
            {
                Entity e = v.GetEntity(GetTagSchema());
                // A tagged view with no stored name yields "" rather than null, so it is still
                // recognised as ours.
                if (e != null && e.IsValid() && e.Get<string>("Tag") == TAG_VALUE)
                    return e.Get<string>("Name") ?? "";
            }
            catch { }
            return null;
        }
        /// <summary>
        /// True only for views tagged under the legacy schema; if that schema was never loaded in
        /// this session the view is treated as untagged.
        /// </summary>
        private static bool HasOldTag(View v)
        {
            try
            {
                Schema s = Schema.Lookup(OldTagSchemaGuid);
                if (s == null) return false;
                Entity e = v.GetEntity(s);
                return e != null && e.IsValid() && e.Get<string>("Tag") == TAG_VALUE;
            }
            catch { return false; }
        }
        /// <summary>
        /// Must run inside an open transaction; errors are swallowed so a failed tag never blocks
        /// setting the section box.
        /// </summary>
        private static void SetTag(View v, string name)
        {
            try
            {
                Entity e = new Entity(GetTagSchema());
                e.Set<string>("Tag", TAG_VALUE);
                e.Set<string>("Name", name ?? "");
                v.SetEntity(e);
            }
            catch { }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try { return Run(commandData); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result Run(ExternalCommandData cd)
        {
            UIApplication uiapp = cd.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            View src = uidoc.ActiveView;  // plan / section view the picked area is expressed in

            bool srcPlan = src is ViewPlan;
            bool srcSection = src is ViewSection;
            // Only plan and section views (sections include elevations) have a picking plane this
            // command can map; templates cannot be picked in.
            if (src.IsTemplate || (!srcPlan && !srcSection))
            {
                DrabebexMsg.Task(TITLE, "Start from a plan, section or elevation view.");
                return Result.Cancelled;
            }

            // --- pick the rectangle (with drag preview) ---
            BoxPickPreview preview = null;
            PickedBox box;
            try
            {
                // The preview needs the open UI view of the source; if it can't be built the pick
                // still runs without it.
                UIView uiview = uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == src.Id);
                if (uiview != null) preview = new BoxPickPreview(uiview, uiapp.MainWindowHandle);
            }
            catch { preview = null; }
            try
            {
                box = uidoc.Selection.PickBox(PickBoxStyle.Crossing,
                    "3D View - drag the rectangle for the 3D section box  (ESC to cancel)");
            }
            finally { if (preview != null) preview.Dispose(); }

            // --- section box in model coordinates ---
            BoundingBoxXYZ bb = new BoundingBoxXYZ();
            if (srcPlan)
            {
                // plan: footprint from the drag, depth from the levels
                double zb, zt;
                // The first call passes no model boxes so the range comes from the plan itself;
                // only if that fails is the slower model-geometry collection used as a fallback.
                if (!AlignedSectionCommand.GetSourceZRange(doc, src, new List<XYZ[]>(), out zb, out zt) &&
                    !AlignedSectionCommand.GetSourceZRange(doc, src,
                         AlignedSectionCommand.CollectModelBoxes(doc, src), out zb, out zt))
                {
                    DrabebexMsg.Task(TITLE, "Could not read the vertical range of this plan.");
                    return Result.Cancelled;
                }
                // PickBox corners are not guaranteed to be ordered (the drag can go in any
                // direction), so min/max are taken per axis. Example: a drag from (10,5) to (2,8)
                // gives Min (2,5) and Max (10,8).
                bb.Min = new XYZ(Math.Min(box.Min.X, box.Max.X), Math.Min(box.Min.Y, box.Max.Y), zb);
                bb.Max = new XYZ(Math.Max(box.Min.X, box.Max.X), Math.Max(box.Min.Y, box.Max.Y), zt);
            }
            else
            {
                // section/elevation: work in the view's own coordinates and keep its vertical crop
                BoundingBoxXYZ crop = src.CropBox;
                if (crop == null || crop.Transform == null)
                {
                    DrabebexMsg.Task(TITLE, "Could not read the crop region of this view.");
                    return Result.Cancelled;
                }
                Transform tr = crop.Transform;
                // The picked corners are in model coordinates; mapping them through the inverse
                // crop transform puts them in the view's own frame, where X/Y lie in the view
                // plane and Z is the depth. The box then carries the same transform, so it stays
                // aligned with the section.
                XYZ a = tr.Inverse.OfPoint(box.Min), c = tr.Inverse.OfPoint(box.Max);
                double zb = crop.Min.Z, zt = crop.Max.Z;
                // A crop with almost no depth (under 0.01 ft) would give a flat section box, so a
                // fixed 20 ft band from -10 to +10 in view coordinates is used instead.
                if (zt - zb < 0.01) { zb = -10; zt = 10; }
                bb.Transform = tr;
                bb.Min = new XYZ(Math.Min(a.X, c.X), Math.Min(a.Y, c.Y), zb);
                bb.Max = new XYZ(Math.Max(a.X, c.X), Math.Max(a.Y, c.Y), zt);
            }

            // Rejects a rectangle under 0.05 ft on either side; SetSectionBox would fail or give a
            // useless sliver.
            if (bb.Max.X - bb.Min.X < 0.05 || bb.Max.Y - bb.Min.Y < 0.05)
            {
                DrabebexMsg.Task(TITLE, "The rectangle is too small. Drag a bigger rectangle.");
                return Result.Cancelled;
            }

            // --- every 3D view we recognise (name in the tag, old tags, or the legacy default name);
            //     the most recently created one is the suggested view to update
            Dictionary<string, View3D> byName = new Dictionary<string, View3D>(StringComparer.OrdinalIgnoreCase);
            List<View3D> mine = new List<View3D>();   // our 3D views whose tag matches their current name (or untagged legacy ones)
            View3D recent = null;
            foreach (View3D v3 in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
            {
                if (v3.IsTemplate) continue;
                string tagName = ReadTagName(v3);
                // A view counts as ours if it carries the current tag, the legacy tag, or still
                // has the legacy default name; everything else is ignored.
                if (tagName == null && !HasOldTag(v3) && v3.Name != VIEW_NAME) continue;
                // Keyed case-insensitively to match how the dialog compares names; with duplicates
                // differing only in case, the later one wins.
                byName[v3.Name] = v3;

                // newest = highest element id
                if (recent == null || Util.EidVal(v3.Id) > Util.EidVal(recent.Id))
                    recent = v3;

                // a view renamed since it was tagged is not reused silently
                if (tagName == null || string.Equals(tagName, v3.Name, StringComparison.Ordinal))
                    mine.Add(v3);
            }

            // Path plus title identifies the project for the session memory; an unsaved document
            // has an empty path, so only its title distinguishes it.
            string remKey = doc.PathName + "|" + doc.Title;
            string chosenName = null;
            View3D target = null;

            if (mine.Count > 0)
            {
                // no dialog - update a 3D view of this project silently:
                //   last view we used here if it is still around, else the most recent one
                string lastUid;
                if (_lastUsed.TryGetValue(remKey, out lastUid))
                    target = mine.FirstOrDefault(x => x.UniqueId == lastUid);
                if (target == null)
                    target = mine.OrderByDescending(x => Util.EidVal(x.Id)).First();
            }
            else
            {
                // no up-to-date 3D view of ours - ask for a name. A new name creates a 3D view;
                // the name of an existing (renamed) one updates that view and re-tags it.
                HashSet<string> user = new HashSet<string>(
                    new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(x => x.Name),
                    StringComparer.OrdinalIgnoreCase);
                string def = recent != null ? recent.Name : VIEW_NAME;
                // Without a recognised view, the default name is numbered from "3D View (DRABEBEX) 2"
                // upward until it is free, stopping at 999 even if still taken.
                if (recent == null) { int n = 2; while (user.Contains(def) && n < 1000) def = VIEW_NAME + " " + n++; }
                View3DNameDialog nameDlg = new View3DNameDialog(def, user,
                    new HashSet<string>(byName.Keys, StringComparer.OrdinalIgnoreCase), recent != null);
                if (uiapp.MainWindowHandle != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(nameDlg).Owner = uiapp.MainWindowHandle;
                if (nameDlg.ShowDialog() != true) return Result.Cancelled;
                chosenName = nameDlg.ViewName;
                // A name matching an existing recognised view (renamed one) selects that view for
                // update; otherwise target stays null and a new view is created.
                byName.TryGetValue(chosenName, out target);
            }

            // --- create / update ---
            using (Transaction tx = new Transaction(doc, "DRABEBEX 3D View"))
            {
                tx.Start();
                try
                {
                    if (target == null)
                    {
                        ViewFamilyType t3 = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>().FirstOrDefault(t2 => t2.ViewFamily == ViewFamily.ThreeDimensional);
                        // Rolls back the started transaction before returning so nothing is left
                        // half-done.
                        if (t3 == null) { tx.RollBack(); DrabebexMsg.Task(TITLE, "No 3D view type exists in this project."); return Result.Cancelled; }
                        target = View3D.CreateIsometric(doc, t3.Id);
                        // A failed rename is swallowed; the tag below is then written with
                        // whatever name the view actually has.
                        try { target.Name = chosenName; } catch { }   // custom name - lives in the tag too
                    }
                    // (re)tag the view with the name it CURRENTLY has - also migrates legacy tags
                    // and self-heals views renamed since last run
                    if (ReadTagName(target) != target.Name)
                        SetTag(target, target.Name);
                    target.SetSectionBox(bb);
                    target.IsSectionBoxActive = true;
                    // show the section box in the view
                    try
                    {
                        // Hidden section box category is switched on; failures are ignored because
                        // showing the box is cosmetic.
                        ElementId boxCatId = new ElementId(BuiltInCategory.OST_SectionBox);
                        if (target.CanCategoryBeHidden(boxCatId) && target.GetCategoryHidden(boxCatId))
                            target.SetCategoryHidden(boxCatId, false);   // false = show
                    }
                    catch { }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback only while still started: the failure may have come after Commit,
                    // when rolling back is not allowed.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    DrabebexMsg.Task(TITLE, "The 3D section box could not be set: " + ex.Message);
                    return Result.Cancelled;
                }
            }

            // remember so the next run on the same target updates it silently
            _lastUsed[remKey] = target.UniqueId;

            // RequestViewChange is applied after the command returns, which is why the zoom must
            // be deferred to an Idling handler below.
            uidoc.RequestViewChange(target);

            // start the 3D zoomed out enough to see the whole rectangle (view changes are committed
            // at the end of the command, so zoom once Revit has applied it -> small Idling handler)
            try
            {
                UIApplication app2 = uiapp;
                // Only the id is captured; the handler runs after the command has returned and
                // re-reads the active UI document each time.
                ElementId vid = target.Id;   // capture the id, not the element (stable across the transaction commit)
                DateTime t0 = DateTime.Now;
                EventHandler<IdlingEventArgs> hIdle = null;
                hIdle = delegate(object o, IdlingEventArgs ea)
                {
                    try { ea.SetRaiseWithoutDelay(); } catch { }
                    // Gives up after 6 seconds and unhooks itself, so a view change that never
                    // lands (user switched elsewhere, view closed) cannot leave a handler running
                    // for the rest of the session.
                    if ((DateTime.Now - t0).TotalSeconds > 6) { app2.Idling -= hIdle; return; }
                    try
                    {
                        UIDocument cur = app2.ActiveUIDocument;
                        // Returns without unhooking: the handler keeps polling until the requested
                        // view is active or the 6 second limit passes.
                        if (cur == null || cur.ActiveView == null || cur.ActiveView.Id != vid) return;  // not applied yet
                        foreach (UIView uv in cur.GetOpenUIViews())
                            if (uv.ViewId == vid) { uv.ZoomToFit(); break; }
                    }
                    catch { }
                    // Unhooks after one attempt, whether or not ZoomToFit succeeded, so the zoom
                    // happens at most once per run.
                    app2.Idling -= hIdle;
                };
                app2.Idling += hIdle;
            }
            catch { }
            return Result.Succeeded;
        }
    }

    // ---------------- 3D view name dialog (styled, in the DRABEBEX theme) ----------------
    internal class View3DNameDialog : Window
    {
        public string ViewName { get; private set; }
        private readonly HashSet<string> _used, _own;
        private readonly System.Windows.Controls.TextBox _tb;
        private readonly System.Windows.Controls.TextBlock _msg;
        private readonly System.Windows.Controls.Button _ok;
        private bool _error;
        /// <summary>
        /// Characters Revit rejects in view names; checking them here gives an inline message
        /// instead of a failed rename later.
        /// </summary>
        private const string BAD_CHARS = "{}[]|;<>?`~\\:";

        public View3DNameDialog(string defaultName, HashSet<string> used, HashSet<string> own, bool wasRenamed = false)
        {
            _used = used;
            _own = own;

            Title = "DRABEBEX - 3D View";
            Width = 380;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStyle = System.Windows.WindowStyle.ToolWindow;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            Topmost = true;
            Background = Util.Rgb(24, 24, 24);

            StackPanel root = new StackPanel { Margin = new System.Windows.Thickness(16, 14, 16, 16) };

            // title row (blue accent bar + title)
            StackPanel titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 4) };
            titleRow.Children.Add(new System.Windows.Controls.Border
            {
                Width = 3, Height = 18, CornerRadius = new System.Windows.CornerRadius(2),
                Background = Util.Rgb(0, 120, 215),
                Margin = new System.Windows.Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            titleRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Name the 3D view", FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            root.Children.Add(titleRow);

            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = wasRenamed
                    ? "The DRABEBEX 3D view was renamed. Keep its name to update it, or type a new name to create a new 3D view."
                    : "Asked once - the next runs reuse this view automatically (until it is renamed or deleted). Choose the name.",
                FontSize = 10.5, Foreground = Util.Rgb(130, 130, 130),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(11, 0, 0, 12)
            });

            // name input (dark, accent border when focused)
            _tb = new System.Windows.Controls.TextBox
            {
                Text = defaultName,
                FontSize = 12, Height = 28,
                Padding = new System.Windows.Thickness(8, 0, 8, 0),
                Background = Util.Rgb(42, 42, 42), Foreground = Util.Rgb(220, 220, 220),
                CaretBrush = Util.Rgb(220, 220, 220),
                BorderBrush = Util.Rgb(60, 60, 60), BorderThickness = new System.Windows.Thickness(1),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            _tb.GotKeyboardFocus += delegate { _tb.BorderBrush = Util.Rgb(0, 120, 215); };
            _tb.LostKeyboardFocus += delegate { _tb.BorderBrush = Util.Rgb(60, 60, 60); };
            root.Children.Add(_tb);

            _msg = new System.Windows.Controls.TextBlock
            {
                Text = "", FontSize = 10.5, TextWrapping = System.Windows.TextWrapping.Wrap,
                MinHeight = 16, Margin = new System.Windows.Thickness(2, 6, 2, 8)
            };
            root.Children.Add(_msg);

            StackPanel buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            System.Windows.Controls.Button cancelBtn = MakeBtn("Cancel", Util.Rgb(42, 42, 42), Util.Rgb(54, 54, 54), Util.Rgb(34, 34, 34), Util.Rgb(190, 190, 190));
            cancelBtn.IsCancel = true;
            cancelBtn.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            cancelBtn.Click += delegate { DialogResult = false; };
            _ok = MakeBtn("Create", Util.Rgb(0, 120, 215), Util.Rgb(0, 100, 190), Util.Rgb(0, 70, 150), Brushes.White);
            _ok.IsDefault = true;
            _ok.Click += delegate { TryAccept(); };
            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(_ok);
            root.Children.Add(buttons);

            _tb.TextChanged += delegate { Refresh(); };

            Content = Util.WrapWithLogo(root, true);
            // Refresh on load so the default name is validated and the button reads Create or
            // Update before the user types.
            Loaded += delegate { _tb.Focus(); _tb.SelectAll(); Refresh(); };
        }

        private void Refresh()
        {
            string n = (_tb.Text ?? "").Trim();
            string err = Check(n);
            _error = err != null;
            _ok.IsEnabled = !_error;
            if (_error)
            {
                _msg.Foreground = Util.Rgb(235, 100, 100);
                _msg.Text = err;
                _ok.Content = "Create";
            }
            else if (_own.Contains(n))
            {
                _msg.Foreground = Util.Rgb(230, 180, 70);
                _msg.Text = "This 3D view already exists - it will be UPDATED with the new section box.";
                _ok.Content = "Update";
            }
            else
            {
                _msg.Foreground = Util.Rgb(60, 190, 120);
                _msg.Text = "A NEW 3D view will be created with this name.";
                _ok.Content = "Create";
            }
        }

        private string Check(string n)
        {
            if (n.Length == 0) return "Type a name for the view.";
            string bad = BAD_CHARS;
            for (int i = 0; i < bad.Length; i++)
                if (n.IndexOf(bad[i]) >= 0) return "A view name cannot contain  { } [ ] | ; < > ? ` ~ \\ :";
            // A name used by any view is blocked unless it belongs to one of our 3D views, in
            // which case it means update. Both sets compare case-insensitively.
            if (_used.Contains(n) && !_own.Contains(n)) return "A view with this name already exists (and it is not an DRABEBEX 3D view). Choose another name.";
            return null;
        }

        private void TryAccept()
        {
            string n = (_tb.Text ?? "").Trim();
            // Re-checks on accept because Enter triggers the default button even if Refresh has
            // not run yet.
            if (Check(n) != null) { Refresh(); return; }
            ViewName = n;
            DialogResult = true;
        }

        // flat button with a working Hover/Pressed template
        private static System.Windows.Controls.Button MakeBtn(string label,
            System.Windows.Media.SolidColorBrush bg, System.Windows.Media.SolidColorBrush ho,
            System.Windows.Media.SolidColorBrush pr, System.Windows.Media.Brush fg)
        {
            var b = new System.Windows.Controls.Button();
            b.Content = label; b.Width = 84; b.Height = 28; b.FontSize = 12; b.FontWeight = FontWeights.SemiBold;
            b.Foreground = fg; b.Background = bg; b.BorderThickness = new System.Windows.Thickness(0);
            b.Cursor = System.Windows.Input.Cursors.Hand; b.FocusVisualStyle = null;
            try
            {
                // Brush colours are written into the template as #AARRGGBB strings. If parsing
                // fails, the button keeps the default WPF template.
                b.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                    "<Border x:Name='bd' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='" + bg.Color + "' CornerRadius='5' SnapsToDevicePixels='True'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='False'/></Border>" +
                    "<ControlTemplate.Triggers>" +
                    "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + ho.Color + "'/></Trigger>" +
                    "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='" + pr.Color + "'/></Trigger>" +
                    "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.45'/></Trigger>" +
                    "</ControlTemplate.Triggers></ControlTemplate>");
            }
            catch { }
            return b;
        }
    }
}
