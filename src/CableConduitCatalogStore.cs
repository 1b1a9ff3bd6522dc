using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace DRABEBEX
{
    /// <summary>The cable and conduit catalog, kept as JSON in the user's DRABEBEX folder.</summary>
    internal static class CableConduitCatalogStore
    {
        internal static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "CableConduitCatalog.json");

        /// <summary>Raised after every save, so open windows can refill their lists.</summary>
        public static event Action Saved;

        /// <summary>The saved catalog; an empty one when there is none or it cannot be read.</summary>
        public static CcCatalog Load()
        {
            CcCatalog cat = null;
            try
            {
                if (File.Exists(FilePath))
                    using (var s = File.OpenRead(FilePath))
                        cat = new DataContractJsonSerializer(typeof(CcCatalog)).ReadObject(s) as CcCatalog;
            }
            catch { cat = null; }
            cat = cat ?? new CcCatalog();
            if (cat.Cables == null) cat.Cables = new List<CcCableDef>();
            if (cat.Conduits == null) cat.Conduits = new List<CcConduitDef>();
            return cat;
        }

        public static void Save(CcCatalog cat)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var s = File.Create(FilePath))
                new DataContractJsonSerializer(typeof(CcCatalog)).WriteObject(s, cat);
            Saved?.Invoke();
        }
    }
}
