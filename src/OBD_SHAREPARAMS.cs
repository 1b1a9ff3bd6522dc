using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitAppException = Autodesk.Revit.Exceptions.ApplicationException;

namespace DRABEBEX
{
    /// <summary>A project shared parameter -> a NEW Revit project parameter.</summary>
    internal class SpParamEntry : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string GroupName { get; set; } = "";
        public string DataType { get; set; } = "TEXT";
        public string DataCategory { get; set; } = "";
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
        public bool UserModifiable { get; set; } = true;
        /// <summary>Not Applied (new) | Applied (in project) | Modified (pending change).</summary>
        public string ProjectStatus { get; set; } = "Not Applied";
        /// <summary>Assigned category names.</summary>
        public string AssignedCats { get; set; } = "";
        public bool IsInstanceBind { get; set; } = true;
        /// <summary>Revit BuiltInParameterGroup enum NAME (a property-group TAB, not a group).</summary>
        public string GroupUnder { get; set; } = "Data";
        // Build / Edit fields.
        public string Formula { get; set; } = "";
        public string ValueText { get; set; } = "";
        public event PropertyChangedEventHandler PropertyChanged;
        public void Notify() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
        // ----- Revit-Manage-Project-Parameters parity --------------------------
        public string SharedDisplay => "Yes";                                  // fixed like Revit's column; never blank
        private string _discOverride;                // a Discipline chosen before any type assigned it
        public bool Checked { get; set; } = false;
        public string KindOverride { get; set; } = null;                    // non-null for already-project/live-only
        public string KindDisplay => KindOverride ?? "Shared Parameter";    // live-only rows are Shared by definition
        public bool HideWhenNoValue { get; set; } = false;
        public string TypeLabelOverride { get; set; }                       // live-only rows: the project's own type label
        public string TypeDisplay => TypeLabelOverride ?? (SpRevitHelper.TokenToDisplay(DataType));
        public string Discipline => _discOverride
            ?? (SpRevitHelper.DisciplineOf(DataType));
        public string DisciplineEdit
        {
            get => Discipline;
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                if (value != Discipline && CanEditType)
                {
                    _discOverride = value;
                    // The TYPE must LEAVE the old discipline - otherwise the
                    // discipline would snap back and undo the pick just made.
                    var fallback = SpRevitHelper.TypesOfDiscipline(value).FirstOrDefault();
                    if (fallback != null && SpRevitHelper.DisciplineOf(DataType) != value)
                        DataType = SpRevitHelper.DisplayToToken(fallback);
                    Notify();
                }
                Propagate(q => q.DisciplineEdit = value);
            }
        }
        public List<string> TypeChoices => SpRevitHelper.TypesOfDiscipline(Discipline);
        public string TypeEdit
        {
            get => TypeDisplay;
            set
            {
                if (string.IsNullOrEmpty(value) || !SpRevitHelper.AllDisplayTypes.Contains(value)) return;
                if (CanEditType) { var t = SpRevitHelper.DisplayToToken(value); if (t != DataType) { DataType = t; _discOverride = null; Notify(); } }
                Propagate(q => q.TypeEdit = value);
            }
        }
        public string BindingDisplay
        {
            get => IsInstanceBind ? "Instance" : "Type";
            set
            {
                bool was = IsInstanceBind;
                if (string.Equals(value, "Instance", StringComparison.OrdinalIgnoreCase)) IsInstanceBind = true;
                else if (string.Equals(value, "Type", StringComparison.OrdinalIgnoreCase)) IsInstanceBind = false;
                if (was != IsInstanceBind && ProjectStatus == "Applied") { ProjectStatus = "Modified"; Notify(); }
                if (was != IsInstanceBind) RaiseAdopt();
                bool _val = IsInstanceBind;
                Propagate(q => q.BindingDisplay = _val ? "Instance" : "Type");
            }
        }
        public bool CanEditType => !IsLiveOnly && ProjectStatus == "Not Applied";
        public bool IsLiveOnly { get; set; } = false;                          // project-live param absent from the source list
        public bool CanEditRow => !IsLiveOnly || Guid != Guid.Empty;
        public string OriginalName { get; set; }     // the name the param had in Revit when loaded
        private void RaiseAdopt()
        {
            if (IsLiveOnly && Guid != Guid.Empty && AdoptHook != null) { try { AdoptHook(this); } catch { } }
        }
        /// <summary>Optional hook the shell installs so a project-LIVE row about to be touched
        /// can be adopted into the source list first.</summary>
        public static Action<SpParamEntry> AdoptHook;
        /// <summary>Returns the rows that stand for the same parameter, so an edit
        /// to one is applied to them all.</summary>
        public static Func<SpParamEntry, List<SpParamEntry>> PeerResolver;
        [ThreadStatic] private static bool _propagating;
        private void Propagate(Action<SpParamEntry> apply)
        {
            if (_propagating || PeerResolver == null) return;
            List<SpParamEntry> peers = null;
            try { peers = PeerResolver(this); } catch { }
            if (peers == null || peers.Count == 0) return;
            _propagating = true;
            try { foreach (var p in peers) if (!ReferenceEquals(p, this)) apply(p); }
            finally { _propagating = false; }
        }

        // In-place grid editing hooks.
        public string GroupUnderEdit
        {
            get => GroupUnder;
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                if (value != GroupUnder)
                {
                    GroupUnder = value;
                    if (ProjectStatus == "Applied") ProjectStatus = "Modified";   // pending a real change
                    Notify();
                    RaiseAdopt();
                }
                Propagate(q => q.GroupUnderEdit = value);
            }
        }
        // ----- Yes/No display of the bool columns ---------------------------
        public string VisibleDisplay => Visible ? "Yes" : "No";
        public string UserModDisplay => UserModifiable ? "Yes" : "No";
        public string HideNoValDisplay => HideWhenNoValue ? "Yes" : "No";
        /// <summary>Clone for draft->live. Fresh PropertyChanged list so the live
        /// instance's wiring never leaks into the draft (or vice versa). Shallow is
        /// correct: all fields are immutable value types / strings.</summary>
        public SpParamEntry Clone()
        {
            var c = (SpParamEntry)MemberwiseClone();
            c.PropertyChanged = null;   // no subscribers
            return c;
        }
        /// <summary>One-glyph state for the grid's STATE column:
        /// applied, new, or changed.</summary>
        public string StateGlyph {
            get {
                if (ProjectStatus == "Applied") return "✔";
                if (ProjectStatus == "Not Applied") return "+";
                return "✎";
            }
        }
        public System.Windows.Media.SolidColorBrush StateBrush {
            get {
                if (ProjectStatus == "Applied") return SpTheme.GREEN;
                if (ProjectStatus == "Not Applied") return SpTheme.RED;
                return SpTheme.YELLOW;
            }
        }
        public string StateTip {
            get {
                if (ProjectStatus == "Applied") return "Existing in the project (no change)";
                if (ProjectStatus == "Not Applied") return "NEW - will be created when you press Apply";
                return "CHANGED - the change is written when you press Apply";
            }
        }
    }

    /// <summary>A group in a shared parameter source file with its parameters.</summary>
    internal class SpGroupEntry
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public ObservableCollection<SpParamEntry> Params { get; } = new ObservableCollection<SpParamEntry>();
    }

    /// <summary>Writes/reads Revit's documented shared-parameter text format.</summary>
    internal static class SpFileIo
    {
        const string Header =
            "# This is a Revit shared parameter file.\r\n" +
            "# Do not edit manually.\r\n" +
            "*META\tVERSION\tMINVERSION\r\n" +
            "META\t2\t1\r\n";

        /// <summary>Parse an existing shared parameter file. Returns (groups, error-or-null).</summary>
        public static (List<SpGroupEntry> groups, string error) Read(string path)
        {
            var groups = new List<SpGroupEntry>();
            if (!File.Exists(path)) return (groups, "File not found: " + path);
            try
            {
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                var byId = new Dictionary<int, SpGroupEntry>();
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var p = line.Split('\t');
                    if (p.Length < 2) continue;
                    switch (p[0])
                    {
                        case "GROUP":
                            if (p.Length >= 3 && int.TryParse(p[1], out var gid))
                            { var g = new SpGroupEntry { Id = gid, Name = p[2] }; byId[gid] = g; groups.Add(g); }
                            break;
                        case "PARAM":
                            if (p.Length < 9 || !Guid.TryParse(p[1], out var pg) ||
                                !int.TryParse(p[5], out var gr) || !byId.TryGetValue(gr, out var group)) break;
                            var pe = new SpParamEntry {
                                Guid = pg, Name = p[2], DataType = p[3], DataCategory = p[4],
                                GroupName = group.Name,
                                Visible = p[6] == "1", Description = p[7],
                                UserModifiable = p.Length > 8 && p[8] == "1"
                            };
                            if (p.Length > 9) pe.HideWhenNoValue = (p[9] == "1");
                            group.Params.Add(pe);
                            break;
                    }
                }
                return (groups, null);
            }
            catch (Exception ex) { return (new List<SpGroupEntry>(), ex.Message); }
        }

        /// <summary>Write groups/params to Revit's shared-parameter text format.</summary>
        public static string Write(string path, List<SpGroupEntry> groups)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(Header);
                sb.AppendLine("*GROUP\tID\tNAME");
                foreach (var g in groups)
                    sb.AppendLine(string.Format("GROUP\t{0}\t{1}", g.Id, g.Name));
                sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
                foreach (var g in groups)
                    foreach (var prm in g.Params)
                        sb.AppendLine(string.Format("PARAM\t{0:D}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}",
                            prm.Guid, prm.Name, prm.DataType, prm.DataCategory, g.Id,
                            prm.Visible != false ? 1 : 0, prm.Description,
                            prm.UserModifiable != false ? 1 : 0,
                            prm.HideWhenNoValue != false ? 1 : 0));
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Write an empty (no groups, no params) file from scratch.</summary>
        public static string CreateNew(string path)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(Header);
                sb.AppendLine("*GROUP\tID\tNAME");
                sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        public static int NextGroupId(List<SpGroupEntry> groups)
            => groups.Count == 0 ? 1 : groups.Max(g => g.Id) + 1;

        public static List<SpParamEntry> AllParams(List<SpGroupEntry> groups)
            => groups.SelectMany(g => g.Params).ToList();
    }
}
