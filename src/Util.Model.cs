using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    /// <summary>Model helpers: distances, connectors, levels, parameters, CAD linework and settings files.</summary>
    internal static partial class Util
    {
        public static double Dist(XYZ a, XYZ b) => a.DistanceTo(b);

        public static double Dist2D(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        public static bool PtsClose2D(XYZ a, XYZ b, double tolFt) => Dist2D(a, b) <= tolFt;

        /// <summary>The centre of the element's bounding box, or null when it has none.</summary>
        public static XYZ? BBoxCenter(Element el)
        {
            var bb = el?.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) / 2;
        }

        // ── parameters ───────────────────────────────────────────────────

        public static void SetDiam(Element el, double diamFt)
        {
            var p = el?.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            if (p != null && !p.IsReadOnly) p.Set(diamFt);
        }

        public static void SetComment(Element el, string? text)
        {
            if (text == null) return;
            var p = el?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (p != null && !p.IsReadOnly) p.Set(text);
        }

        /// <summary>Puts the element on the workset; nothing happens in a model without worksets
        /// or for a missing id.</summary>
        public static void SetWorkset(Element el, WorksetId? wsId)
        {
            if (el == null || wsId == null || wsId == WorksetId.InvalidWorksetId || !el.Document.IsWorkshared) return;
            var p = el.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (p != null && !p.IsReadOnly) p.Set(wsId.IntegerValue);
        }

        /// <summary>Colours the element's lines and surfaces in the view.</summary>
        public static void ApplyColorOverride(Element el, View view, Color c)
        {
            if (el == null || view == null || c == null) return;
            var o = new OverrideGraphicSettings();
            o.SetProjectionLineColor(c);
            o.SetCutLineColor(c);
            view.SetElementOverrides(el.Id, o);
        }

        // ── levels ───────────────────────────────────────────────────────

        /// <summary>The highest level at or below z, else the lowest level.</summary>
        public static ElementId GetLevelId(Document doc, XYZ p)
        {
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            if (levels.Count == 0) return ElementId.InvalidElementId;
            return (levels.LastOrDefault(l => l.ProjectElevation <= p.Z + 1e-6) ?? levels[0]).Id;
        }

        /// <summary>The element's own level, else the level under the point.</summary>
        public static ElementId GetLevelIdFromElement(Document doc, Element el, XYZ p)
        {
            if (el != null && el.LevelId != ElementId.InvalidElementId && doc.GetElement(el.LevelId) is Level) return el.LevelId;
            var rl = el?.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)?.AsElementId();
            if (rl != null && doc.GetElement(rl) is Level) return rl;
            return GetLevelId(doc, p ?? BBoxCenter(el!) ?? XYZ.Zero);
        }

        public static ElementId GetLevelIdFromConduit(Document doc, Element conduit)
            => GetLevelIdFromElement(doc, conduit, (conduit.Location as LocationCurve)?.Curve.GetEndPoint(0) ?? XYZ.Zero);

        // ── connectors ───────────────────────────────────────────────────

        /// <summary>All connectors of an MEP curve or of a family instance's MEP model.</summary>
        public static List<Connector> GetConnectors(Element el)
        {
            ConnectorManager? cm = el is MEPCurve mc ? mc.ConnectorManager : (el as FamilyInstance)?.MEPModel?.ConnectorManager;
            return cm == null ? new List<Connector>() : cm.Connectors.Cast<Connector>().ToList();
        }

        /// <summary>The connector nearest to p, and its distance.</summary>
        public static Tuple<Connector?, double> NearestConn(IEnumerable<Connector> cons, XYZ p)
        {
            Connector? best = null; double bd = double.MaxValue;
            foreach (var c in cons)
            {
                double d = Dist(c.Origin, p);
                if (d < bd) { bd = d; best = c; }
            }
            return Tuple.Create(best, bd);
        }

        /// <summary>The nearest free connector of the element and its point; no connector and the
        /// given point when every connector is taken.</summary>
        public static Tuple<Connector?, XYZ> NearestOpenConn(Element el, XYZ p)
        {
            var c = NearestConn(GetConnectors(el).Where(x => !x.IsConnected && !IsMainSurfaceConn(x)), p).Item1;
            return Tuple.Create(c, c?.Origin ?? p);
        }

        /// <summary>The nearest place a conduit can start from: a free connector of any domain, or
        /// a point of a surface connector (null connector), or else the nearest point of the
        /// element's surface (null connector).</summary>
        public static Tuple<Connector?, XYZ> NearestOpenAnyConn(Element el, XYZ p)
        {
            var cands = GetConnectors(el).Where(c => !c.IsConnected && !IsMainSurfaceConn(c)).Select(c => Tuple.Create((Connector?)c, c.Origin))
                .Concat(AllMainSurfacePts(el).Select(s => Tuple.Create((Connector?)null, s.Item1)))
                .ToList();
            if (cands.Count == 0) return Tuple.Create((Connector?)null, NearestSurfacePt(el, p));
            return cands.OrderBy(c => Dist(c.Item2, p)).First();
        }

        /// <summary>Joins the nearest pair of free connectors of two elements when they are
        /// within maxFt of each other.</summary>
        public static bool ConnectNearest(Element a, Element b, double maxFt)
        {
            Connector? ca = null, cb = null; double bd = double.MaxValue;
            foreach (var x in GetConnectors(a).Where(c => !c.IsConnected))
                foreach (var y in GetConnectors(b).Where(c => !c.IsConnected))
                {
                    double d = Dist(x.Origin, y.Origin);
                    if (d < bd) { bd = d; ca = x; cb = y; }
                }
            if (ca == null || cb == null || bd > maxFt) return false;
            try { ca.ConnectTo(cb); return true; } catch { return false; }
        }

        /// <summary>A surface connector: conduits attach anywhere on its face.</summary>
        public static bool IsMainSurfaceConn(Connector c) => c != null && c.ConnectorType == ConnectorType.MasterSurface;

        public static bool HasMainSurfaceConduitConn(Element el)
            => GetConnectors(el).Any(c => IsMainSurfaceConn(c) && c.Domain == Domain.DomainCableTrayConduit);

        private static readonly Dictionary<(Document, long), List<Tuple<XYZ, XYZ>>> _surfaceCache = new();

        /// <summary>Reads the surface connectors of the elements once, before a run uses them.</summary>
        public static void PrecacheSurfaceConns(Document doc, params Element[] els)
        {
            foreach (var el in els.Where(e => e != null))
                _surfaceCache[(doc, EidVal(el.Id))] = GetConnectors(el).Where(IsMainSurfaceConn)
                    .Select(c => Tuple.Create(c.Origin, c.CoordinateSystem.BasisZ)).ToList();
        }

        /// <summary>Each surface connector's point and outward direction.</summary>
        public static List<Tuple<XYZ, XYZ>> AllMainSurfacePts(Element el)
        {
            if (el != null && _surfaceCache.TryGetValue((el.Document, EidVal(el.Id)), out var l)) return l;
            return GetConnectors(el).Where(IsMainSurfaceConn).Select(c => Tuple.Create(c.Origin, c.CoordinateSystem.BasisZ)).ToList();
        }

        /// <summary>The point of the element's box surface nearest to p.</summary>
        public static XYZ NearestSurfacePt(Element el, XYZ p)
        {
            var bb = el?.get_BoundingBox(null);
            if (bb == null) return p;
            double x = Math.Max(bb.Min.X, Math.Min(bb.Max.X, p.X)), y = Math.Max(bb.Min.Y, Math.Min(bb.Max.Y, p.Y)), z = Math.Max(bb.Min.Z, Math.Min(bb.Max.Z, p.Z));
            bool inside = x > bb.Min.X && x < bb.Max.X && y > bb.Min.Y && y < bb.Max.Y && z > bb.Min.Z && z < bb.Max.Z;
            if (!inside) return new XYZ(x, y, z);
            // Inside the box: move to the nearest face.
            var opts = new[] { (x - bb.Min.X, 0), (bb.Max.X - x, 1), (y - bb.Min.Y, 2), (bb.Max.Y - y, 3), (z - bb.Min.Z, 4), (bb.Max.Z - z, 5) };
            switch (opts.OrderBy(o => o.Item1).First().Item2)
            {
                case 0: return new XYZ(bb.Min.X, y, z);
                case 1: return new XYZ(bb.Max.X, y, z);
                case 2: return new XYZ(x, bb.Min.Y, z);
                case 3: return new XYZ(x, bb.Max.Y, z);
                case 4: return new XYZ(x, y, bb.Min.Z);
                default: return new XYZ(x, y, bb.Max.Z);
            }
        }

        /// <summary>Makes sure the element can take a conduit at a connector. An element that has
        /// a conduit connector is left as it is. For one that has none, with real connect on, its
        /// family is opened, a conduit connector of the conduit's diameter is added on the top
        /// face of its body (facing up: a conduit drops into equipment from above, and a U path
        /// leaves through an upward connector), the family is loaded back over the old one, and
        /// el is the instance as it is after the reload. With real connect off (or a family that
        /// cannot be edited) the note says so and the conduit is routed to its surface.</summary>
        public static void EnsureConduitConnector(Document doc, ref Element el, double diamFt, out string famNote)
        {
            famNote = "";
            if (el == null || GetConnectors(el).Any(c => c.Domain == Domain.DomainCableTrayConduit)) return;
            string fam = (el as FamilyInstance)?.Symbol?.FamilyName ?? el.Name;
            famNote = "\"" + fam + "\" has no conduit connector: the conduit ends at its surface.";
            if (!ConnectToElementCommand.RealConnect || !(el is FamilyInstance fi) || !(fi.Symbol?.Family is Family family) || !family.IsEditable || family.IsInPlace) return;
            Document fd = doc.EditFamily(family);
            try
            {
                PlanarFace? top = new FilteredElementCollector(fd).WhereElementIsNotElementType()
                    .Select(e => e.get_Geometry(new Options { ComputeReferences = true })).Where(g => g != null)
                    .SelectMany(g => g.OfType<Solid>()).SelectMany(s => s.Faces.Cast<Face>().OfType<PlanarFace>())
                    .Where(f => f.Reference != null && f.FaceNormal.Z > 0.99)
                    .OrderByDescending(f => f.Origin.Z).FirstOrDefault();
                if (top == null) { famNote = "\"" + fam + "\" has no conduit connector and no top face to put one on: the conduit ends at its surface."; return; }
                using (var t = new Transaction(fd, "DRABEBEX - Conduit connector"))
                {
                    t.Start();
                    ConnectorElement ce = ConnectorElement.CreateConduitConnector(fd, top.Reference);
                    if (diamFt > 0) ce.Radius = diamFt / 2;
                    t.Commit();
                }
                fd.LoadFamily(doc, new FamilyLoadOptions());
            }
            finally { fd.Close(false); }
            el = doc.GetElement(el.Id);
            famNote = "\"" + fam + "\": a conduit connector was added on the top of its family, and the family was reloaded.";
        }

        // ── CAD linework ─────────────────────────────────────────────────

        /// <summary>One straight line or arc of an imported or linked CAD file, with its layer.</summary>
        public class CadSegment
        {
            public XYZ? Start;
            public XYZ? End;
            public bool IsArc;
            public string? LayerName;
        }

        /// <summary>The lines and arcs of the CAD files in the view (polylines split into lines),
        /// in model coordinates, limited to the given layers when a set is given.</summary>
        public static List<CadSegment> ExtractCadSegments(Document doc, View view, ICollection<string>? layers)
        {
            var res = new List<CadSegment>();
            foreach (var imp in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>()
                         .Where(i => i.OwnerViewId == ElementId.InvalidElementId || i.OwnerViewId == view.Id))
            {
                var geo = imp.get_Geometry(new Options { View = view });
                if (geo != null) Walk(doc, geo, res);
            }
            return layers == null ? res : res.Where(s => layers.Contains(s.LayerName ?? "")).ToList();
        }

        private static void Walk(Document doc, GeometryElement geo, List<CadSegment> res)
        {
            foreach (var o in geo)
            {
                if (o is GeometryInstance gi) { Walk(doc, gi.GetInstanceGeometry(), res); continue; }
                string layer = (doc.GetElement(o.GraphicsStyleId) as GraphicsStyle)?.GraphicsStyleCategory?.Name ?? "";
                if (o is Line l) res.Add(new CadSegment { Start = l.GetEndPoint(0), End = l.GetEndPoint(1), LayerName = layer });
                else if (o is Arc a) res.Add(new CadSegment { Start = a.GetEndPoint(0), End = a.GetEndPoint(1), IsArc = true, LayerName = layer });
                else if (o is PolyLine pl)
                {
                    var pts = pl.GetCoordinates();
                    for (int i = 0; i + 1 < pts.Count; i++)
                        if (pts[i].DistanceTo(pts[i + 1]) > 1e-9)
                            res.Add(new CadSegment { Start = pts[i], End = pts[i + 1], LayerName = layer });
                }
            }
        }

        /// <summary>The number of CAD lines and arcs in the view; their layer names are added to the set.</summary>
        public static int CountCadLinesAndLayers(Document doc, View view, ISet<string> layers)
        {
            var segs = ExtractCadSegments(doc, view, null);
            foreach (var s in segs) if (!string.IsNullOrEmpty(s.LayerName)) layers.Add(s.LayerName);
            return segs.Count;
        }

        // ── workbooks ────────────────────────────────────────────────────

        /// <summary>Writes the rows to one sheet of a new .xlsx file; the first row is the header.</summary>
        public static void WriteXlsx(string path, string sheetName, List<string[]> rows)
        {
            using var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.Worksheets.Add(sheetName);
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = rows[r][c] ?? "";
            if (rows.Count > 0) ws.Row(1).Style.Font.Bold = true;
            wb.SaveAs(path);
        }

        // ── settings files ───────────────────────────────────────────────

        /// <summary>A flat name → value settings file; empty when missing or unreadable.</summary>
        public static Dictionary<string, string> LoadJson(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            }
            catch { }
            return new Dictionary<string, string>();
        }

        public static void SaveJson(string path, Dictionary<string, string> values)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
            catch { }
        }
    }
}
