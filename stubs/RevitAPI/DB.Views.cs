// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Views, sheets, viewports, schedules and the view settings the tools read and write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models Revit views, sheets, viewports, schedules and table data as in-memory elements whose
    /// visibility state lives in sets and dictionaries. Shows, overridden per view kind, decides
    /// what a collector on a view returns. The Create methods check that the document is modifiable
    /// and pick the first free default name by counting upward.
    /// </summary>
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, PanelSchedule, ProjectBrowser, SystemBrowser }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Drafting, Detail, Sheet, Schedule, Legend, StructuralPlan, AreaPlan }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum TemporaryViewMode { TemporaryHideIsolate, RevealHiddenElements }
    public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

    public class View : Element
    {
        public View(Document d) : base(d) { }
        public ViewType ViewType { get; internal set; } = ViewType.FloorPlan;
        /// <summary>
        /// Scale, ViewTemplateId and the crop box settings are set here with no transaction check,
        /// unlike Revit, which throws when the document is changed outside a transaction.
        /// </summary>
        public int Scale { get; set; } = 100;
        public bool IsTemplate { get; internal set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        internal ElementId PrimaryId = ElementId.InvalidElementId;
        internal readonly HashSet<ElementId> Hidden = new HashSet<ElementId>(), HiddenCategories = new HashSet<ElementId>();
        internal HashSet<ElementId> Isolated;
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly Dictionary<ElementId, bool> Filters = new Dictionary<ElementId, bool>();
        internal readonly Dictionary<WorksetId, WorksetVisibility> WorksetVis = new Dictionary<WorksetId, WorksetVisibility>();
        internal List<ElementId> NonControlled = new List<ElementId>();

        /// <summary>What a collector on this view sees: its own view-specific elements, and the
        /// model elements it neither hides nor leaves out of an isolation.</summary>
        internal virtual bool Shows(Element e)
        {
            // Filters whose visibility is off and workset visibility settings are not consulted
            // here, so a collector on this view can still return elements that they would hide in
            // Revit.
            if (e.OwnerViewId == Id) return !Hidden.Contains(e.Id);
            if (e.ViewSpecific || e is View || e is ElementType) return false;
            if (e.Category == null || e.Category.CategoryType != CategoryType.Model) return false;
            if (Hidden.Contains(e.Id) || HiddenCategories.Contains(e.Category.Id)) return false;
            if (Isolated != null && !Isolated.Contains(e.Id)) return false;
            return true;
        }
        public bool CanViewBeDuplicated(ViewDuplicateOption o) => o == ViewDuplicateOption.Duplicate || (!IsTemplate && ViewType != ViewType.DrawingSheet);
        public ElementId Duplicate(ViewDuplicateOption o)
        {
            Document.CheckModifiable();
            if (!CanViewBeDuplicated(o)) throw new Exceptions.InvalidOperationException("The view cannot be duplicated this way.");
            var v = (View)CopyInto(Document, Transform.Identity);
            int n = 1; string baseName = Name + " Copy ";
            while (Document.AllElements.OfType<View>().Any(x => x.Name == baseName + n)) n++;
            v.InitName(baseName + n);
            if (o == ViewDuplicateOption.AsDependent) v.PrimaryId = Id;
            if (o == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.AllElements.Where(e => e.OwnerViewId == Id).ToList())
                    e.CopyInto(Document, Transform.Identity).OwnerViewId = v.Id;
            return v.Id;
        }
        internal override void AfterCopy(Element source)
        {
            var s = (View)source;
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .Where(f => f.FieldType.IsGenericType && (f.FieldType.GetGenericTypeDefinition() == typeof(HashSet<>) || f.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>))))
            {
                var src = f.GetValue(s);
                if (src != null) f.SetValue(this, Activator.CreateInstance(f.FieldType, src));
            }
        }
        public ElementId GetPrimaryViewId() => PrimaryId;
        public ICollection<ElementId> GetDependentViewIds() => Document.AllElements.OfType<View>().Where(v => v.PrimaryId == Id).Select(v => v.Id).ToList();
        public bool CanBePrinted => !IsTemplate && ViewType != ViewType.Schedule;
        public void HideElements(ICollection<ElementId> ids) { Document.CheckModifiable(); foreach (var i in ids) Hidden.Add(i); }
        public void UnhideElements(ICollection<ElementId> ids) { Document.CheckModifiable(); foreach (var i in ids) Hidden.Remove(i); }
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { Isolated = new HashSet<ElementId>(ids); }
        /// <summary>
        /// The mode argument is ignored in this stub. Any temporary isolation counts for both
        /// modes, and DisableTemporaryViewMode clears it whichever mode is given, while Revit
        /// tracks hide/isolate and reveal-hidden separately.
        /// </summary>
        public bool IsInTemporaryViewMode(TemporaryViewMode m) => Isolated != null;
        public void DisableTemporaryViewMode(TemporaryViewMode m) { Isolated = null; }
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            Document.CheckModifiable();
            if (Isolated == null) return;
            foreach (var e in Document.AllElements.Where(e => !e.ViewSpecific && !Isolated.Contains(e.Id))) Hidden.Add(e.Id);
            Isolated = null;
        }
        /// <summary>
        /// Any valid id passes here, unlike Revit, which reports false for categories that the view
        /// cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId catId) => catId != null && catId != ElementId.InvalidElementId;
        public bool GetCategoryHidden(ElementId catId) => HiddenCategories.Contains(catId);
        public void SetCategoryHidden(ElementId catId, bool hide) { Document.CheckModifiable(); if (hide) HiddenCategories.Add(catId); else HiddenCategories.Remove(catId); }
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { Document.CheckModifiable(); Overrides[id] = o; }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => Overrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public ICollection<ElementId> GetFilters() => Filters.Keys.ToList();
        public bool GetFilterVisibility(ElementId f) => Filters.TryGetValue(f, out var v) && v;
        public void AddFilter(ElementId f) { Document.CheckModifiable(); Filters[f] = true; }
        public void SetFilterVisibility(ElementId f, bool v) { Document.CheckModifiable(); Filters[f] = v; }
        public WorksetVisibility GetWorksetVisibility(WorksetId w) => WorksetVis.TryGetValue(w, out var v) ? v : WorksetVisibility.UseGlobalSetting;
        public void SetWorksetVisibility(WorksetId w, WorksetVisibility v) { Document.CheckModifiable(); WorksetVis[w] = v; }
        public ICollection<ElementId> GetTemplateParameterIds() => Params.Select(p => p.Id).Where(i => i != ElementId.InvalidElementId).ToList();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => NonControlled.ToList();
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> ids) { Document.CheckModifiable(); NonControlled = ids.ToList(); }
        /// <summary>Copies the template's controlled settings (its parameters, scale, hidden categories and filters) to this view.</summary>
        public void ApplyViewTemplateParameters(View template)
        {
            Document.CheckModifiable();
            var skip = new HashSet<ElementId>(template.NonControlled);
            foreach (var tp in template.Params.Where(p => !skip.Contains(p.Id) && !p.IsReadOnly && p.Getter == null))
            {
                var mine = get_Parameter(tp.Definition.BuiltIn) ?? LookupParameter(tp.Definition.Name);
                if (mine != null && !mine.IsReadOnly) mine.Init(tp.Raw);
            }
            Scale = template.Scale;
            HiddenCategories.Clear(); foreach (var c in template.HiddenCategories) HiddenCategories.Add(c);
            foreach (var kv in template.Filters) Filters[kv.Key] = kv.Value;
        }
        /// <summary>Makes a view of the given kind (model building).</summary>
        public static T Make<T>(Document doc, ViewType type, string name) where T : View
        {
            doc.CheckModifiable();
            var v = (T)Activator.CreateInstance(typeof(T), doc);
            v.ViewType = type; v.InitName(name);
            return v;
        }
    }

    public class ViewPlan : View
    {
        public ViewPlan(Document d) : base(d) { }
        public Level GenLevel => Document.GetElement(LevelId) as Level;
        internal PlanViewRange Range;
        public PlanViewRange GetViewRange() => (Range ??= new PlanViewRange(LevelId)).Copy();
        public void SetViewRange(PlanViewRange r) { Document.CheckModifiable(); Range = r.Copy(); }
        public static ViewPlan Create(Document doc, ElementId typeId, ElementId levelId)
        {
            doc.CheckModifiable();
            var vft = doc.GetElement(typeId) as ViewFamilyType;
            var v = new ViewPlan(doc) { ViewType = vft?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan };
            v._typeId = typeId; v.LevelId = levelId;
            v.InitName((doc.GetElement(levelId)?.Name ?? "Level") + (v.ViewType == ViewType.CeilingPlan ? " RCP" : ""));
            return v;
        }
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e)) return false;
            if (e.OwnerViewId == Id) return true;
            var b = e.get_BoundingBox(null);
            if (b == null || GenLevel == null) return true;
            var r = GetViewRange();
            return b.Max.Z >= Z(r, PlanViewPlane.ViewDepthPlane, double.NegativeInfinity) && b.Min.Z <= Z(r, PlanViewPlane.TopClipPlane, double.PositiveInfinity);
        }
        private double Z(PlanViewRange r, PlanViewPlane p, double unlimited)
        {
            var id = r.GetLevelId(p);
            if (id == PlanViewRange.Unlimited) return unlimited;
            return ((Document.GetElement(id) as Level) ?? GenLevel).Elevation + r.GetOffset(p);
        }
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    /// <summary>The levels and offsets that bound a plan view.</summary>
    public class PlanViewRange
    {
        public static ElementId Unlimited => new ElementId(-2L);
        public static ElementId LevelAbove => new ElementId(-3L);
        public static ElementId LevelBelow => new ElementId(-4L);
        private readonly Dictionary<PlanViewPlane, ElementId> _lv = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _off = new Dictionary<PlanViewPlane, double>();
        internal PlanViewRange(ElementId level)
        {
            foreach (PlanViewPlane p in Enum.GetValues(typeof(PlanViewPlane))) _lv[p] = level;
            _off[PlanViewPlane.TopClipPlane] = 2300 / 304.8; _off[PlanViewPlane.CutPlane] = 1200 / 304.8;
            _off[PlanViewPlane.BottomClipPlane] = 0; _off[PlanViewPlane.UnderlayBottom] = 0; _off[PlanViewPlane.ViewDepthPlane] = 0;
        }
        private PlanViewRange() { }
        internal PlanViewRange Copy() { var r = new PlanViewRange(); foreach (var kv in _lv) r._lv[kv.Key] = kv.Value; foreach (var kv in _off) r._off[kv.Key] = kv.Value; return r; }
        public ElementId GetLevelId(PlanViewPlane p) => _lv[p];
        public void SetLevelId(PlanViewPlane p, ElementId id) => _lv[p] = id;
        public double GetOffset(PlanViewPlane p) => _off[p];
        public void SetOffset(PlanViewPlane p, double v) => _off[p] = v;
    }

    public class ViewSection : View
    {
        public ViewSection(Document d) : base(d) { ViewType = ViewType.Section; }
        public static ViewSection CreateSection(Document doc, ElementId typeId, BoundingBoxXYZ box)
        {
            doc.CheckModifiable();
            if (box.Max.X - box.Min.X < 1e-6 || box.Max.Y - box.Min.Y < 1e-6) throw new Exceptions.ArgumentException("The section box is empty.");
            var v = new ViewSection(doc);
            v._typeId = typeId;
            v.CropBox = box.Copy();
            v.CropBoxActive = true;
            v.Origin = box.Transform.Origin;
            v.RightDirection = box.Transform.BasisX;
            v.UpDirection = box.Transform.BasisY;
            v.ViewDirection = box.Transform.BasisZ;
            int n = 1; while (doc.AllElements.OfType<ViewSection>().Any(x => x.Name == "Section " + n)) n++;
            v.InitName("Section " + n);
            var viewer = new Element(doc) { OwnerViewId = ElementId.InvalidElementId };
            viewer._category = doc.Cat(BuiltInCategory.OST_Viewers);
            viewer.InitName(v.Name);
            v.Marker = viewer.Id;
            return v;
        }
        internal ElementId Marker = ElementId.InvalidElementId;
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Far Clip Offset", StorageType.Double, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, () => -CropBox.Min.Z,
                v => { var b = CropBox.Copy(); b.Min = new XYZ(b.Min.X, b.Min.Y, -(double)v); CropBox = b; });
            Live("Far Clipping", StorageType.Integer, BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING, () => FarClip, v => FarClip = (int)v);
            Live("Far Clip Active", StorageType.Integer, BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR, () => FarClip, v => FarClip = (int)v);
        }
        internal int FarClip = 1;
        internal override bool DependsOn(ElementId id) => false;
    }

    public class ViewDrafting : View
    {
        public ViewDrafting(Document d) : base(d) { ViewType = ViewType.DraftingView; }
        public static ViewDrafting Create(Document doc, ElementId typeId)
        {
            doc.CheckModifiable();
            var v = new ViewDrafting(doc); v._typeId = typeId;
            int n = 1; while (doc.AllElements.OfType<ViewDrafting>().Any(x => x.Name == "Drafting 1" && n == 1 || x.Name == "Drafting " + n)) n++;
            v.InitName("Drafting " + n);
            return v;
        }
        internal override bool Shows(Element e) => e.OwnerViewId == Id && !Hidden.Contains(e.Id);
    }

    public class View3D : View
    {
        public View3D(Document d) : base(d) { ViewType = ViewType.ThreeD; }
        /// <summary>
        /// Always false in this stub, whereas Revit reports true for perspective 3D views.
        /// </summary>
        public bool IsPerspective => false;
        public bool IsSectionBoxActive { get; set; }
        private BoundingBoxXYZ _box;
        public void SetSectionBox(BoundingBoxXYZ b) { Document.CheckModifiable(); _box = b.Copy(); IsSectionBoxActive = true; }
        public BoundingBoxXYZ GetSectionBox() => _box?.Copy();
        public static View3D CreateIsometric(Document doc, ElementId typeId)
        {
            doc.CheckModifiable();
            var v = new View3D(doc); v._typeId = typeId;
            v.ViewDirection = new XYZ(-1, 1, -1).Normalize();
            int n = 1; while (doc.AllElements.OfType<View3D>().Any(x => x.Name == "3D View " + n)) n++;
            v.InitName("3D View " + n);
            return v;
        }
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e)) return false;
            if (!IsSectionBoxActive || _box == null) return true;
            var b = e.get_BoundingBox(null);
            return b == null || new Outline(_box.Min, _box.Max).Intersects(new Outline(b.Min, b.Max), 0);
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document d) : base(d) { }
        public ViewFamily ViewFamily { get; internal set; }
        /// <summary>A view type of a family (model building).</summary>
        public static ViewFamilyType Create(Document doc, ViewFamily f, string name)
        {
            doc.CheckModifiable();
            var t = new ViewFamilyType(doc) { ViewFamily = f };
            t.InitName(name);
            return t;
        }
    }

    public class ViewSheet : View
    {
        public ViewSheet(Document d) : base(d) { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString();
            set => get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value);
        }
        public bool IsPlaceholder { get; internal set; }
        internal List<ElementId> AdditionalRevisions = new List<ElementId>();
        private string _number = "";
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            doc.CheckModifiable();
            var s = new ViewSheet(doc);
            s._number = NextNumber(doc);
            s.InitName("Unnamed");
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                var tb = new FamilyInstance(doc) { OwnerViewId = s.Id };
                tb._typeId = titleBlockTypeId;
                tb._category = doc.Cat(BuiltInCategory.OST_TitleBlocks);
                tb.Location = new LocationPoint(tb, XYZ.Zero);
            }
            return s;
        }
        public static ViewSheet CreatePlaceholder(Document doc) { var s = Create(doc, ElementId.InvalidElementId); s.IsPlaceholder = true; return s; }
        private static string NextNumber(Document doc)
        {
            int n = 1;
            while (doc.AllElements.OfType<ViewSheet>().Any(x => x._number == "A" + n.ToString("000"))) n++;
            return "A" + n.ToString("000");
        }
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Sheet Number", StorageType.String, BuiltInParameter.SHEET_NUMBER, () => _number, v =>
            {
                var s = (string)v;
                if (Document.AllElements.OfType<ViewSheet>().Any(x => x != this && x._number == s)) throw new Exceptions.ArgumentException("Sheet number is already in use.");
                _number = s;
            });
            Live("Sheet Name", StorageType.String, BuiltInParameter.SHEET_NAME, () => Name, v => Name = (string)v);
            Live("Current Revision", StorageType.String, BuiltInParameter.SHEET_CURRENT_REVISION, () => (Document.GetElement(GetCurrentRevision()) as Revision)?.RevisionNumber ?? "", null);
        }
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        public ICollection<ElementId> GetAllViewports() => Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
        public IList<ElementId> GetAdditionalRevisionIds() => AdditionalRevisions.ToList();
        public void SetAdditionalRevisionIds(ICollection<ElementId> ids) { Document.CheckModifiable(); AdditionalRevisions = ids.ToList(); }
        /// <summary>
        /// Only the revisions set through SetAdditionalRevisionIds count here, and the last in
        /// sequence wins. Revit also counts revisions of clouds placed on the sheet or on its
        /// views.
        /// </summary>
        public ElementId GetCurrentRevision() =>
            Document.AllElements.OfType<Revision>().Where(r => AdditionalRevisions.Contains(r.Id)).OrderBy(r => r.SequenceNumber).LastOrDefault()?.Id ?? ElementId.InvalidElementId;
        internal override bool Shows(Element e) => e.OwnerViewId == Id && !Hidden.Contains(e.Id);
    }

    public class Viewport : Element
    {
        public Viewport(Document d) : base(d) { }
        public ElementId ViewId { get; private set; }
        public ElementId SheetId { get; private set; }
        private XYZ _center;
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ p) { Document.CheckModifiable(); _center = p; }
        /// <summary>
        /// Rotation, LabelOffset and LabelLineLength are set with no transaction check in this
        /// stub, unlike Revit, which throws outside a transaction.
        /// </summary>
        public ViewportRotation Rotation { get; set; }
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        public double LabelLineLength { get; set; }
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId)
        {
            var v = doc.GetElement(viewId) as View;
            if (!(doc.GetElement(sheetId) is ViewSheet) || v == null || v is ViewSheet || v is ViewSchedule || v.IsTemplate) return false;
            if (v.ViewType == ViewType.Legend) return true;
            return !doc.AllElements.OfType<Viewport>().Any(p => p.ViewId == viewId);
        }
        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            doc.CheckModifiable();
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var p = new Viewport(doc) { ViewId = viewId, SheetId = sheetId, _center = point };
            p.OwnerViewId = sheetId;
            return p;
        }
        internal override bool DependsOn(ElementId id) => id == ViewId || id == SheetId;
        internal override void AddBuiltInParameters()
        {
            base.AddBuiltInParameters();
            Live("Detail Number", StorageType.String, BuiltInParameter.VIEWPORT_DETAIL_NUMBER, () => DetailNumber, v => DetailNumber = (string)v);
            Live("Sheet Number", StorageType.String, BuiltInParameter.VIEWPORT_SHEET_NUMBER, () => (Document.GetElement(SheetId) as ViewSheet)?.SheetNumber, null);
            Live("Sheet Name", StorageType.String, BuiltInParameter.VIEWPORT_SHEET_NAME, () => Document.GetElement(SheetId)?.Name, null);
        }
        internal string DetailNumber = "1";
    }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance(Document d) : base(d) { }
        public ElementId ScheduleId { get; private set; }
        public XYZ Point { get; set; }
        public bool IsTitleblockRevisionSchedule { get; internal set; }
        public static ScheduleSheetInstance Create(Document doc, ElementId sheetId, ElementId scheduleId, XYZ p)
        {
            doc.CheckModifiable();
            return new ScheduleSheetInstance(doc) { ScheduleId = scheduleId, Point = p, OwnerViewId = sheetId };
        }
        internal override bool DependsOn(ElementId id) => id == ScheduleId;
    }

    public class ViewSet : IEnumerable
    {
        private readonly List<View> _l = new List<View>();
        public bool Insert(View v) { if (_l.Contains(v)) return false; _l.Add(v); return true; }
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class ViewSheetSet : Element, IViewSheetSet
    {
        public ViewSheetSet(Document d) : base(d) { }
        public ViewSet Views { get; set; } = new ViewSet();
        ViewSet IViewSheetSet.Views { get => Views; set => Views = value; }
    }

    public class TableView : View { public TableView(Document d) : base(d) { ViewType = ViewType.Schedule; } }
    public enum SectionType { None, Header, Body, Summary, Footer }

    /// <summary>A table section: its cells as text.</summary>
    public class TableSectionData
    {
        private string[,] _cells = new string[0, 0];
        internal void Resize(int rows, int cols) { var n = new string[rows, cols]; for (int r = 0; r < Math.Min(rows, NumberOfRows); r++) for (int c = 0; c < Math.Min(cols, NumberOfColumns); c++) n[r, c] = _cells[r, c]; _cells = n; }
        internal void SetCellText(int r, int c, string t) => _cells[r, c] = t;
        public int NumberOfRows => _cells.GetLength(0);
        public int NumberOfColumns => _cells.GetLength(1);
        public int FirstRowNumber => 0;
        public int FirstColumnNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int LastColumnNumber => NumberOfColumns - 1;
        public string GetCellText(int r, int c) => r >= 0 && c >= 0 && r < NumberOfRows && c < NumberOfColumns ? _cells[r, c] ?? "" : "";
    }

    public class TableData
    {
        private readonly Func<SectionType, TableSectionData> _make;
        internal TableData(Func<SectionType, TableSectionData> make) { _make = make; }
        public TableSectionData GetSectionData(SectionType t) => _make(t);
    }
}
