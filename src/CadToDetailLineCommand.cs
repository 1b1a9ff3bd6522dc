using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX;

/// <summary>CAD → Detail: the LINE and POLYLINE segments of the chosen CAD layers in a view
/// become detail lines of the line style chosen for each layer.</summary>
[Transaction(TransactionMode.Manual)]
public class CadToDetailLineCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try { return ExecuteCore(commandData); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
    }

    private static Result ExecuteCore(ExternalCommandData commandData)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan ||
                                          v.ViewType == ViewType.DraftingView || v.ViewType == ViewType.Detail || v.ViewType == ViewType.EngineeringPlan))
            .OrderBy(v => v.Name).ToList();
        if (!views.Any()) { DrabebexMsg.Task("CAD → Detail", "No suitable views found in this project."); return Result.Cancelled; }
        List<string> styles = LineStyles(doc).Select(gs => gs.Name).ToList();
        var dlg = new CadToDetailDialog(doc, views.Select(v => v.Name).ToList(), styles, doc.ActiveView?.Name ?? "");
        if (dlg.ShowDialog() != true) return Result.Cancelled;
        View view = views.First(v => v.Name == dlg.SelectedViewName);
        int made = Convert(doc, view, dlg.LayerMappings);
        DrabebexMsg.Task("CAD → Detail", $"Detail lines created: {made}");
        return Result.Succeeded;
    }

    internal static List<GraphicsStyle> LineStyles(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
        .Where(gs => gs.GraphicsStyleType == GraphicsStyleType.Projection && gs.GraphicsStyleCategory?.Parent != null &&
                     gs.GraphicsStyleCategory.Parent.Id == new ElementId(BuiltInCategory.OST_Lines))
        .OrderBy(gs => gs.Name).ToList();

    /// <summary>Draws a detail line in the view for every straight CAD segment of a mapped layer,
    /// in that layer's line style; returns how many were drawn.</summary>
    internal static int Convert(Document doc, View view, Dictionary<string, string> layerToStyle)
    {
        var styles = LineStyles(doc).GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First());
        var segs = Util.ExtractCadSegments(doc, view, layerToStyle.Keys.ToList()).Where(s => !s.IsArc && s.Start != null && s.End != null).ToList();
        int made = 0;
        using var t = new Transaction(doc, "DRABEBEX - CAD to Detail Lines");
        t.Start();
        foreach (var s in segs)
        {
            // Detail lines lie in the view's plane, so the CAD points are flattened to it.
            XYZ a = new XYZ(s.Start!.X, s.Start.Y, 0), b = new XYZ(s.End!.X, s.End.Y, 0);
            if (a.DistanceTo(b) < 1.0 / 304.8) continue;
            var dc = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
            if (styles.TryGetValue(layerToStyle[s.LayerName ?? ""], out var gs)) dc.LineStyle = gs;
            made++;
        }
        t.Commit();
        return made;
    }
}
