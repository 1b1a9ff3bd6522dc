// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The stand-in's own helpers: what Revit's exporters, family loading and updaters do, in small.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    internal static class StandIn
    {
        /// <summary>A family file: its name, category and types, a line each.</summary>
        internal static string DescribeFamily(Document d)
        {
            var lines = new List<string> { "family " + d.Title };
            if (d.OwnerFamily?.FamilyCategory != null) lines.Add("category " + d.OwnerFamily.FamilyCategory.BuiltInCategory);
            if (d.FamilyManager != null) foreach (FamilyType t in d.FamilyManager.Types) lines.Add("type " + t.Name);
            return string.Join("\n", lines);
        }
        /// <summary>Loads a family document into the target (in a transaction of its own when none
        /// is open there); the family's connectors and parameters reach its instances and types.</summary>
        internal static Family LoadFamily(Document target, Document fam, IFamilyLoadOptions o)
        {
            if (!fam.IsFamilyDocument) throw new Exceptions.InvalidOperationException("Only a family document can be loaded into another document.");
            Transaction own = target.IsModifiable ? null : new Transaction(target, "Load Family");
            own?.Start();
            var f = Load(target, fam.OwnerFamily?.Name ?? fam.Title, fam.OwnerFamily?.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.OST_GenericModel,
                    fam.FamilyManager.Types.Cast<FamilyType>().Select(t => t.Name).ToList(), o);
            if (f != null)
            {
                var insts = target.AllElements.OfType<FamilyInstance>().Where(i => i.Symbol?.Family == f).ToList();
                foreach (var ce in fam.AllElements.OfType<ConnectorElement>())
                    foreach (var i in insts)
                    {
                        var cm = (i.MEPModel ??= new MEPModel(i)).ConnectorManager;
                        var t = i.GetTransform();
                        XYZ at = t.OfPoint(ce.Origin);
                        if (cm.List.Any(c => c.Domain == ce.Domain && c.Origin.IsAlmostEqualTo(at, 1e-6))) continue;
                        cm.Add(at, t.OfVector(ce.Direction), ce.Domain).Radius = ce.Radius;
                    }
                foreach (FamilyParameter p in fam.FamilyManager.Parameters)
                    foreach (Element e in p.IsInstance ? insts.Cast<Element>() : target.AllElements.OfType<FamilySymbol>().Where(s => s.Family == f))
                        if (e.LookupParameter(p.Definition.Name) == null) e.AddDefinedParameter(p.Definition, p.StorageType);
            }
            own?.Commit();
            return f;
        }
        internal static Family LoadFamilyFile(Document target, string path, IFamilyLoadOptions o)
        {
            if (!File.Exists(path)) throw new Exceptions.FileNotFoundException("The family file does not exist: " + path);
            var lines = File.ReadAllLines(path);
            var cat = BuiltInCategory.OST_GenericModel;
            foreach (var l in lines.Where(l => l.StartsWith("category "))) Enum.TryParse(l.Substring(9), out cat);
            return Load(target, Path.GetFileNameWithoutExtension(path), cat, lines.Where(l => l.StartsWith("type ")).Select(l => l.Substring(5)).ToList(), o);
        }
        /// <summary>Adds the family and its types; a family of that name already there is loaded
        /// over only when the options agree (without options, Revit leaves it and reports no load).</summary>
        private static Family Load(Document target, string name, BuiltInCategory cat, List<string> types, IFamilyLoadOptions o)
        {
            target.CheckModifiable();
            var fam = target.AllElements.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (fam != null)
            {
                bool inUse = target.AllElements.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == fam);
                if (o == null || !o.OnFamilyFound(inUse, out _)) return null;
            }
            else { fam = new Family(target) { FamilyCategory = target.Cat(cat) }; fam.InitName(name); }
            if (types.Count == 0) types.Add(name);
            var have = new HashSet<string>(target.AllElements.OfType<FamilySymbol>().Where(s => s.Family == fam).Select(s => s.Name));
            foreach (var t in types.Where(t => !have.Contains(t))) new FamilySymbol(target) { Family = fam }.InitName(t);
            return fam;
        }
        /// <summary>Writes folder/name.fmt: a text that names the format, the document and the views.</summary>
        internal static bool Export(string folder, string name, string fmt, Document d, IEnumerable<ElementId> views, bool combined)
        {
            if (!Directory.Exists(folder)) throw new Exceptions.ArgumentException("The folder does not exist: " + folder);
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                throw new Exceptions.ArgumentException("The file name is not valid: " + name);
            var lines = new List<string> { "Revit stand-in export", "format: " + fmt, "document: " + d.Title };
            lines.AddRange(views.Select(v => "view: " + (d.GetElement(v) is View vw ? (vw is ViewSheet s ? s.SheetNumber + " - " : "") + vw.Name : v.ToString())));
            File.WriteAllLines(Path.Combine(folder, name + "." + fmt), lines);
            return true;
        }
        /// <summary>When the outermost transaction ends: a commit tells the document's change listeners.</summary>
        internal static void AfterCommit(Document d, bool committed)
        {
            var a = d.Added.ToList(); var m = d.Modified.ToList(); var x = d.Deleted.ToList();
            d.Added.Clear(); d.Modified.Clear(); d.Deleted.Clear(); d.ParamChanges.Clear(); d.ResetUpdaterMarks();
            if (!committed || a.Count + m.Count + x.Count == 0) return;
            var e = new Events.DocumentChangedEventArgs(d, a.Where(i => d.GetElement(i) != null), m.Where(i => d.GetElement(i) != null), x);
            d.Application?.RaiseChanged(e);
        }
    }

    /// <summary>What a document holds when a transaction starts: every object reachable from it
    /// (elements, parameters, connectors, views, lists and dictionaries), field by field, so that
    /// a roll-back puts back the elements deleted, drops those created and returns changed values
    /// and positions to what they were.</summary>
    internal sealed class Snapshot
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        // the transaction bookkeeping stays as it is, and ids keep counting up
        private static readonly string[] _kept = { "OpenTransactions", "Active", "_nextId" };
        private readonly Document _doc;
        private readonly Dictionary<object, object> _state = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        internal Snapshot(Document d)
        {
            _doc = d;
            var todo = new Stack<object>();
            todo.Push(d);
            while (todo.Count > 0)
            {
                object o = todo.Pop();
                Type t = o.GetType();
                if (_state.ContainsKey(o) || (o is Document x && x != d) || o is ApplicationServices.Application) continue;
                if (!(t.IsArray || t.Assembly == typeof(Document).Assembly || t.Namespace == "System.Collections.Generic" || t.Namespace == "System.Collections.ObjectModel")) continue;
                if (o is Array a)
                {
                    _state[o] = a.Clone();
                    if (!t.GetElementType().IsPrimitive) foreach (object v in a) Push(v, todo);
                    continue;
                }
                var vals = Fields(t).Select(f => f.GetValue(o)).ToArray();
                _state[o] = vals;
                foreach (object v in vals) Push(v, todo);
            }
        }

        private static void Push(object v, Stack<object> todo)
        {
            if (v == null || v is string || v is Delegate || v is Type) return;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return;
            if (t.IsValueType) { foreach (var f in Fields(t)) Push(f.GetValue(v), todo); return; }
            todo.Push(v);
        }

        private static FieldInfo[] Fields(Type t)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(t, out var fs)) return fs;
                var l = new List<FieldInfo>();
                for (Type b = t; b != null; b = b.BaseType)
                    l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !(b == typeof(Document) && _kept.Contains(f.Name))));
                return _fields[t] = l.ToArray();
            }
        }

        internal void Restore()
        {
            foreach (var kv in _state)
            {
                if (kv.Key is Array a) { Array.Copy((Array)kv.Value, a, a.Length); continue; }
                var fs = Fields(kv.Key.GetType());
                var vals = (object[])kv.Value;
                for (int i = 0; i < fs.Length; i++) fs[i].SetValue(kv.Key, vals[i]);
            }
        }
    }
}
