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
        internal static bool Export(string folder, string name, string fmt, Document d, IEnumerable<ElementId> views, bool combined) => false;
        internal static void ExportImage(Document d, ImageExportOptions o) { }
        internal static void AfterCommit(Document d, bool committed) { }
    }
}
