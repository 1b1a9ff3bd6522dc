// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Extensible storage: schemas (kept for the session, by GUID) and the entities kept per element.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Keeps extensible-storage schemas in one static table keyed by GUID, filled when a
    /// SchemaBuilder finishes, and holds each Entity's field values in a dictionary keyed by field
    /// name.
    /// </summary>
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(Schema s, string name, Type t) { Schema = s; FieldName = name; ValueType = t; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> _all = new Dictionary<Guid, Schema>();
        internal readonly List<Field> _fields = new List<Field>();
        public Guid GUID { get; internal set; }
        public string SchemaName { get; internal set; }
        public static Schema Lookup(Guid g) { lock (_all) return _all.TryGetValue(g, out var s) ? s : null; }
        internal static void Register(Schema s) { lock (_all) { if (_all.ContainsKey(s.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID already exists."); _all[s.GUID] = s; } }
        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => _fields.ToList();
    }

    public class SchemaBuilder
    {
        private readonly Schema _s;
        public SchemaBuilder(Guid g) { _s = new Schema { GUID = g }; }
        public SchemaBuilder SetSchemaName(string n) { _s.SchemaName = n; return this; }
        /// <summary>
        /// Both access-level setters ignore their argument in this stub, so nothing limits who
        /// reads or writes an entity, whereas Revit enforces the chosen levels.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel a) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel a) => this;
        public FieldBuilder AddSimpleField(string name, Type t) { _s._fields.Add(new Field(_s, name, t)); return new FieldBuilder(); }
        public FieldBuilder AddArrayField(string name, Type t) { _s._fields.Add(new Field(_s, name, typeof(IList<>).MakeGenericType(t))); return new FieldBuilder(); }
        public Schema Finish() { Schema.Register(_s); return _s; }
    }

    public class FieldBuilder { }

    /// <summary>The values of one schema's fields, kept on an element by SetEntity.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _v = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema s) { Schema = s; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public T Get<T>(string field) => Get<T>(Schema?.GetField(field));
        public T Get<T>(Field f)
        {
            if (f == null) throw new Exceptions.ArgumentException("The field is not in the schema.");
            return _v.TryGetValue(f.FieldName, out var o) ? (T)o : default;
        }
        public void Set<T>(string field, T value) => Set(Schema?.GetField(field), value);
        public void Set<T>(Field f, T value)
        {
            if (f == null) throw new Exceptions.ArgumentException("The field is not in the schema.");
            _v[f.FieldName] = value;
        }
    }
}
