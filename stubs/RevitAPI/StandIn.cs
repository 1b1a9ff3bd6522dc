// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The stand-in's own helpers: what Revit's exporters, family loading and updaters do, in small.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal static class StandIn
    {
        internal static string DescribeFamily(Document d) => "family " + d.Title;
        internal static Family LoadFamily(Document target, Document fam, IFamilyLoadOptions o, string path) => null;
        internal static Family LoadFamilyFile(Document target, string path, IFamilyLoadOptions o) => null;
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
}
