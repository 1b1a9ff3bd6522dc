// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Parameter kinds (spec, group and unit ids), shared definitions and the document's binding map.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string id) { TypeId = id ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => o is not null && o.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
        /// <summary>How a parameter of this spec stores its value.</summary>
        internal StorageType Storage =>
            TypeId.StartsWith("autodesk.spec:spec.string") ? StorageType.String :
            TypeId.StartsWith("autodesk.spec:spec.int") || TypeId.StartsWith("autodesk.spec:spec.bool") ? StorageType.Integer :
            TypeId.StartsWith("autodesk.spec:spec.reference") ? StorageType.ElementId : StorageType.Double;
    }

    public static class SpecTypeId
    {
        /// <summary>
        /// The ids built here carry no version suffix, unlike the TypeId strings of Revit's own
        /// SpecTypeId members, so string comparison with ids taken from Revit would fail.
        /// </summary>
        private static ForgeTypeId S(string n) => new ForgeTypeId("autodesk.spec" + n);
        public static ForgeTypeId Angle => S(".aec:angle");
        public static ForgeTypeId Area => S(".aec:area");
        public static ForgeTypeId Currency => S(":currency");
        public static ForgeTypeId Length => S(".aec:length");
        public static ForgeTypeId MassDensity => S(".aec.structural:massDensity");
        public static ForgeTypeId Number => S(":number");
        public static ForgeTypeId Volume => S(".aec:volume");
        public static class String { public static ForgeTypeId Text => S(":spec.string.text"); public static ForgeTypeId MultilineText => S(":spec.string.multilineText"); public static ForgeTypeId Url => S(":spec.string.url"); }
        public static class Int { public static ForgeTypeId Integer => S(":spec.int64"); }
        public static class Boolean { public static ForgeTypeId YesNo => S(":spec.bool"); }
        public static class Reference { public static ForgeTypeId Material => S(":spec.reference.material"); public static ForgeTypeId Image => S(":spec.reference.image"); }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data");
        public static ForgeTypeId ElectricalLoads => new ForgeTypeId("autodesk.parameter.group:electricalLoads");
        public static ForgeTypeId Text => new ForgeTypeId("autodesk.parameter.group:text");
    }

    public static class SymbolTypeId { public static ForgeTypeId None => new ForgeTypeId(""); }

    public class ExternalDefinition : Definition
    {
        public Guid GUID { get; internal set; }
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
        public string Description { get; internal set; } = "";
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { Name = name; Type = spec; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = "";
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _l = new List<Category>();
        public bool Insert(Category c) { if (c == null || Contains(c)) return false; _l.Add(c); return true; }
        public bool Contains(Category c) => c != null && _l.Any(x => x.Id == c.Id);
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public void Clear() => _l.Clear();
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public abstract class Binding { }
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding() { }
        protected ElementBinding(CategorySet cats) { Categories = cats; }
        public CategorySet Categories { get; set; } = new CategorySet();
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding() { } public InstanceBinding(CategorySet c) : base(c) { } }
    public class TypeBinding : ElementBinding { public TypeBinding() { } public TypeBinding(CategorySet c) : base(c) { } }

    /// <summary>The project parameters: each definition bound to categories puts a parameter on
    /// their instances (or types), now and on every element added later.</summary>
    public class BindingMap : IEnumerable
    {
        private readonly Document _doc;
        private readonly List<KeyValuePair<Definition, Binding>> _map = new List<KeyValuePair<Definition, Binding>>();
        internal BindingMap(Document d) { _doc = d; }
        public int Size => _map.Count;
        public bool IsEmpty => _map.Count == 0;
        private int Find(Definition d) => _map.FindIndex(kv => kv.Key == d || (kv.Key.Name == d.Name && (!(d is ExternalDefinition e1) || !(kv.Key is ExternalDefinition e2) || e1.GUID == e2.GUID)));
        public bool Contains(Definition d) => d != null && Find(d) >= 0;
        public Binding get_Item(Definition d) { int i = d == null ? -1 : Find(d); return i < 0 ? null : _map[i].Value; }
        public bool Insert(Definition d, Binding b) => Insert(d, b, GroupTypeId.Data);
        public bool Insert(Definition d, Binding b, ForgeTypeId group)
        {
            _doc.CheckModifiable();
            if (d == null || b == null || Find(d) >= 0) return false;
            d.Group = group;
            _map.Add(new KeyValuePair<Definition, Binding>(d, b));
            foreach (var e in _doc.AllElements) Apply(d, b, e);
            return true;
        }
        public bool ReInsert(Definition d, Binding b) => ReInsert(d, b, GroupTypeId.Data);
        public bool ReInsert(Definition d, Binding b, ForgeTypeId group)
        {
            _doc.CheckModifiable();
            int i = d == null ? -1 : Find(d);
            if (i < 0) return Insert(d, b, group);
            var key = _map[i].Key;
            key.Group = group;
            _map[i] = new KeyValuePair<Definition, Binding>(key, b);
            foreach (var e in _doc.AllElements) { if (!Applies(b, e)) e.RemoveDefinedParameter(key); else Apply(key, b, e); }
            return true;
        }
        public bool Remove(Definition d)
        {
            _doc.CheckModifiable();
            int i = d == null ? -1 : Find(d);
            if (i < 0) return false;
            var key = _map[i].Key;
            _map.RemoveAt(i);
            foreach (var e in _doc.AllElements) e.RemoveDefinedParameter(key);
            return true;
        }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_map.ToList());
        public IEnumerator GetEnumerator() => _map.Select(kv => kv.Value).GetEnumerator();
        internal void ApplyTo(Element e) { foreach (var kv in _map) Apply(kv.Key, kv.Value, e); }
        private static bool Applies(Binding b, Element e)
        {
            var cat = e.Category;
            if (cat == null || !(b is ElementBinding eb) || !eb.Categories.Contains(cat)) return false;
            return b is TypeBinding ? e is ElementType : !(e is ElementType);
        }
        private static void Apply(Definition d, Binding b, Element e)
        {
            // Revit's ParameterUtils has static methods, but this stub declares none, so any
            // reflection lookup of a method on it finds nothing.
            if (Applies(b, e)) e.AddDefinedParameter(d, d.GetDataType().Storage);
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _l;
        private int _i = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public void Reset() => _i = -1;
        public Definition Key => _l[_i].Key;
        public Binding Current => _l[_i].Value;
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Parameter group conversions; the code only looks this type up by reflection.</summary>
    public static class ParameterUtils { }
}
