// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The document model: ids, elements, parameters, the document and its transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory c) { Value = (long)c; }
        public ElementId(BuiltInParameter p) { Value = (long)p; }
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    /// <summary>A named parameter definition (built-in, project or shared).</summary>
    public abstract class Definition
    {
        public string Name { get; set; } = "";
        public virtual ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId("");
        internal ForgeTypeId DataType;
        internal BuiltInParameter BuiltIn = BuiltInParameter.INVALID;
        public virtual ForgeTypeId GetGroupTypeId() => Group ?? new ForgeTypeId("");
        internal ForgeTypeId Group;
    }

    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter => BuiltIn;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool VariesAcrossGroups { get; set; }
        public bool SetAllowVaryBetweenGroups(Document doc, bool allow) { VariesAcrossGroups = allow; return true; }
    }

    public class Parameter
    {
        internal Parameter(Element owner, Definition def, StorageType st)
        { Element = owner; Definition = def; StorageType = st; }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool IsShared => Guid != Guid.Empty;
        internal Guid Guid;
        public Guid GUID => Guid;
        public bool UserModifiable => !IsReadOnly;
        public ElementId Id => Definition is InternalDefinition d && d.Id != ElementId.InvalidElementId ? d.Id
            : Definition.BuiltIn != BuiltInParameter.INVALID ? new ElementId(Definition.BuiltIn) : ElementId.InvalidElementId;
        private object _raw;
        private bool _has;
        /// <summary>A parameter that reads and writes a property of its element.</summary>
        internal Func<object> Getter;
        internal Action<object> Setter;
        internal object Raw => Getter != null ? Getter() : _raw;
        public bool HasValue => Getter != null ? Getter() != null : _has;
        public string AsString() => StorageType == StorageType.String ? (string)Raw : null;
        public double AsDouble() => Raw is double d ? d : Raw is int i ? i : 0;
        public int AsInteger() => Raw is int i ? i : Raw is bool b ? (b ? 1 : 0) : 0;
        public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.String: return AsString();
                case StorageType.Integer: return HasValue ? AsInteger().ToString() : null;
                // Every Double is shown as millimetres: the stored value times 304.8, with up to
                // three decimals. Revit formats by the parameter's own spec and the document's
                // units, so angles, areas or a project in other units would read differently
                // there.
                case StorageType.Double: return HasValue ? (AsDouble() * 304.8).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm" : null;
                case StorageType.ElementId:
                    var e = Element?.Document?.GetElement(AsElementId());
                    return e?.Name ?? (HasValue ? AsElementId().ToString() : null);
            }
            return null;
        }
        public bool Set(string v) { if (IsReadOnly || StorageType != StorageType.String) return false; return Store(v ?? ""); }
        public bool Set(double v) { if (IsReadOnly) return false; if (StorageType == StorageType.Integer) return Store((int)v); if (StorageType != StorageType.Double) return false; return Store(v); }
        public bool Set(int v) { if (IsReadOnly) return false; if (StorageType == StorageType.Double) return Store((double)v); if (StorageType != StorageType.Integer) return false; return Store(v); }
        public bool Set(ElementId v) { if (IsReadOnly || StorageType != StorageType.ElementId) return false; return Store(v); }
        public bool SetValueString(string s)
        {
            if (IsReadOnly) return false;
            switch (StorageType)
            {
                case StorageType.String: return Store(s);
                case StorageType.Integer: return int.TryParse(s, out int i) && Store(i);
                // The text is always read as millimetres and divided by 304.8 before storing.
                // Revit parses by the parameter's spec and the document's units.
                case StorageType.Double: return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && Store(d / 304.8);
            }
            return false;
        }
        internal bool Store(object v)
        {
            Element?.Document?.CheckModifiable();
            if (Setter != null) Setter(v); else { _raw = v; _has = v != null; }
            Element?.OnParameterChanged(this);
            return true;
        }
        internal void Init(object v) { if (Setter != null) Setter(v); else { _raw = v; _has = v != null; } }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _list;
        internal ParameterSet(IEnumerable<Parameter> ps) { _list = ps.ToList(); }
        public int Size => _list.Count;
        public bool IsEmpty => _list.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public partial class Element : IDisposable
    {
        private static long _uid;
        internal List<Parameter> _params = new List<Parameter>();

        public Element(Document doc)
        {
            Document = doc;
            UniqueId = Guid.NewGuid().ToString() + "-" + (++_uid).ToString("x8");
            Id = ElementId.InvalidElementId;
            doc?.AddElement(this);
        }
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; private set; }
        private string _name = "";
        public virtual string Name { get => _name; set { Document?.CheckModifiable(); _name = value ?? ""; } }
        internal void InitName(string n) { _name = n ?? ""; }
        internal Category _category;
        public virtual Category Category => _category;
        public bool IsValidObject => Document != null && Document.Contains(this);
        /// <summary>
        /// Setting Pinned here, like CreatedPhaseId and DemolishedPhaseId below, skips
        /// CheckModifiable, so it works outside a transaction and notes no change. Revit throws a
        /// ModificationOutsideTransactionException for such a change.
        /// </summary>
        public bool Pinned { get; set; }
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// This is a fixed ElementId that is always invalid. Revit's Element.DesignOption returns a
        /// DesignOption element, or null when the element is in the main model.
        /// </summary>
        public ElementId DesignOption => ElementId.InvalidElementId;
        public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public virtual Location Location { get; internal set; }
        internal ElementId _typeId = ElementId.InvalidElementId;
        public ElementId GetTypeId() => _typeId;
        public virtual void ChangeTypeId(ElementId typeId) { Document?.CheckModifiable(); _typeId = typeId; }
        public ElementId ChangeTypeId(Document doc, ICollection<ElementId> ids, ElementId typeId)
        { foreach (var id in ids) doc.GetElement(id)?.ChangeTypeId(typeId); return typeId; }
        public bool CanHaveTypeAssigned() => !(this is ElementType);
        public ICollection<ElementId> GetValidTypes() =>
            Document == null ? new List<ElementId>() :
            Document.AllElements.OfType<ElementType>().Where(t => t.Category?.Id == Category?.Id && Category != null).Select(t => t.Id).ToList();
        private bool _ready;
        /// <summary>Built-in parameters and bound project parameters are added on first use,
        /// once the element's own constructor has set its category.</summary>
        internal List<Parameter> Params
        {
            get
            {
                if (!_ready && Document != null)
                {
                    _ready = true;
                    AddBuiltInParameters();
                    Document.ParameterBindings.ApplyTo(this);
                }
                return _params;
            }
        }
        public ParameterSet Parameters => new ParameterSet(Params);
        public IList<Parameter> GetOrderedParameters() => Params.ToList();
        public IList<Parameter> GetParameters(string name) => Params.Where(p => p.Definition.Name == name).ToList();

        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter bip)
        {
            if (bip == BuiltInParameter.INVALID) return null;
            return Params.FirstOrDefault(p => p.Definition.BuiltIn == bip);
        }
        public Parameter get_Parameter(Guid guid) => Params.FirstOrDefault(p => p.Guid == guid);
        public Parameter get_Parameter(Definition def) => def == null ? null : Params.FirstOrDefault(p => p.Definition == def || (p.Definition.Name == def.Name && def is ExternalDefinition ed && ed.GUID == p.Guid));

        /// <summary>Adds (or returns) a parameter of this element; the stand-in's model-building call.</summary>
        public Parameter AddParameter(string name, StorageType st, BuiltInParameter bip = BuiltInParameter.INVALID, object value = null, bool readOnly = false)
        {
            var p = bip != BuiltInParameter.INVALID ? Params.FirstOrDefault(x => x.Definition.BuiltIn == bip) : LookupParameter(name);
            if (p != null) { if (value != null) p.Init(value); return p; }
            p = new Parameter(this, new InternalDefinition { Name = name, BuiltIn = bip }, st) { IsReadOnly = readOnly };
            if (value != null) p.Init(value);
            _params.Add(p);
            return p;
        }
        internal Parameter AddDefinedParameter(Definition def, StorageType st)
        {
            var existing = Params.FirstOrDefault(x => x.Definition == def);
            if (existing != null) return existing;
            var p = new Parameter(this, def, st);
            if (def is ExternalDefinition ed) p.Guid = ed.GUID;
            _params.Add(p);
            return p;
        }
        internal void RemoveDefinedParameter(Definition def) => _params.RemoveAll(p => p.Definition == def);
        internal virtual void OnParameterChanged(Parameter p) { Document?.NoteModified(Id); Document?.ParamChanges.Add((Id, p.Id)); }

        /// <summary>
        /// The view argument is ignored, and the same model box is returned for any view. Revit can
        /// return a view-specific box or null, depending on the view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => Bounds()?.Copy();
        /// <summary>A box given to the element when it is built (model building); else its geometry's.</summary>
        public BoundingBoxXYZ Box { get; set; }
        internal virtual BoundingBoxXYZ Bounds() => Box;
        public virtual GeometryElement get_Geometry(Options options)
        {
            var b = Bounds();
            return b == null ? null : GeometryElement.FromBox(b, Id);
        }
        internal virtual void OnMoved() { }
        internal virtual void OnTranslated(XYZ d) { if (Box != null) Box = new BoundingBoxXYZ { Min = Box.Min.Add(d), Max = Box.Max.Add(d) }; }
        /// <summary>A copy of this element in another (or the same) document, moved by t.</summary>
        internal virtual Element CopyInto(Document dst, Transform t)
        {
            var c = (Element)MemberwiseClone();
            c.UniqueId = Guid.NewGuid().ToString();
            c._params = new List<Parameter>();
            foreach (var p in Params.Where(p => p.Getter == null)) { var np = new Parameter(c, p.Definition, p.StorageType) { IsReadOnly = p.IsReadOnly, Guid = p.Guid }; np.Init(p.Raw); c._params.Add(np); }
            if (Location is LocationCurve lc) c.Location = new LocationCurve(c, lc.Curve.CreateTransformed(t));
            else if (Location is LocationPoint lp) c.Location = new LocationPoint(c, t.OfPoint(lp.Point)) { Rotation = lp.Rotation };
            c._ready = false;
            c.AfterCopy(this);
            dst.AddElement(c);
            return c;
        }
        internal virtual void AfterCopy(Element source) { }
        /// <summary>The built-in parameters every element of this kind has.</summary>
        internal virtual void AddBuiltInParameters()
        {
            if (this is ElementType)
            {
                Live("Type Name", StorageType.String, BuiltInParameter.SYMBOL_NAME_PARAM, () => Name, null);
                Live("Family Name", StorageType.String, BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, () => ((ElementType)this).FamilyName, null);
                return;
            }
            if (LookupParameter("Comments") == null) AddParameter("Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (LookupParameter("Mark") == null) AddParameter("Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK);
            if (Category?.BuiltInCategory == BuiltInCategory.OST_ElectricalEquipment && LookupParameter("Panel Name") == null) AddParameter("Panel Name", StorageType.String, BuiltInParameter.RBS_ELEC_PANEL_NAME);
            Live("Workset", StorageType.Integer, BuiltInParameter.ELEM_PARTITION_PARAM, () => WorksetId.IntegerValue,
                v => { if (Document == null || !Document.IsWorkshared || Document.GetWorksetTable().GetWorkset(new WorksetId((int)v)) == null) throw new Exceptions.ArgumentException("No such workset."); WorksetId = new WorksetId((int)v); });
        }
        internal Parameter Live(string name, StorageType st, BuiltInParameter bip, Func<object> get, Action<object> set)
        {
            _params.RemoveAll(x => x.Definition.BuiltIn == bip && bip != BuiltInParameter.INVALID);
            var p = new Parameter(this, new InternalDefinition { Name = name, BuiltIn = bip }, st) { Getter = get, Setter = set, IsReadOnly = set == null };
            _params.Add(p);
            return p;
        }

        internal readonly Dictionary<Guid, ExtensibleStorage.Entity> _entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema)
            => schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) { Document?.CheckModifiable(); _entities[entity.Schema.GUID] = entity; Document?.NoteModified(Id); }
        /// <summary>
        /// Unlike SetEntity, this removes the entity without CheckModifiable and notes no change.
        /// Revit requires an open transaction to delete an entity.
        /// </summary>
        public bool DeleteEntity(ExtensibleStorage.Schema schema) => _entities.Remove(schema.GUID);
        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        public bool IsHidden(View view) => view != null && view.Hidden.Contains(Id);
        /// <summary>
        /// The reference is ignored, and the first object of the element's geometry is returned.
        /// Revit returns the object the reference points to.
        /// </summary>
        public GeometryObject GetGeometryObjectFromReference(Reference r) => get_Geometry(new Options())?.FirstOrDefault();
        public ICollection<ElementId> GetDependentElements(ElementFilter filter)
            => Document.AllElements.Where(e => e.DependsOn(Id) && (filter == null || filter.PassesElement(e))).Select(e => e.Id).ToList();
        internal virtual bool DependsOn(ElementId id) => false;
        internal virtual void OnDeleted() { }
        public virtual ICollection<ElementId> GetMaterialIds(bool paint) => new List<ElementId>();

        public void Dispose() { }
        public override string ToString() => GetType().Name + " " + Id;
    }

    public class ElementType : Element
    {
        public ElementType(Document doc) : base(doc) { }
        public string FamilyName { get; set; } = "";
        public virtual ElementType Duplicate(string name)
        {
            Document.CheckModifiable();
            if (Document.AllElements.Any(e => e.GetType() == GetType() && e.Name == name))
                throw new Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var t = (ElementType)CopyInto(Document, Transform.Identity);
            t.InitName(name);
            return t;
        }
        /// <summary>
        /// This is a fixed true for every type. Revit returns false for types it does not allow to
        /// be renamed.
        /// </summary>
        public bool CanBeRenamed => true;
        public bool CanBeDeleted => true;
    }


    /// <summary>A document kept in memory: its elements by id and unique id.</summary>
    public class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly Dictionary<string, Element> _byUid = new Dictionary<string, Element>();
        private long _nextId = 1000;
        internal int OpenTransactions;
        internal Transaction Active;
        internal readonly List<ElementId> Added = new List<ElementId>(), Modified = new List<ElementId>(), Deleted = new List<ElementId>();
        internal readonly List<(ElementId, ElementId)> ParamChanges = new List<(ElementId, ElementId)>();
        private int _updAdded, _updModified, _updDeleted, _updParams;
        /// <summary>Runs the updaters on what changed since they last ran, until nothing new changes.</summary>
        internal void RunUpdaters()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var a = Added.Skip(_updAdded).ToList(); var m = Modified.Skip(_updModified).ToList(); var d = Deleted.Skip(_updDeleted).ToList(); var p = ParamChanges.Skip(_updParams).ToList();
                _updAdded = Added.Count; _updModified = Modified.Count; _updDeleted = Deleted.Count; _updParams = ParamChanges.Count;
                if (a.Count + m.Count + d.Count + p.Count == 0) return;
                UpdaterRegistry.Run(this, a, m, d, p);
            }
        }
        internal void ResetUpdaterMarks() { _updAdded = _updModified = _updDeleted = _updParams = 0; }

        public Document() : this("Project1") { }
        public Document(string title, bool isFamily = false)
        {
            Title = title; IsFamilyDocument = isFamily;
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            Create = new Creation.Document(this);
            FamilyCreate = new Creation.FamilyItemFactory(this);
            if (isFamily) FamilyManager = new FamilyManager(this);
            ProjectInformation = new ProjectInfo(this);
            Application = ApplicationServices.Application.Current;
        }
        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModifiable => OpenTransactions > 0;
        public bool IsModified { get; internal set; }
        public bool IsLinked { get; set; }
        /// <summary>
        /// This stays true even after Close. Revit reports false for a closed document.
        /// </summary>
        public bool IsValidObject => true;
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }
        public Creation.Document Create { get; }
        public Creation.FamilyItemFactory FamilyCreate { get; }
        public FamilyManager FamilyManager { get; }
        public Family OwnerFamily { get; internal set; }
        public ProjectInfo ProjectInformation { get; }
        public ApplicationServices.Application Application { get; internal set; }
        public View ActiveView { get; set; }
        public PrintManager PrintManager => _print ??= new PrintManager(this);
        private PrintManager _print;
        private Units _units = new Units(UnitSystem.Metric);
        public Units GetUnits() => _units;
        internal WorksetTable Worksets;
        public WorksetTable GetWorksetTable() => Worksets ??= new WorksetTable(this);
        public void EnableWorksharing(string a, string b) { IsWorkshared = true; GetWorksetTable(); }

        internal IEnumerable<Element> AllElements => _elements.Values.ToList();
        internal Category Cat(BuiltInCategory bic) => Settings.Categories.get_Item(bic);
        private Element _thin;
        /// <summary>The line style new curves get: the "Thin Lines" subcategory of Lines.</summary>
        internal Element DefaultLineStyle()
        {
            if (_thin != null) return _thin;
            var lines = Cat(BuiltInCategory.OST_Lines);
            var c = lines.SubCategories.get_Item("Thin Lines") ?? Category.NewSub(this, lines, "Thin Lines");
            return _thin = c.GetGraphicsStyle(GraphicsStyleType.Projection);
        }
        internal bool Contains(Element e) => e.Id != null && _elements.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);

        internal void AddElement(Element e)
        {
            e.Document = this;
            e.Id = new ElementId(_nextId++);
            _elements[e.Id.Value] = e;
            _byUid[e.UniqueId] = e;
            if (IsWorkshared && e.WorksetId == WorksetId.InvalidWorksetId) e.WorksetId = GetWorksetTable().GetActiveWorksetId();
            Added.Add(e.Id);
            IsModified = true;
        }
        internal void CheckModifiable()
        {
            if (OpenTransactions <= 0 && !Loading)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }
        /// <summary>True while a host or test builds the model outside a transaction.</summary>
        internal bool Loading;
        internal void NoteModified(ElementId id) { if (id != null && id != ElementId.InvalidElementId) { Modified.Add(id); IsModified = true; } }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            return _elements.TryGetValue(id.Value, out var e) ? e : null;
        }
        public Element GetElement(string uniqueId)
        {
            if (uniqueId == null) return null;
            return _byUid.TryGetValue(uniqueId, out var e) ? e : null;
        }
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            var gone = new List<ElementId>();
            DeleteOne(id, gone);
            return gone;
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            CheckModifiable();
            var gone = new List<ElementId>();
            foreach (var id in ids.ToList()) DeleteOne(id, gone);
            return gone;
        }
        private void DeleteOne(ElementId id, List<ElementId> gone)
        {
            if (id == null || !_elements.TryGetValue(id.Value, out var e)) return;
            _elements.Remove(id.Value);
            _byUid.Remove(e.UniqueId);
            gone.Add(id);
            Deleted.Add(id);
            IsModified = true;
            e.OnDeleted();
            foreach (var dep in _elements.Values.Where(x => x.DependsOn(id)).Select(x => x.Id).ToList())
                DeleteOne(dep, gone);
        }

        /// <summary>
        /// Both bodies are empty, so nothing is recomputed or joined. Revit regenerates the model
        /// here and joins elements.
        /// </summary>
        public void Regenerate() { }
        public void AutoJoinElements() { }
        /// <summary>
        /// The save flag is ignored and nothing is written. The document is only removed from the
        /// application's list, while Revit saves first when asked to.
        /// </summary>
        public bool Close(bool save) { Application?.Documents.Remove(this); return true; }
        public bool Close() => Close(true);
        /// <summary>
        /// Only IsModified is cleared here, and no file is written. Revit writes the document to
        /// its path and throws if it has never been saved.
        /// </summary>
        public void Save() { IsModified = false; }
        public void Save(SaveOptions o) => Save();
        public void SaveAs(string path) => SaveAs(path, new SaveAsOptions());
        public void SaveAs(string path, SaveAsOptions o)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            if (System.IO.File.Exists(path) && !(o?.OverwriteExistingFile ?? false))
                throw new Exceptions.FileArgumentAlreadyExistsException(path);
            System.IO.File.WriteAllText(path, StandIn.DescribeFamily(this));
            PathName = path;
            Title = System.IO.Path.GetFileNameWithoutExtension(path);
            IsModified = false;
        }
        public void Dispose() { }
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public Document EditFamily(Family family)
        {
            if (IsModifiable) throw new Exceptions.InvalidOperationException("EditFamily cannot be called during a transaction.");
            return family.EditDocument();
        }
        /// <summary>Loads this family document into the target document.</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions options) => StandIn.LoadFamily(targetDocument, this, options);
        public bool LoadFamily(string path, out Family family) { family = StandIn.LoadFamilyFile(this, path, null); return family != null; }
        public bool LoadFamily(string path, IFamilyLoadOptions options, out Family family) { family = StandIn.LoadFamilyFile(this, path, options); return family != null; }
        public bool LoadFamily(string path) => LoadFamily(path, out _);

        public ICollection<ElementId> GetWarningsIds() => new List<ElementId>();
        /// <summary>
        /// This is always empty. Revit returns the document's current warnings.
        /// </summary>
        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>();
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions options)
        {
            // Combined, or a single view with a file name set: one file of that name; else one file per view.
            if (options.Combine || (views.Count == 1 && !string.IsNullOrEmpty(options.FileName)))
                return StandIn.Export(folder, options.FileName, "pdf", this, views, true);
            foreach (var v in views) StandIn.Export(folder, (GetElement(v) as View)?.Name ?? v.ToString(), "pdf", this, new[] { v }, false);
            return true;
        }
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) => StandIn.Export(folder, name, "dwg", this, views, false);

    }

    public class SaveOptions { }
    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } public int MaximumBackups { get; set; } public bool Compact { get; set; } }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document doc) : base(doc)
        {
            AddParameter("Project Number", StorageType.String, BuiltInParameter.PROJECT_NUMBER, "");
        }
    }

    // ── Transactions ────────────────────────────────────────────────────
    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _fho = new FailureHandlingOptions();
        /// <summary>The document as it was at Start, for a roll-back.</summary>
        private Snapshot _start;
        public Transaction(Document doc) : this(doc, "Transaction") { }
        public Transaction(Document doc, string name) { _doc = doc; Name = name; }
        public string Name { get; private set; }
        public void SetName(string n) => Name = n;
        public string GetName() => Name;
        public TransactionStatus Start()
        {
            // Only a second Start on this same object is refused; another open Transaction on the
            // document only raises OpenTransactions. Revit forbids starting a Transaction while
            // another is open in the document.
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            _start = new Snapshot(_doc);
            _doc.OpenTransactions++;
            _doc.Active = this;
            _status = TransactionStatus.Started;
            return _status;
        }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            if (_doc.OpenTransactions == 1) _doc.RunUpdaters();
            _status = TransactionStatus.Committed;
            _start = null;
            End();
            return _status;
        }
        /// <summary>
        /// The options, including any failures preprocessor, are ignored, and a plain Commit is
        /// done. Revit applies them while committing.
        /// </summary>
        public TransactionStatus Commit(FailureHandlingOptions o) => Commit();
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _start.Restore();
            _start = null;
            _status = TransactionStatus.RolledBack;
            End();
            return _status;
        }
        public TransactionStatus RollBack(FailureHandlingOptions o) => RollBack();
        private void End()
        {
            _doc.OpenTransactions--;
            if (_doc.Active == this) _doc.Active = null;
            if (_doc.OpenTransactions == 0) StandIn.AfterCommit(_doc, _status == TransactionStatus.Committed);
        }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public bool IsValidObject => true;
        public FailureHandlingOptions GetFailureHandlingOptions() => _fho;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => _fho = o;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document doc) { _doc = doc; }
        public TransactionStatus Start()
        {
            if (_doc.OpenTransactions <= 0) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _start = new Snapshot(_doc);
            _doc.OpenTransactions++; _status = TransactionStatus.Started; return _status;
        }
        private Snapshot _start;
        /// <summary>
        /// When the sub-transaction was never started, this only returns the status. Revit throws
        /// an InvalidOperationException in that case.
        /// </summary>
        public TransactionStatus Commit() { if (_status == TransactionStatus.Started) { _doc.OpenTransactions--; _status = TransactionStatus.Committed; _start = null; } return _status; }
        public TransactionStatus RollBack() { if (_status == TransactionStatus.Started) { _start.Restore(); _start = null; _doc.OpenTransactions--; _status = TransactionStatus.RolledBack; } return _status; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document doc) : this(doc, "Group") { }
        public TransactionGroup(Document doc, string name) { _doc = doc; Name = name; }
        public string Name { get; }
        public bool IsFailureHandlingForcedModal { get; set; }
        private Snapshot _start;
        public TransactionStatus Start() { _start = new Snapshot(_doc); _status = TransactionStatus.Started; return _status; }
        public TransactionStatus Start(string name) => Start();
        /// <summary>
        /// Like Commit, this only drops the snapshot and marks the group committed, even if it was
        /// never started. Revit merges the group's transactions into one and throws when the group
        /// is not started.
        /// </summary>
        public TransactionStatus Assimilate() { _start = null; _status = TransactionStatus.Committed; return _status; }
        public TransactionStatus Commit() { _start = null; _status = TransactionStatus.Committed; return _status; }
        public TransactionStatus RollBack() { if (_status == TransactionStatus.Started) _start.Restore(); _start = null; _status = TransactionStatus.RolledBack; return _status; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        /// <summary>
        /// These three setters ignore their argument and change nothing.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool b) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool b) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool b) => this;
    }
    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public class FailureMessage
    {
        public FailureSeverity Severity { get; internal set; } = FailureSeverity.Warning;
        public string Description { get; internal set; } = "";
        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
        /// <summary>
        /// This is always empty. Revit returns the ids of the elements that caused the failure.
        /// </summary>
        public ICollection<ElementId> GetFailingElements() => new List<ElementId>();
    }
    public class FailureMessageAccessor : FailureMessage
    {
        public FailureDefinitionId GetFailureDefinitionId() => new FailureDefinitionId();
        public bool HasResolutions() => false;
        public ICollection<ElementId> GetFailingElementIds() => new List<ElementId>();
    }
    public class FailureDefinitionId { }
    public class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor m) => Messages.Remove(m);
        public void DeleteAllWarnings() => Messages.RemoveAll(m => m.Severity == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor m) => Messages.Remove(m);
        public FailureSeverity GetSeverity() => Messages.Count == 0 ? FailureSeverity.None : Messages.Max(m => m.Severity);
    }
}
