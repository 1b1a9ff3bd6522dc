// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The application object, shared-parameter files, attributes and exceptions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal static Application Current = new Application();
        public Application() { Current = this; }
        public Creation.Application Create { get; } = new Creation.Application();
        public string VersionNumber => "2025";
        public double ShortCurveTolerance => 1.0 / 256 / 12;
        public string SharedParametersFilename { get; set; } = "";
        public string FamilyTemplatePath { get; set; } = "";
        public DocumentSet Documents { get; } = new DocumentSet();
        public event EventHandler<DB.Events.DocumentChangedEventArgs> DocumentChanged;
        internal void RaiseChanged(DB.Events.DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
        /// <summary>Reads the file that SharedParametersFilename names; null when it is not set or not there.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Read(SharedParametersFilename);
        }
        public Document NewFamilyDocument(string template)
        {
            if (!File.Exists(template)) throw new Exceptions.ArgumentException("The family template does not exist.");
            var d = new Document(Path.GetFileNameWithoutExtension(template), true) { Application = this };
            Documents.Add(d);
            return d;
        }
    }

    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> _l = new List<Document>();
        internal void Add(Document d) => _l.Add(d);
        internal void Remove(Document d) => _l.Remove(d);
        public int Size => _l.Count;
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A shared-parameter file, read from and written back to its tab-separated text.</summary>
    public class DefinitionFile
    {
        internal string Path;
        public string Filename => Path;
        public DefinitionGroups Groups { get; }
        private DefinitionFile(string path) { Path = path; Groups = new DefinitionGroups(this); }
        private static readonly (string token, Func<ForgeTypeId> spec)[] Specs =
        {
            ("TEXT", () => SpecTypeId.String.Text), ("MULTILINETEXT", () => SpecTypeId.String.MultilineText), ("URL", () => SpecTypeId.String.Url),
            ("INTEGER", () => SpecTypeId.Int.Integer), ("YESNO", () => SpecTypeId.Boolean.YesNo), ("NUMBER", () => SpecTypeId.Number),
            ("LENGTH", () => SpecTypeId.Length), ("AREA", () => SpecTypeId.Area), ("VOLUME", () => SpecTypeId.Volume), ("ANGLE", () => SpecTypeId.Angle),
            ("MATERIAL", () => SpecTypeId.Reference.Material), ("CURRENCY", () => SpecTypeId.Currency), ("MASS_DENSITY", () => SpecTypeId.MassDensity),
        };
        internal static DefinitionFile Read(string path)
        {
            var f = new DefinitionFile(path);
            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var p = raw.Trim().Split('\t');
                if (p[0] == "GROUP" && p.Length >= 3) byId[p[1]] = f.Groups.Add(p[2]);
                else if (p[0] == "PARAM" && p.Length >= 9 && Guid.TryParse(p[1], out var g) && byId.TryGetValue(p[5], out var grp))
                    grp.Definitions.Add(new ExternalDefinition { Name = p[2], GUID = g, DataType = (Specs.FirstOrDefault(s => s.token == p[3]).spec ?? Specs[0].spec)(),
                        Visible = p[6] == "1", Description = p[7], UserModifiable = p[8] == "1" });
            }
            return f;
        }
        internal void Write()
        {
            var sb = new StringBuilder("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n");
            var groups = Groups.Cast<DefinitionGroup>().ToList();
            for (int i = 0; i < groups.Count; i++) sb.Append("GROUP\t" + (i + 1) + "\t" + groups[i].Name + "\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            for (int i = 0; i < groups.Count; i++)
                foreach (ExternalDefinition d in groups[i].Definitions)
                    sb.Append(string.Join("\t", "PARAM", d.GUID.ToString("D"), d.Name, Specs.FirstOrDefault(s => s.spec() == d.GetDataType()).token ?? "TEXT", "",
                        (i + 1).ToString(), d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0", "0") + "\r\n");
            File.WriteAllText(Path, sb.ToString(), Encoding.UTF8);
        }
    }

    public class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile _f;
        private readonly List<DefinitionGroup> _l = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile f) { _f = f; }
        internal DefinitionGroup Add(string name) { var g = new DefinitionGroup(_f, name); _l.Add(g); return g; }
        public DefinitionGroup get_Item(string name) => _l.FirstOrDefault(g => g.Name == name);
        [System.Runtime.CompilerServices.IndexerName("ByName")] public DefinitionGroup this[string name] => get_Item(name);
        public int Size => _l.Count;
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Exceptions.ArgumentException("The group already exists.");
            var g = Add(name); _f.Write(); return g;
        }
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile f, string name) { Name = name; Definitions = new Definitions(f); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable
    {
        private readonly DefinitionFile _f;
        private readonly List<Definition> _l = new List<Definition>();
        internal Definitions(DefinitionFile f) { _f = f; }
        internal void Add(Definition d) => _l.Add(d);
        public Definition get_Item(string name) => _l.FirstOrDefault(d => d.Name == name);
        [System.Runtime.CompilerServices.IndexerName("ByName")] public Definition this[string name] => get_Item(name);
        public int Size => _l.Count;
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            if (get_Item(o.Name) != null) throw new Exceptions.ArgumentException("A parameter with this name is already in the group.");
            var d = new ExternalDefinition { Name = o.Name, DataType = o.Type, GUID = o.GUID == Guid.Empty ? Guid.NewGuid() : o.GUID, Visible = o.Visible, UserModifiable = o.UserModifiable, Description = o.Description ?? "" };
            _l.Add(d); _f.Write();
            return d;
        }
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode m) { Mode = m; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption o) { Option = o; } public RegenerationOption Option { get; } }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m) : base(m) { } public ApplicationException() { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string m) : base(m) { } public OperationCanceledException() : base("The user aborted the pick operation.") { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m) : base(m) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
    public class FileArgumentAlreadyExistsException : ArgumentException { public FileArgumentAlreadyExistsException(string m) : base(m) { } }
    public class FileNotFoundException : ApplicationException { public FileNotFoundException(string m) : base(m) { } }
}
