// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// The creation factories of a document and of a family document.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Document { internal Document(Autodesk.Revit.DB.Document d) { Doc = d; } internal readonly Autodesk.Revit.DB.Document Doc; }
    public class FamilyItemFactory { internal FamilyItemFactory(Autodesk.Revit.DB.Document d) { Doc = d; } internal readonly Autodesk.Revit.DB.Document Doc; }
}
