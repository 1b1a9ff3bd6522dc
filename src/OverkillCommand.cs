using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    /// <summary>
    /// Overkill: finds lines, conduits and other curves that lie entirely on another one of the
    /// same kind, type and view, and lists them so the redundant ones can be shown or deleted.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OverkillCommand : IExternalCommand
    {
        /// <summary>How far (feet) a point may be from the keeper and still count as on it.</summary>
        private const double Tol = 1.0 / 304.8;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiDoc = commandData.Application.ActiveUIDocument;
                var doc = uiDoc.Document;
                var scope = new OverkillScopeDialog();
                if (scope.ShowDialog() != true) return Result.Cancelled;
                var pairs = FindPairs(doc, scope.WholeProject ? null : doc.ActiveView);
                if (pairs.Count == 0)
                {
                    DrabebexMsg.Task("Overkill", "No duplicate or overlapping elements found.");
                    return Result.Succeeded;
                }
                var handler = new OverkillDeleteHandler();
                new OverkillDialog(pairs, uiDoc, ExternalEvent.Create(handler), handler).Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        /// <summary>Every curve element (in the view, or in the whole project when view is null)
        /// that lies entirely on a longer one, or on an identical one with a lower id, of the same
        /// class, category, type, line style and owner view.</summary>
        internal static List<OverkillPair> FindPairs(Document doc, View view)
        {
            var col = view == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, view.Id);
            var items = col.WhereElementIsNotElementType()
                .Where(e => e.Category != null && (e is CurveElement || e is MEPCurve))
                .Select(e => (e, c: (e as CurveElement)?.GeometryCurve ?? ((e.Location as LocationCurve)?.Curve)))
                .Where(x => x.c != null)
                .ToList();
            var pairs = new List<OverkillPair>();
            foreach (var g in items.GroupBy(x => (x.e.GetType(), Util.EidVal(x.e.Category.Id), Util.EidVal(x.e.GetTypeId()),
                         Util.EidVal((x.e as CurveElement)?.LineStyle?.Id), Util.EidVal(x.e.OwnerViewId))))
            {
                var list = g.OrderByDescending(x => x.c.Length).ThenBy(x => Util.EidVal(x.e.Id)).ToList();
                var redundant = new HashSet<ElementId>();
                for (int i = 0; i < list.Count; i++)
                {
                    if (redundant.Contains(list[i].e.Id)) continue;
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        if (redundant.Contains(list[j].e.Id) || !LiesOn(list[j].c, list[i].c)) continue;
                        redundant.Add(list[j].e.Id);
                        pairs.Add(MakePair(doc, list[i].e, list[j].e));
                    }
                }
            }
            return pairs;
        }

        private static bool LiesOn(Curve part, Curve whole)
            => part.Tessellate().All(p => whole.Project(p).Distance <= Tol);

        private static OverkillPair MakePair(Document doc, Element keeper, Element redundant)
        {
            var pair = new OverkillPair
            {
                KeeperName = Describe(keeper),
                RedundantName = Describe(redundant),
                RedundantId = redundant.Id,
                CategoryName = redundant.Category?.Name ?? "",
                ElementType = doc.GetElement(redundant.GetTypeId())?.Name ?? (redundant as CurveElement)?.LineStyle?.Name ?? "",
                LevelName = doc.GetElement(redundant.LevelId)?.Name ?? "",
                Is3D = !redundant.ViewSpecific
            };
            if (redundant.ViewSpecific && doc.GetElement(redundant.OwnerViewId) is View v)
            {
                pair.ViewId = v.Id;
                pair.ViewName = v.Name;
                pair.ContainingViews.Add((v.Name, v.Id));
            }
            return pair;
        }

        private static string Describe(Element e) => (e.Category?.Name ?? e.GetType().Name) + " #" + Util.EidVal(e.Id);
    }
}
