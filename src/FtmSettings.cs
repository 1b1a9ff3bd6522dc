using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DRABEBEX
{
    /// <summary>The Family Manager's settings (repositories, backups, export layout), kept as JSON
    /// in the user's DRABEBEX folder.</summary>
    internal static class FtmSettings
    {
        internal static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "FamilyManager.json");

        public static ObservableCollection<RepoEntry> Repositories { get; } = new ObservableCollection<RepoEntry>();
        public static bool DeleteBackup = true;
        public static bool GroupByCategory = true;
        public static int MaxBackups = 3;
        public static int SubfolderDepth = 2;

        [DataContract]
        private class Data
        {
            [DataMember] public RepoEntry[] Repositories;
            [DataMember] public bool DeleteBackup, GroupByCategory;
            [DataMember] public int MaxBackups, SubfolderDepth;
        }

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                Data d;
                using (var s = File.OpenRead(FilePath)) d = (Data)new DataContractJsonSerializer(typeof(Data)).ReadObject(s);
                Repositories.Clear();
                foreach (var r in d.Repositories ?? new RepoEntry[0]) Repositories.Add(r);
                DeleteBackup = d.DeleteBackup; GroupByCategory = d.GroupByCategory;
                MaxBackups = Math.Max(0, d.MaxBackups); SubfolderDepth = Math.Max(0, d.SubfolderDepth);
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var d = new Data { Repositories = new RepoEntry[Repositories.Count], DeleteBackup = DeleteBackup, GroupByCategory = GroupByCategory, MaxBackups = MaxBackups, SubfolderDepth = SubfolderDepth };
                Repositories.CopyTo(d.Repositories, 0);
                using (var s = File.Create(FilePath)) new DataContractJsonSerializer(typeof(Data)).WriteObject(s, d);
            }
            catch { }
        }
    }
}
