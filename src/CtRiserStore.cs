/*
 * Keeps the map from panel name to riser-link element id (CableTrayState.RiserFor) inside the
 * Revit model, as one string field on a DataStorage element under a fixed extensible-storage
 * schema. Load fills the map from the model once per document and drops any ids that no longer
 * resolve. Save writes the whole map back in its own transaction. The stored text has one line per
 * panel: the name, a tab, then the element id value.
 */
using System;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DRABEBEX
{
    internal static class CtRiserStore
    {
        // Stable schema GUID — never change it once shipped.
        private static readonly Guid SchemaGuid = new Guid("3c1f6b52-8a47-4d19-b6e0-5f2a9d7c1e84");

        /// <summary>
        /// Path-and-title key of the document whose links are now in RiserFor. It is null until the
        /// first Load or Save.
        /// </summary>
        private static string _loadedKey;

        private static Schema GetSchema()
        {
            try
            {
                var existing = Schema.Lookup(SchemaGuid);
                if (existing != null) return existing;

                var sb = new SchemaBuilder(SchemaGuid);
                sb.SetSchemaName("DRABEBEX_PanelRisers");
                sb.SetReadAccessLevel(AccessLevel.Public);
                sb.SetWriteAccessLevel(AccessLevel.Public);
                sb.AddSimpleField("Links", typeof(string));
                return sb.Finish();
            }
            catch
            {
                // If building the schema throws, a second lookup may still find one already
                // registered. Otherwise this returns null, and Load and Save then do nothing.
                return Schema.Lookup(SchemaGuid);
            }
        }

        private static string KeyOf(Document doc)
        {
            return doc.PathName + "|" + doc.Title;
        }

        private static DataStorage Find(Document doc, Schema sc)
        {
            foreach (Element storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                try
                {
                    var ent = storage.GetEntity(sc);
                    // The first DataStorage with a valid entity of this schema is used, and any
                    // others are ignored.
                    if (ent != null && ent.IsValid()) return (DataStorage)storage;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Reads each panel's riser link off the model once per document.</summary>
        internal static void Load(Document doc)
        {
            if (doc == null) return;
            string key = KeyOf(doc);
            if (key == _loadedKey) return;

            _loadedKey = key;
            // The map is cleared before reading, so a document with no stored links starts empty
            // instead of keeping the previous document's map.
            CableTrayState.RiserFor.Clear();
            try
            {
                var sc = GetSchema();
                if (sc == null) return;
                var ds = Find(doc, sc);
                if (ds == null) return;

                var text = ds.GetEntity(sc).Get<string>("Links");
                if (string.IsNullOrEmpty(text)) return;

                foreach (var line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // LastIndexOf lets a panel name itself contain tabs, and tab <= 0 skips lines
                    // with no name. For example, "DB-1\t12345" gives the key "DB-1" and the id
                    // 12345. Keys are case-insensitive, so a later line for the same panel
                    // overwrites an earlier one.
                    int tab = line.LastIndexOf('\t');
                    long id;
                    if (tab <= 0 || !long.TryParse(line.Substring(tab + 1).Trim(), NumberStyles.Integer,
                                                  CultureInfo.InvariantCulture, out id)) continue;
                    try { if (doc.GetElement(Util.MakeEid(id)) == null) continue; }
                    catch { continue; } // an id that can't be resolved — skip it, don't break the load
                    CableTrayState.RiserFor[line.Substring(0, tab)] = id;
                }
            }
            catch { }
        }

        /// <summary>Writes the file's links, in its own short transaction.</summary>
        internal static void Save(Document doc)
        {
            if (doc == null) return;
            try
            {
                if (doc.IsReadOnly || doc.IsModifiable) return; // never start a transaction in the middle of one

                var sc = GetSchema();
                if (sc == null) return;

                var ds = Find(doc, sc);
                // With no storage element and nothing to store, nothing is created. An empty map
                // with existing storage still writes empty text, which clears it.
                if (ds == null && CableTrayState.RiserFor.Count == 0) return;

                var text = new StringBuilder();
                foreach (var kv in CableTrayState.RiserFor)
                    text.Append(kv.Key).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');

                using (var tx = new Transaction(doc, "DRABEBEX - Save Panel Risers"))
                {
                    tx.Start();
                    if (ds == null) ds = DataStorage.Create(doc);
                    var ent = new Entity(sc);
                    ent.Set<string>("Links", text.ToString());
                    ds.SetEntity(ent);
                    tx.Commit();
                }
                // Marks the map as current for this document, so the next Load does not clear it
                // and read it again.
                _loadedKey = KeyOf(doc);
            }
            catch { }
        }
    }
}
