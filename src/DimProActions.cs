using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRABEBEX
{
    internal static class DimProActions
    {
        // ── DimPro debug logger ────────────────────────────────────────────────
        // Writes to C:\ProgramData\DRABEBEX\dimpro_debug.log
        // Flushed immediately (AppendAllText opens+closes each time).
        // Lock prevents collisions if Log() is called concurrently.
        private static readonly object _dimLogLock = new object();
        internal static void Log(string msg)
        {
            try
            {
                lock (_dimLogLock)
                {
                    // CreateDirectory does nothing if the folder already exists, so calling it on
                    // every log line is harmless.
                    System.IO.Directory.CreateDirectory(@"C:\ProgramData\DRABEBEX");
                    System.IO.File.AppendAllText(
                        @"C:\ProgramData\DRABEBEX\dimpro_debug.log",
                        $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
                }
            }
            catch { /* logging must never crash the command */ }
        }

        /// <summary>
        /// Auto-detects whether centers spread more along X (horizontal) or Y (vertical)
        /// and delegates to the directional overload.
        /// </summary>
        public static string CreateDimensions(
            Document doc, View view,
            List<Element> elements,
            XYZ dimPt,
            out List<ElementId> tempIds)
        {
            var centered = elements
                .Select(e => (Elem: e, Center: GetCenter(e, view)))
                .Where(p => p.Center != null)
                .ToList();

            Log($"CreateDimensions: {elements.Count} element(s) in, {centered.Count} resolved a center.");

            if (centered.Count < 2)
            {
                // The out parameter must be assigned before this early return.
                tempIds = new List<ElementId>();
                Log("CreateDimensions: fewer than 2 centers resolved — aborting.");
                return "Could not resolve center positions for the selected elements.";
            }

            double totalDX = 0, totalDY = 0;
            for (int i = 1; i < centered.Count; i++)
            {
                totalDX += Math.Abs(centered[i].Center.X - centered[i - 1].Center.X);
                totalDY += Math.Abs(centered[i].Center.Y - centered[i - 1].Center.Y);
            }
            // Ties go to horizontal. The deltas are summed in selection order, not sorted order,
            // so a zigzag selection adds to both totals. For centers (0,0), (3,1), (6,0), totalDX
            // is 6 and totalDY is 2, so the dimension is horizontal.
            bool isHorizontal = totalDX >= totalDY;
            Log($"CreateDimensions: totalDX={totalDX:F3}, totalDY={totalDY:F3} → direction={(isHorizontal ? "Horizontal" : "Vertical")}");
            return CreateDimensionsDirectional(doc, view, elements, dimPt, isHorizontal, out tempIds);
        }

        /// <summary>
        /// Places a dimension line in either the horizontal or vertical direction,
        /// using one reference per element — sorted along that axis.
        /// </summary>
        public static string CreateDimensionsDirectional(
            Document doc, View view,
            List<Element> elements,
            XYZ dimPt,
            bool isHorizontal,
            out List<ElementId> tempIds)
        {
            tempIds = new List<ElementId>();

            // Centers are resolved again here, because this overload can be called directly.
            // Elements with no center are dropped silently.
            var centered = elements
                .Select(e => (Elem: e, Center: GetCenter(e, view)))
                .Where(p => p.Center != null)
                .ToList();

            if (centered.Count < 2)
            {
                Log($"CreateDimensionsDirectional: only {centered.Count} center(s) resolved — aborting.");
                return "Could not resolve center positions for the selected elements.";
            }

            centered = isHorizontal
                ? centered.OrderBy(p => p.Center.X).ToList()
                : centered.OrderBy(p => p.Center.Y).ToList();

            Log($"CreateDimensionsDirectional: direction={(isHorizontal ? "H" : "V")}, sorted centers=" +
                string.Join(" | ", centered.Select(p =>
                    $"{p.Elem.Category?.Name}#{Util.EidVal(p.Elem.Id)}=({p.Center.X:F3},{p.Center.Y:F3})")));

            var refArray = new ReferenceArray();

            foreach (var p in centered)
            {
                var r = GetCenterReference(p.Elem, view, isHorizontal, tempIds);
                Log($"CreateDimensionsDirectional: GetCenterReference for {p.Elem.Category?.Name}#{Util.EidVal(p.Elem.Id)} → {(r != null ? "resolved" : "NULL")}");
                // Elements without a reference are skipped. The dimension can then have fewer
                // segments than the selection, but it still needs at least two references.
                if (r != null) refArray.Append(r);
            }

            if (refArray.Size < 2)
            {
                // Deleting the temporary elements means a failed run leaves no scaffold behind.
                // Each delete is wrapped in its own try, so one failure does not stop the rest.
                // Clearing the list means the caller gets no ids that are already deleted.
                Log($"CreateDimensionsDirectional: only {refArray.Size} usable reference(s) — aborting, cleaning up {tempIds.Count} temp id(s).");
                foreach (var id in tempIds)
                    try { doc.Delete(id); } catch { }
                // After cleanup, tempIds is always empty on this error path.
                tempIds.Clear();
                return "Could not obtain dimension references. " +
                       "Make sure the selected elements are dimensionable family instances.";
            }

            // The endpoints come from the outermost sorted centers, moved onto dimPt's line. Z is
            // taken from the view origin, which keeps the line in the view plane.
            var pts = centered.Select(p => p.Center).ToList();
            XYZ dimStart, dimEnd;
            if (isHorizontal)
            {
                // For a horizontal dimension, only the X extent comes from the elements. Y is
                // taken from dimPt.
                dimStart = new XYZ(pts.First().X, dimPt.Y, view.Origin.Z);
                dimEnd   = new XYZ(pts.Last().X,  dimPt.Y, view.Origin.Z);
            }
            else
            {
                dimStart = new XYZ(dimPt.X, pts.First().Y, view.Origin.Z);
                dimEnd   = new XYZ(dimPt.X, pts.Last().Y,  view.Origin.Z);
            }

            Log($"CreateDimensionsDirectional: dim line start=({dimStart.X:F3},{dimStart.Y:F3},{dimStart.Z:F3}) " +
                $"end=({dimEnd.X:F3},{dimEnd.Y:F3},{dimEnd.Z:F3}), refArray.Size={refArray.Size}");

            // If start and end are the same point Revit refuses to create a
            // zero-length dimension line — bail out rather than crash.
            if (dimStart.DistanceTo(dimEnd) < 1e-6)
            {
                Log("CreateDimensionsDirectional: start≈end — all centers coincide on the dim axis, aborting.");
                foreach (var id in tempIds)
                    try { doc.Delete(id); } catch { }
                tempIds.Clear();
                return "NewDimension failed: all selected elements share the same position on the dimension axis.";
            }

            try
            {
                // The reference order follows the sort order above, and it sets the segment order
                // along the line.
                doc.Create.NewDimension(view, Line.CreateBound(dimStart, dimEnd), refArray);
                Log("CreateDimensionsDirectional: NewDimension succeeded.");
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and only its message goes back to the user.
                Log("CreateDimensionsDirectional: NewDimension threw: " + ex);
                foreach (var id in tempIds)
                    try { doc.Delete(id); } catch { }
                tempIds.Clear();
                return "NewDimension failed: " + ex.Message;
            }

            // Null signals success. Any non-null string is the message shown to the user.
            return null;
        }

        /// <summary>
        /// Aligned dimension: places a dimension line parallel to the line
        /// connecting the two outermost elements, offset to pass through the
        /// projection of dimPt.
        /// </summary>
        public static string CreateDimensionsAligned(
            Document doc, View view,
            List<Element> elements,
            XYZ dimPt,
            out List<ElementId> tempIds)
        {
            tempIds = new List<ElementId>();

            var centered = elements
                .Select(e => (Elem: e, Center: GetCenter(e, view)))
                .Where(p => p.Center != null)
                .ToList();

            if (centered.Count < 2)
                return "Could not resolve center positions for the selected elements.";

            // Sort by X, then by Y
            var sorted = centered.OrderBy(p => p.Center.X).ThenBy(p => p.Center.Y).ToList();

            XYZ first = sorted.First().Center;
            XYZ last  = sorted.Last().Center;

            // Aligned direction = line from first to last
            XYZ alignedDir = last - first;
            // Coincident outer centers would make Normalize work on a zero vector, so BasisX
            // stands in. spanMax then comes out as 0, and the zero-length check below aborts.
            if (alignedDir.GetLength() < 1e-6) alignedDir = XYZ.BasisX;
            XYZ alignedNormalised = new XYZ(alignedDir.X, alignedDir.Y, 0).Normalize();

            // The reference lookup uses the dominant axis of the aligned direction.
            bool isHorizontal = Math.Abs(alignedNormalised.X) >= Math.Abs(alignedNormalised.Y);

            // Build reference array in sorted order.
            var refArray = new ReferenceArray();
            foreach (var p in sorted)
            {
                var r = GetCenterReference(p.Elem, view, isHorizontal, tempIds);
                Log($"CreateDimensionsAligned: ref for {p.Elem.Category?.Name}#{Util.EidVal(p.Elem.Id)} → {(r != null ? "ok" : "NULL")}");
                if (r != null) refArray.Append(r);
            }

            if (refArray.Size < 2)
            {
                foreach (var id in tempIds) { try { doc.Delete(id); } catch { } }
                tempIds.Clear();
                return "Could not obtain dimension references. " +
                       "Make sure the selected elements are dimensionable family instances.";
            }

            // Offset the aligned line through dimPt, using the perpendicular distance
            XYZ perp = new XYZ(-alignedNormalised.Y, alignedNormalised.X, 0); // 90° CCW
            // perpOffset is the signed distance of dimPt from the line through first, measured
            // along perp. With first (0,0) and last (4,3), the direction is (0.8,0.6) and perp is
            // (-0.6,0.8). A dimPt of (0,5) then gives an offset of 4 and a dimOrigin of
            // (-2.4,3.2).
            double perpOffset = (dimPt - first).DotProduct(perp);
            XYZ dimOrigin = first + perp * perpOffset;

            // The dim line spans from the first center to the last center,
            // measured along the aligned direction from dimOrigin.
            double spanMin = 0;
            // spanMax is the first-to-last distance projected onto the plan direction. In the
            // example above it is 5, so the line runs from (-2.4,3.2) to (1.6,6.2).
            double spanMax = (last - first).DotProduct(alignedNormalised);

            XYZ dimStart = dimOrigin + alignedNormalised * spanMin;
            XYZ dimEnd   = dimOrigin + alignedNormalised * spanMax;

            // Flatten Z to view origin so endpoints match the view plane
            dimStart = new XYZ(dimStart.X, dimStart.Y, view.Origin.Z);
            dimEnd   = new XYZ(dimEnd.X,   dimEnd.Y,   view.Origin.Z);

            Log($"CreateDimensionsAligned: dir=({alignedNormalised.X:F3},{alignedNormalised.Y:F3}), " +
                $"start=({dimStart.X:F3},{dimStart.Y:F3}) end=({dimEnd.X:F3},{dimEnd.Y:F3}), refs={refArray.Size}");

            // Coincident centers produce a zero-length line here. Creation is skipped, and the
            // temporary elements are deleted.
            if (dimStart.DistanceTo(dimEnd) < 1e-6)
            {
                foreach (var id in tempIds) { try { doc.Delete(id); } catch { } }
                tempIds.Clear();
                return "Aligned dimension failed: all selected elements share the same position along the dimension axis.";
            }

            try
            {
                doc.Create.NewDimension(view, Line.CreateBound(dimStart, dimEnd), refArray);
                Log("CreateDimensionsAligned: NewDimension succeeded.");
            }
            catch (Exception ex)
            {
                Log("CreateDimensionsAligned: NewDimension threw: " + ex);
                foreach (var id in tempIds) { try { doc.Delete(id); } catch { } }
                tempIds.Clear();
                return "Aligned dimension failed: " + ex.Message;
            }

            return null;
        }

        /// <summary>Public wrapper around GetCenter.</summary>
        public static XYZ GetCenterPublic(Element elem, View view) => GetCenter(elem, view);

        /// <summary>
        /// Public one-shot wrapper to test whether an element has a usable
        /// reference for the given dim direction.
        /// </summary>
        public static Reference GetCenterReferencePublic(
            Element elem, View view, bool isHorizontal)
            => GetCenterReference(elem, view, isHorizontal, new List<ElementId>());

        /// <summary>
        /// Creates a ReferencePlane and returns both the element and its Reference.
        /// Returns (null, null) on any error.
        /// BasisZ is always passed as the cut-vector; the normal parameter is
        /// used only for logging.
        /// </summary>
        public static (ReferencePlane rp, Reference rpRef) MakeRP(
            Document doc, View view, XYZ p1, XYZ p2, XYZ? normal = null)
        {
            try
            {
                var n = normal ?? XYZ.BasisZ;
                Log($"MakeRP: p1=({p1.X:F3},{p1.Y:F3},{p1.Z:F3}) p2=({p2.X:F3},{p2.Y:F3},{p2.Z:F3}) " +
                    $"n=({n.X:F2},{n.Y:F2},{n.Z:F2}) cutVec=BasisZ");

                // BasisZ as the cut vector makes the plane vertical, passing through the line from
                // p1 to p2.
                var rp = doc.Create.NewReferencePlane(p1, p2, XYZ.BasisZ, view);
                if (rp == null) { Log("MakeRP: NewReferencePlane returned null."); return (null, null); }

                var rpRef = rp.GetReference();
                Log($"MakeRP: created RP Id={Util.EidVal(rp.Id)}, GetReference()={(rpRef != null ? "ok" : "NULL")}.");
                return (rp, rpRef);
            }
            catch (Exception ex)
            {
                Log("MakeRP: threw: " + ex);
                return (null, null);
            }
        }

        /// <summary>
        /// Creates an RP at the given geometry and returns just its Reference.
        /// </summary>
        public static Reference MakeHiddenRP(
            Document doc, View view, XYZ p1, XYZ p2)
            => MakeRP(doc, view, p1, p2).rpRef;

        private static XYZ GetCenter(Element elem, View view)
        {
            try
            {
                // Family instance → origin
                if (elem.Location is LocationPoint lp) return lp.Point;

                // Wall / line → midpoint of curve
                if (elem.Location is LocationCurve lc)
                    return lc.Curve.Evaluate(0.5, true);

                // Fallback → bounding box center
                var bb = elem.get_BoundingBox(view) ?? elem.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) / 2.0;
            }
            catch { }

            // Null is returned when any step throws, or when there is no location and no box.
            // Callers filter these elements out.
            return null;
        }

        private static Reference GetCenterReference(
            Element elem, View view, bool isHorizontal, List<ElementId> tempIds)
        {
            // ── 1. Grid ───────────────────────────────────────────────────────
            if (elem is Grid)
            {
                var geo = GetGeometry(elem, view);
                if (geo != null)
                {
                    // The first Line in the grid geometry that carries a reference is used.
                    foreach (GeometryObject g in geo)
                        if (g is Line ln && ln.Reference != null)
                        { Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} resolved via Grid geometry Line."); return ln.Reference; }
                }
                Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} — Grid geometry yielded no Line reference.");
                return null;
            }

            // ── 2. Family instance ────────────────────────────────────────────
            if (elem is FamilyInstance fi)
            {
                // The family's transform tells us whether its Left/Right axis
                // or its Front/Back axis lies along the dimension direction:
                // compare the X/Y basis components and try the matching center
                // reference first.
                bool leftRightFirst = true;
                try
                {
                    var famxf = fi.GetTransform();
                    // bx and by measure how far the family's X and Y axes point along the
                    // dimension direction. For a family rotated 90°, BasisX is (0,1,0), so a
                    // horizontal dimension gives bx=0 and by=1, and Front/Back is tried first. A
                    // tie keeps Left/Right first.
                    double bx = Math.Abs(isHorizontal ? famxf.BasisX.X : famxf.BasisX.Y);
                    double by = Math.Abs(isHorizontal ? famxf.BasisY.X : famxf.BasisY.Y);
                    leftRightFirst = bx >= by;
                }
                catch { }
                // The first type that returns any reference wins, and only refs[0] is used. The
                // order of this array therefore decides which plane the dimension snaps to.
                var refTypes = leftRightFirst
                    ? new[] { FamilyInstanceReferenceType.CenterLeftRight,
                              FamilyInstanceReferenceType.CenterFrontBack,
                              FamilyInstanceReferenceType.StrongReference,
                              FamilyInstanceReferenceType.NotAReference }
                    : new[] { FamilyInstanceReferenceType.CenterFrontBack,
                              FamilyInstanceReferenceType.CenterLeftRight,
                              FamilyInstanceReferenceType.StrongReference,
                              FamilyInstanceReferenceType.NotAReference };
                foreach (var refType in refTypes)
                {
                    try
                    {
                        var refs = fi.GetReferences(refType);
                        if (refs != null && refs.Count > 0)
                        { Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} resolved via FamilyInstanceReferenceType.{refType} (leftRightFirst={leftRightFirst})."); return refs[0]; }
                    }
                    catch (Exception ex)
                    { Log($"GetCenterReference: GetReferences({refType}) threw: {ex.Message}"); }
                }
                Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} — no FamilyInstance reference type matched, falling through to geometry.");
            }

            // Every FamilyInstance that reaches this point returns null. The geometry search below
            // runs only for elements that are not family instances.
            if (elem is FamilyInstance)
            {
                // No named reference for this FamilyInstance: return null
                // instead of searching its geometry.
                Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} — FamilyInstance refs exhausted; returning null so caller uses scaffold RP at center.");
                return null;
            }

            // ── 3. Geometry fallback: planar face then center-axis line ──────
            {
                var geo = GetGeometry(elem, view);
                if (geo != null)
                {
                    var faces = new List<Face>();
                    CollectFaces(geo, faces);
                    Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} — geometry fallback, {faces.Count} face(s) collected.");

                    foreach (var f in faces)
                    {
                        // A first pass over planar faces only. Their normal is the same
                        // everywhere, so the sample point does not matter.
                        if (f?.Reference != null && f is PlanarFace)
                        {
                            try
                            {
                                var normal = f.ComputeNormal(new UV(0.5, 0.5));
                                // Requiring a component above 0.7 accepts normals within about 45°
                                // of the dimension axis, since cos 45° ≈ 0.707.
                                if (isHorizontal ? Math.Abs(normal.X) > 0.7 : Math.Abs(normal.Y) > 0.7)
                                { Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} resolved via PlanarFace, normal=({normal.X:F2},{normal.Y:F2},{normal.Z:F2})."); return f.Reference; }
                            }
                            catch { }
                        }
                    }
                    // Generic face with orthogonal normal
                    foreach (var f in faces)
                    {
                        // The second pass also accepts curved faces. For these, the normal is
                        // sampled only at parameter (0.5,0.5).
                        if (f?.Reference != null)
                        {
                            try
                            {
                                var normal = f.ComputeNormal(new UV(0.5, 0.5));
                                if (isHorizontal ? Math.Abs(normal.X) > 0.7 : Math.Abs(normal.Y) > 0.7)
                                { Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} resolved via generic Face, normal=({normal.X:F2},{normal.Y:F2},{normal.Z:F2})."); return f.Reference; }
                            }
                            catch { }
                        }
                    }

                    // Center-axis Line — for linear (LocationCurve) elements
                    // without a suitable face, use the longest
                    // reference-bearing Line of their geometry.
                    if (elem.Location is LocationCurve)
                    {
                        // This runs only when no face qualified. The longest reference-bearing
                        // line is taken as the axis.
                        var lineRef = GetCenterLineReference(geo);
                        if (lineRef != null)
                        { Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} resolved via center-axis Line."); return lineRef; }
                    }
                }
                else
                {
                    Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} — GetGeometry returned null.");
                }
            }

            Log($"GetCenterReference: {elem.Category?.Name}#{Util.EidVal(elem.Id)} — no reference could be resolved, returning null.");
            return null;
        }

        /// <summary>
        /// Tries to fetch element geometry in priority order:
        ///   1. View-specific options
        ///   2. Model geometry (no view)
        ///   3. null if both fail
        ///
        /// ComputeReferences is set so that returned faces/edges carry a
        /// non-null .Reference usable as a dimension target.
        /// </summary>
        private static Autodesk.Revit.DB.GeometryElement GetGeometry(Element elem, View view)
        {
            try
            {
                // The view-specific geometry is tried first. If it throws or is null, the model
                // geometry is read without a view. IncludeNonVisibleObjects also returns objects
                // that are hidden in the view.
                var opt = new Autodesk.Revit.DB.Options
                {
                    View = view,
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = true,
                };
                var g = elem.get_Geometry(opt);
                if (g != null) return g;
            }
            catch { }
            try
            {
                var opt = new Autodesk.Revit.DB.Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = true,
                };
                return elem.get_Geometry(opt);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the reference of the longest reference-bearing Line found
        /// in the geometry, or null if there is none.
        /// </summary>
        private static Autodesk.Revit.DB.Reference GetCenterLineReference(
            Autodesk.Revit.DB.GeometryElement geom)
        {
            Line best = null;
            double bestLen = 0;
            CollectLines(geom, ref best, ref bestLen);
            return best?.Reference;
        }

        /// <summary>
        /// Walks a geometry element looking for a Line with a usable
        /// reference and updates (bestLine, bestLen) with the longest one
        /// found. Recurses into GeometryInstance content and Solid edges.
        /// </summary>
        private static void CollectLines(Autodesk.Revit.DB.GeometryElement geom,
                                          ref Line bestLine, ref double bestLen)
        {
            foreach (GeometryObject g in geom)
            {
                if (g is Line ln && ln.Reference != null)
                {
                    double len = ln.Length;
                    // The comparison is strict, so the first of several equal-length lines is
                    // kept, and zero-length lines are never picked.
                    if (len > bestLen) { bestLen = len; bestLine = ln; }
                    continue;
                }
                if (g is Autodesk.Revit.DB.GeometryInstance gi)
                {
                    // Instance geometry is already transformed into model coordinates, so its
                    // lines compare directly with top-level lines.
                    CollectLines(gi.GetInstanceGeometry(), ref bestLine, ref bestLen);
                    continue;
                }
                if (g is Autodesk.Revit.DB.Solid solid)
                {
                    foreach (Edge e in solid.Edges)
                    {
                        try
                        {
                            // AsCurve can throw on some edges. Such edges are skipped without
                            // stopping the walk.
                            if (e.AsCurve() is Line ln2 && ln2.Reference != null)
                            {
                                double len = ln2.Length;
                                if (len > bestLen) { bestLen = len; bestLine = ln2; }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Collects every Face found in the geometry tree, including faces
        /// inside GeometryInstance containers.
        /// </summary>
        private static void CollectFaces(
            Autodesk.Revit.DB.GeometryElement geom, List<Face> faces)
        {
            foreach (GeometryObject g in geom)
            {
                // Solids with no faces are skipped.
                if (g is Solid solid && solid.Faces.Size > 0)
                {
                    faces.AddRange(solid.Faces.Cast<Face>());
                    continue;
                }
                if (g is Autodesk.Revit.DB.GeometryInstance gi)
                    CollectFaces(gi.GetInstanceGeometry(), faces);
            }
        }
    }
}
