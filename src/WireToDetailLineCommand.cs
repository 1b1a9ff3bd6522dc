using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DRABEBEX;

/// <summary>Wire → Detail: each selected wire (or every wire of the active view when none is
/// selected) is replaced by one straight detail line from its first to its last vertex.</summary>
[Transaction(TransactionMode.Manual)]
public class WireToDetailLineCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            var wires = uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<Wire>().ToList();
            if (wires.Count == 0)
                wires = new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Wire)).Cast<Wire>().ToList();
            if (wires.Count == 0) { DrabebexMsg.Task("Wire → Detail", "No wires selected or in the active view."); return Result.Cancelled; }
            int made = Convert(doc, wires);
            DrabebexMsg.Task("Wire → Detail", $"Detail lines created: {made}");
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
    }

    /// <summary>Replaces the wires by straight detail lines in their views; returns how many.</summary>
    internal static int Convert(Document doc, List<Wire> wires)
    {
        int made = 0;
        using var t = new Transaction(doc, "DRABEBEX - Wire to Detail Lines");
        t.Start();
        foreach (var w in wires)
        {
            if (w.NumberOfVertices < 2 || !(doc.GetElement(w.OwnerViewId) is View view)) continue;
            XYZ a = w.GetVertex(0), b = w.GetVertex(w.NumberOfVertices - 1);
            if (a.DistanceTo(b) < 1.0 / 304.8) continue;
            doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
            doc.Delete(w.Id);
            made++;
        }
        t.Commit();
        return made;
    }
}
