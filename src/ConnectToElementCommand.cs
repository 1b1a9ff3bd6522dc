/*
 * Draws Revit conduit runs, either extending a picked conduit to a picked element or running new
 * conduit between two picked elements, and ties the ends in with elbows, direct links, transition
 * fittings or by stretching a conduit that lines up. Execute only shows the modeless
 * ConnectDialog; START stores the choices in the static fields, passes mode, route and indices to
 * ConnectExecuteHandler through SetPending and raises its external event. RunConnect takes those
 * settings, saves them, gathers the picks, then in one transaction calls a Connect* method that
 * chooses end points, builds the path and links its ends. AbsorbShortStubs then tidies the pieces
 * that LastCreated hands over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Panel = System.Windows.Controls.Panel;
using Control = System.Windows.Controls.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace DRABEBEX
{
    /// <summary>
    /// Manual mode lets the command open its own Transaction and SubTransactions; every model
    /// change below happens inside one that RunConnect starts.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ConnectToElementCommand : IExternalCommand
    {
        // route extras (set by the dialog before each run)
        public static double UHeightMm = 2500.0;   // U: height of the top piece above its level
        /// <summary>
        /// Cleared at the start of every RunConnect and set again only by PickLulPoint, so a point
        /// picked in an earlier run never steers a later one.
        /// </summary>
        public static XYZ LulPoint = null;          // LUL: where the middle piece must pass
        /// <summary>
        /// Read by both Connect* methods and by CreateUPath; a non-null value turns a flat route
        /// into CreatePickPath and shifts the top of a U through the point.
        /// </summary>
        public static XYZ RoutePoint = null;        // set when PickDirection is on: the path MUST go via this point
        /// <summary>
        /// Also read by SkipLink: while false, connectors whose owner is not an MEPCurve are left
        /// unlinked and the conduit only ends on their point.
        /// </summary>
        public static bool RealConnect = false;     // true: link for real (family edit allowed); false: surface-only
        public static bool ManualPick = false;      // true: helper window to choose each element + connector
        public static bool PickDirection = false;   // 'P': the pipe follows the picked route
        /// <summary>
        /// Holds the same list object the last Connect* call filled, so pieces that
        /// StretchSourceInto deleted are already gone from it when AbsorbShortStubs walks it; null
        /// until the first run.
        /// </summary>
        private static List<Conduit> LastCreated;   // pieces made by the last run (for stub absorbing)

        /// <summary>
        /// Settings file in the user's profile folder, read once by ExecuteCore and rewritten on
        /// every START with the keys op, route, u_height, real_conn, manual_conn, p_dir, ct_idx,
        /// diam_idx and ws_name.
        /// </summary>
        private static readonly string CfgPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lormevo_connect_config.json");
        /// <summary>
        /// The dialog's diameter list shows the same nine values in the same order, so its selected
        /// index maps straight into this array; the dialog's default index 2 is 25 mm.
        /// </summary>
        private static readonly double[] DiamsMm = { 16, 20, 25, 32, 40, 50, 63, 75, 100 };

        /// <summary>Runs the connect job with the dialog's settings. Own transactions; a cancelled pick just
        /// returns, a missing conduit type shows a task dialog.</summary>
        public static void RunConnect(Document doc, UIDocument uiDoc, List<ConduitTypeProxy> conduitTypes,
            Dictionary<string, string> cfg, List<string> wsNames, List<WorksetId> wsIds, string cfgPath,
            double[] DiamsMm, string opMode, string routeMode, int ctIdx, int diamIdx, WorksetId wsId)
        {
            // remember the run settings
            cfg["op"] = (opMode == "el_to_el") ? "elem" : "cond";
            // Stores the route under the short codes the dialog reads back; for example the
            // dialog's "yx" is saved as "vh", and "xy" (or any other value) falls through to "hv".
            cfg["route"] = (routeMode == "pick") ? "pick" : (routeMode == "lul") ? "lul" : (routeMode == "u") ? "u"
                         : (routeMode == "yx") ? "vh" : (routeMode == "straight") ? "str" : "hv";
            // Invariant culture keeps the decimal point as '.', which matches how OnStart parses
            // the height box after swapping ',' for '.'.
            cfg["u_height"] = UHeightMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            cfg["real_conn"] = RealConnect ? "1" : "0";
            cfg["manual_conn"] = ManualPick ? "1" : "0";
            cfg["p_dir"] = PickDirection ? "1" : "0";
            // Both picked points are cleared here, before any picking, so each run starts with no
            // LUL or 'P' point until the pickers below set them again.
            LulPoint = null;
            RoutePoint = null;
            cfg["ct_idx"] = ctIdx.ToString();
            cfg["diam_idx"] = diamIdx.ToString();
            // The workset is remembered by name, because WorksetIds are not stable across
            // projects; nothing is stored when no workset was chosen or the id is not in the list.
            if (wsId != null) { int iWs = wsIds.IndexOf(wsId); if (iWs >= 0) cfg["ws_name"] = wsNames[iWs]; }
            // Settings are written before any pick, so they are kept even when the user cancels a
            // pick right after.
            Util.SaveJson(cfgPath, cfg);

            // Conduit mode: the route starts at an open end of an existing conduit and takes that
            // conduit's type, size, workset and comment.
            if (opMode == "conduit_to_el")
            {
                Conduit cond;
                try
                {
                    // PickObject throws when the user presses Esc; the catch turns that into a
                    // quiet return with the model untouched.
                    Reference r = uiDoc.Selection.PickObject(ObjectType.Element, new ConduitFilter(), "Pick the CONDUIT");
                    cond = doc.GetElement(r.ElementId) as Conduit;
                    if (cond == null) return;
                }
                catch { return; }

                Element target;
                try
                {
                    Reference r2 = uiDoc.Selection.PickObject(ObjectType.Element, new AnyFilter(), "Pick the TARGET element");
                    target = doc.GetElement(r2.ElementId);
                }
                catch { return; }

                // The transaction object is created here but started only after every picker and
                // window; an early return disposes a transaction that never started, so nothing
                // needs rolling back.
                using (Transaction t = new Transaction(doc, "DRABEBEX - Connect Conduit to Element"))
                {
                    // pickers first: Esc = cancel, nothing was changed yet
                    if (routeMode == "lul" && !PickLulPoint(uiDoc)) return;
                    // With LUL chosen the LUL point already decides the path, so the 'P' point is
                    // not asked for.
                    if (PickDirection && routeMode != "lul" && !PickRoutePoint(uiDoc)) return;

                    // the target's family must have a conduit connector BEFORE the helper window (so every
                    // connector / surface point can be shown and picked)
                    string famNote = "";
                    // The target is passed by ref, so after this call target may refer to a
                    // different element and every later step uses that one; famNote carries any
                    // message from this step into the final report.
                    Util.EnsureConduitConnector(doc, ref target,
                        cond.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0.0, out famNote);
                    Util.PrecacheSurfaceConns(doc, target);

                    // manual pick BEFORE the transaction starts = cancelable
                    DrabebexConnPickItem mpC = null, mpT = null;
                    if (ManualPick)
                    {
                        // The helper window closes itself when it needs a model pick; the loop
                        // runs that pick and shows the window again until no pick is pending, then
                        // Confirmed tells whether the user accepted or cancelled.
                        var pw = new DrabebexConnectorPickWindow(uiDoc, cond, target);
                        pw.ShowDialog();
                        while (pw.PickRequested) { pw.RunPendingPick(); pw.ShowDialog(); }
                        if (!pw.Confirmed) return;
                        mpC = pw.PickedA;
                        mpT = pw.PickedB;
                    }

                    t.Start();
                    // Only the message is used: a run that reports failure still reaches Commit,
                    // so any pieces made before the failure stay in the model.
                    string msg = ConnectConduitToElement(doc, cond, target, routeMode, mpC, mpT).Item2;
                    if (famNote != "") msg = famNote + "\n\n" + msg;
                    // Runs inside the same transaction, after the connect call has set LastCreated
                    // to its list of new pieces.
                    AbsorbShortStubs(doc, LastCreated);
                    t.Commit();
                    DrabebexMsg.Task("DRABEBEX", msg);
                }
            }
            else // element_to_element
            {
                // Element mode draws new conduit and needs a type to create it with; an empty list
                // stops here with a message.
                if (!conduitTypes.Any(ct => true))
                {
                    DrabebexMsg.Task("DRABEBEX", "No Conduit Types found in this project.\nPlease add a Conduit Type in Revit before using this tool.");
                    return;
                }

                // Saved indices can exceed the current list; for example a saved ct_idx of 5 with
                // three types present is clamped to index 2.
                ElementId ctId = conduitTypes[Math.Min(ctIdx, conduitTypes.Count - 1)].Id;
                // Millimetres to feet, Revit's internal length unit: 25 mm / 25.4 / 12 = 0.0820
                // ft.
                double diamFt = DiamsMm[Math.Min(diamIdx, DiamsMm.Length - 1)] / 25.4 / 12.0;

                Element elA;
                try
                {
                    Reference r1 = uiDoc.Selection.PickObject(ObjectType.Element, new AnyFilter(), "Pick ELEMENT A (start)");
                    elA = doc.GetElement(r1.ElementId);
                }
                catch { return; }

                Element elB;
                try
                {
                    Reference r2 = uiDoc.Selection.PickObject(ObjectType.Element, new AnyFilter(), "Pick ELEMENT B (end)");
                    elB = doc.GetElement(r2.ElementId);
                }
                catch { return; }

                using (Transaction t = new Transaction(doc, "DRABEBEX - Connect Elements"))
                {
                    // pickers first: Esc = cancel, nothing was changed yet
                    if (routeMode == "lul" && !PickLulPoint(uiDoc)) return;
                    // Cleared again before the pick; it is asked for when 'P' is ticked or the
                    // route itself is "pick", and never for LUL.
                    RoutePoint = null;
                    if (PickDirection || routeMode == "pick") { if (routeMode != "lul" && !PickRoutePoint(uiDoc)) return; }

                    // elements without a conduit connector get one BEFORE the helper window
                    string famA = "", famB = "";
                    // Each element gets its own chance at a conduit connector sized to the chosen
                    // diameter; the two notes are joined into the report below.
                    Util.EnsureConduitConnector(doc, ref elA, diamFt, out famA);
                    Util.EnsureConduitConnector(doc, ref elB, diamFt, out famB);
                    Util.PrecacheSurfaceConns(doc, elA, elB);

                    // manual pick BEFORE the transaction starts = cancelable
                    DrabebexConnPickItem mpA = null, mpB = null;
                    if (ManualPick)
                    {
                        var pw = new DrabebexConnectorPickWindow(uiDoc, elA, elB);
                        pw.ShowDialog();
                        while (pw.PickRequested) { pw.RunPendingPick(); pw.ShowDialog(); }
                        if (!pw.Confirmed) return;
                        mpA = pw.PickedA;
                        mpB = pw.PickedB;
                    }

                    t.Start();
                    string msg = ConnectElementToElement(doc, elA, elB, routeMode, ctId, diamFt, wsId, mpA, mpB).Item2;
                    // Trim drops the joining line break when one or both notes are empty, so an
                    // empty result means no note at all.
                    string famNoted = (famA + "\n" + famB).Trim();
                    if (famNoted != "") msg = famNoted + "\n\n" + msg;
                    AbsorbShortStubs(doc, LastCreated);
                    t.Commit();
                    DrabebexMsg.Task("DRABEBEX", msg);
                }
            }
        }

        // picks where the conduit must go (sets direction AND where it bends); Esc -> false
        private static bool PickRoutePoint(UIDocument uiDoc)
        {
            try
            {
                // PickPoint returns a point on the active work plane; the path builders use only
                // its X and Y.
                RoutePoint = uiDoc.Selection.PickPoint(
                    "P: click where the conduit must GO - sets the direction + where it bends (Esc = cancel)");
                return RoutePoint != null;
            }
            catch { RoutePoint = null; return false; }
        }

        // a flat path from A to B that passes the picked point, with elbows at the bends
        private static string CreatePickPath(Document doc, ElementId ctId, double dFt, ElementId lvlId,
                                             XYZ ptA, XYZ ptB, XYZ pick,
                                             WorksetId srcWsId, string srcComment, List<Conduit> created)
        {
            // Shortest allowed leg: three conduit diameters, but never less than 100 mm; a 25 mm
            // conduit gets 100 mm, a 50 mm conduit 150 mm.
            double minRunMm = Math.Max(100.0, dFt * 304.8 * 3.0);
            // The whole route stays at A's height, so the only vertical leg is the last one, down
            // or up to B.
            double zA = ptA.Z;   // flat route (same height as the connector level)
            // The jog runs across whichever plan axis the pick is further from A along; bend1 and
            // bend2 then put the crossing leg through the pick's X or Y.
            bool jogLongAxis = Math.Abs(pick.X - ptA.X) >= Math.Abs(pick.Y - ptA.Y);
            XYZ bend1 = jogLongAxis ? new XYZ(pick.X, ptA.Y, zA) : new XYZ(ptA.X, pick.Y, zA);
            XYZ bend2 = jogLongAxis ? new XYZ(pick.X, ptB.Y, zA) : new XYZ(ptB.X, pick.Y, zA);
            // B lifted or lowered to A's height; when B already sits at that height this point
            // equals B and the cleaning below drops it.
            XYZ jog = new XYZ(ptB.X, ptB.Y, zA);

            // Example: A (0,0,0), B (10,5,0) ft, pick (6,2): X distance 6 >= Y distance 2, so
            // bend1 (6,0), bend2 (6,5), jog (10,5,0) equals B and the run is A, (6,0), (6,5), B
            // with two elbows.
            List<XYZ> raw = new List<XYZ> { ptA, bend1, bend2, jog, ptB };
            // clean: drops legs shorter than the minimum run
            List<XYZ> pts = new List<XYZ> { raw[0] };
            // Each inner point is kept only if it lies at least one minimum run from the last kept
            // point; the end point B is always added after the loop.
            for (int i = 1; i < raw.Count - 1; i++)
                if (Util.Dist(pts[pts.Count - 1], raw[i]) * 304.8 >= minRunMm) pts.Add(raw[i]);
            pts.Add(raw[raw.Count - 1]);
            // B must stay, so while the final leg is too short the point before B is removed and
            // the leg before it is stretched onto B instead.
            while (pts.Count > 2 && Util.Dist(pts[pts.Count - 2], pts[pts.Count - 1]) * 304.8 < minRunMm)
                pts.RemoveAt(pts.Count - 2);
            // When A and B are under 10 mm apart no piece is made and the message is returned;
            // null means success.
            if (Util.Dist(pts[0], pts[pts.Count - 1]) * 304.8 < 10.0) return "Elements too close to route conduit";
            List<Conduit> made = new List<Conduit>();
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // Every piece is drawn on the given level and sized to the same diameter, so the
                // elbows below can join them.
                Conduit c = Conduit.Create(doc, ctId, pts[i], pts[i + 1], lvlId);
                Util.SetDiam(c, dFt);
                made.Add(c);
            }
            for (int i = 1; i < made.Count; i++)
                TryElbow(doc, made[i - 1], made[i], pts[i], srcWsId, srcComment);
            // Pieces are added to the caller's list, which then sets their workset and comment and
            // links the two ends.
            created.AddRange(made);
            return null;   // null = ok
        }

        // picks the middle-piece row of an L-U-L run; Esc = the user said cancel
        private static bool PickLulPoint(UIDocument uiDoc)
        {
            try
            {
                LulPoint = uiDoc.Selection.PickPoint(
                    "L U L: click where the MIDDLE part must pass (Esc = cancel)");
                return LulPoint != null;
            }
            catch { LulPoint = null; return false; }
        }

        /// <summary>
        /// Elevation of the given level in feet, or 0 when the id is null, invalid, not a Level, or
        /// reading it throws.
        /// </summary>
        private static double ULevelZ(Document doc, ElementId lvlId)
        {
            try
            {
                Level lv = (lvlId != null && lvlId != ElementId.InvalidElementId) ? doc.GetElement(lvlId) as Level : null;
                if (lv != null) return lv.Elevation;
            }
            catch { }
            return 0.0;
        }

        // the free conduit connector pointing UP (or down when down=true) - the highest (or lowest) one;
        // a U path uses it on an element it leaves vertically
        private static bool PickVerticalConn(Element el, bool down, out Connector conn, out XYZ pt)
        {
            conn = null; pt = null;
            // Starts beyond any real height so the first matching connector always wins the first
            // comparison.
            double best = down ? double.MaxValue : double.MinValue;
            foreach (Connector c in Util.GetConnectors(el))
            {
                try
                {
                    // Only free, non-surface conduit connectors qualify; a connector that throws
                    // on any of these reads is skipped.
                    if (c.Domain != Domain.DomainCableTrayConduit) continue;
                    if (Util.IsMainSurfaceConn(c)) continue;
                    if (c.IsConnected) continue;
                    double bz = c.CoordinateSystem.BasisZ.Z;
                    // BasisZ is the direction a connector faces; its Z part must be at least 0.9
                    // upward (or downward when down is true) for the connector to count as
                    // vertical.
                    if ((down ? -bz : bz) < 0.9) continue;      // facing up (or down)
                    double oz = c.Origin.Z;
                    // Among vertical ones the highest wins when going up, the lowest when going
                    // down; on a tie the first one found is kept.
                    if (down ? oz < best : oz > best) { best = oz; conn = c; pt = c.Origin; }
                }
                catch { }
            }
            return conn != null;
        }

        // a U-shaped path from A to B: A -> up/down to the run height -> across -> back to B, with elbows;
        // a LUL pick shifts the middle row sideways, a 'P' pick routes the top through that point
        private static string CreateUPath(Document doc, ElementId ctId, double dFt, ElementId lvlId,
                                          XYZ ptA, XYZ ptB,
                                          WorksetId srcWsId, string srcComment, List<Conduit> created)
        {
            // Same minimum leg as CreatePickPath; with a 40 mm conduit it is 120 mm.
            double minRunMm = Math.Max(100.0, dFt * 304.8 * 3.0);   // 100 mm for normal conduit
            double levZ = 0.0;
            // With no usable level the run height is measured from elevation 0.
            try { Level lv = (lvlId != null && lvlId != ElementId.InvalidElementId) ? doc.GetElement(lvlId) as Level : null; if (lv != null) levZ = lv.Elevation; }
            catch { }
            // Example: a level at 0 and the default 2500 mm give upZ = 2500 / 304.8 = 8.202 ft.
            double upZ = levZ + UHeightMm / 304.8;                          // U: height above the level
            XYZ b0 = new XYZ(ptA.X, ptA.Y, upZ);

            // L-U-L: the middle row is shifted sideways to the picked point
            double dx = ptB.X - ptA.X, dy = ptB.Y - ptA.Y;
            // The run's main plan direction from A to B; the LUL shift is measured across it,
            // along the other plan axis.
            bool legAxisX = Math.Abs(dx) >= Math.Abs(dy);
            double legacyOff = 0.0;
            if (LulPoint != null)
            {
                double gx = LulPoint.X - ptA.X, gy = LulPoint.Y - ptA.Y;     // sideways offset from A
                // Example: A to B runs mostly along X and the LUL point is 3 ft off A in Y, so the
                // offset is 3 * 304.8 = 914.4 mm.
                legacyOff = (legAxisX ? gy : gx) * 304.8;
            }

            List<XYZ> raw;
            // A shift under 100 mm is ignored: with a LUL point set the 'P' branch is skipped too,
            // so such a pick yields the plain U.
            if (Math.Abs(legacyOff) >= 100.0)
            {
                XYZ side1 = (legAxisX ? XYZ.BasisY : XYZ.BasisX) * (legacyOff / 304.8);
                XYZ lux = new XYZ(ptA.X, ptA.Y, upZ), lBend = new XYZ(ptA.X + side1.X, ptA.Y + side1.Y, upZ);
                XYZ lMid = new XYZ(ptB.X + side1.X, ptB.Y + side1.Y, upZ), lux2 = new XYZ(ptB.X, ptB.Y, upZ);
                // Up at A, sideways by the offset, along to B's side, then to B's column and down:
                // seven points before cleaning, which may drop the shorter legs.
                raw = new List<XYZ> { ptA, lux, lBend,
                    new XYZ(lMid.X, lBend.Y, upZ), lMid, lux2, ptB };
            }
            else if (RoutePoint != null && LulPoint == null)
            {
                // 'P' route through the point that was picked
                bool longAxis = Math.Abs(RoutePoint.X - ptA.X) >= Math.Abs(RoutePoint.Y - ptA.Y);
                // Like CreatePickPath but at run height: the top crosses along the pick's X or Y,
                // whichever is further from A.
                XYZ rBend1 = longAxis ? new XYZ(RoutePoint.X, ptA.Y, upZ) : new XYZ(ptA.X, RoutePoint.Y, upZ);
                XYZ rBend2 = longAxis ? new XYZ(RoutePoint.X, ptB.Y, upZ) : new XYZ(ptB.X, RoutePoint.Y, upZ);
                // Up at A, across through the pick's line, back over B and down, six points before
                // cleaning.
                raw = new List<XYZ> { ptA, new XYZ(ptA.X, ptA.Y, upZ), rBend1, rBend2, new XYZ(ptB.X, ptB.Y, upZ), ptB };
            }
            else
                // plain U: up at A, across in X then Y, down at B
                raw = new List<XYZ> { ptA, b0,
                    new XYZ(ptB.X, ptA.Y, upZ), new XYZ(ptB.X, ptB.Y, upZ), ptB };

            // clean: drops legs shorter than the minimum run
            List<XYZ> pts = new List<XYZ> { raw[0] };
            // Same cleaning as CreatePickPath: short inner legs are dropped and the last leg is
            // grown onto B when it is too short.
            for (int ri = 1; ri < raw.Count - 1; ri++)
                if (Util.Dist(pts[pts.Count - 1], raw[ri]) * 304.8 >= minRunMm) pts.Add(raw[ri]);
            pts.Add(raw[raw.Count - 1]);
            while (pts.Count > 2 && Util.Dist(pts[pts.Count - 2], pts[pts.Count - 1]) * 304.8 < minRunMm)
                pts.RemoveAt(pts.Count - 2);
            // A too-close check on the cleaned ends; with A and B within 10 mm the U is not drawn
            // even though its rise could be long.
            if (Util.Dist(pts[0], pts[pts.Count - 1]) * 304.8 < 10.0) return "Elements too close to route conduit";
            List<Conduit> made = new List<Conduit>();
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // All pieces, including the vertical risers, are created with the same level id.
                Conduit c = Conduit.Create(doc, ctId, pts[i], pts[i + 1], lvlId);
                Util.SetDiam(c, dFt);
                made.Add(c);
            }
            // One elbow attempt at each kept corner; a corner where no fitting fits is left as two
            // plain conduit ends.
            for (int i = 1; i < made.Count; i++)
                TryElbow(doc, made[i - 1], made[i], pts[i], srcWsId, srcComment);
            created.AddRange(made);
            return null;   // null = ok
        }

        // When the first new piece runs straight on from the source conduit, the source is stretched to the
        // piece's far end and the piece is removed - the two become one conduit. Returns false (nothing changed)
        // when they are not in line, the ends do not meet, or the piece's far end joins anything but a fitting
        private static bool StretchSourceInto(Document doc, Conduit source, Connector srcConn, XYZ ptEnd,
                                              Conduit leg, List<Conduit> created)
        {
            // Any missing input means there is nothing to merge and the caller falls back to
            // linking.
            if (source == null || leg == null || srcConn == null || created == null) return false;
            SubTransaction stx = null;
            try
            {
                // The leg and source must still exist and be different elements.
                if (!source.IsValidObject || !leg.IsValidObject || source.Id == leg.Id) return false;
                LocationCurve srcLoc = source.Location as LocationCurve;
                LocationCurve legLoc = leg.Location as LocationCurve;
                Line srcL = srcLoc != null ? srcLoc.Curve as Line : null;
                Line legL = legLoc != null ? legLoc.Curve as Line : null;
                if (srcL == null || legL == null) return false;
                // The two lines must be parallel within a very tight tolerance; Abs lets the leg
                // be drawn in either direction along the source.
                if (Math.Abs(srcL.Direction.DotProduct(legL.Direction)) < 0.9995) return false;

                // the piece's near end and the source's end must both sit on the join point
                var legConds = Util.GetConnectors(leg).ToList();
                if (legConds.Count < 2) return false;
                // The leg's connector closest to the join point is its near end, the one furthest
                // away its dead end, which becomes the source's new end.
                Connector nearEnd = legConds.OrderBy(c => Util.Dist(c.Origin, ptEnd)).First();
                Connector deadEnd = legConds.OrderByDescending(c => Util.Dist(c.Origin, ptEnd)).First();
                // Both the leg's near end and the source connector must lie within 5 mm of the
                // join point.
                if (Util.Dist(nearEnd.Origin, ptEnd) * 304.8 > 5.0) return false;
                if (Util.Dist(srcConn.Origin, ptEnd) * 304.8 > 5.0) return false;   // source must end on the join point
                // A source connector already joined to something is not moved; a throw while
                // reading it is ignored.
                try { if (srcConn.IsConnected) return false; } catch { }

                // keep the source's FAR end exactly where it is; its free end goes to the piece's far end
                XYZ p0 = srcL.GetEndPoint(0), p1 = srcL.GetEndPoint(1);
                // True when p0 is the end at the join; that end is the one replaced, so the line
                // keeps p1 and the other way round.
                bool keepP0 = Util.Dist(p0, srcConn.Origin) <= Util.Dist(p1, srcConn.Origin);
                XYZ far = keepP0 ? p1 : p0;
                XYZ farDir = keepP0 ? -srcL.Direction : srcL.Direction;   // points towards the moved end
                XYZ newEndPt = deadEnd.Origin;
                // The new end must lie at least 10 mm beyond the kept end along the source's
                // direction; a leg that would fold the source back over itself is refused.
                if ((newEndPt - far).DotProduct(farDir) * 304.8 < 10.0) return false;   // new end would not lie ahead
                Line npl = keepP0 ? Line.CreateBound(newEndPt, p1) : Line.CreateBound(p0, newEndPt);

                // the piece's far end: a fitting there is re-joined to the stretched source; anything else = leave it
                Connector deadElbowCon = null;
                // Any neighbour of the dead end other than a conduit fitting stops the merge; a
                // conduit fitting there is remembered so it can be rejoined to the source.
                foreach (Connector referred in deadEnd.AllRefs)
                {
                    if (referred.Owner == null || referred.Owner.Id == leg.Id) continue;
                    if (referred.Owner is FamilyInstance && referred.Owner.Category != null
                        && Util.EidVal(referred.Owner.Category.Id) == (long)BuiltInCategory.OST_ConduitFitting)
                        deadElbowCon = referred;
                    else
                        return false;
                }

                // all or nothing
                stx = new SubTransaction(doc);
                // Disconnect, delete and move happen in one sub-transaction, so a failed
                // reconnection below rolls all of them back and leaves the leg in place.
                stx.Start();
                if (deadElbowCon != null) deadEnd.DisconnectFrom(deadElbowCon);
                doc.Delete(leg.Id);
                // Setting the curve moves the source's free end to the leg's far end while its
                // other end stays put.
                srcLoc.Curve = npl;
                if (deadElbowCon != null)
                {
                    // After the move the source's connector nearest the new end point is the one
                    // that must take over the fitting.
                    Connector sNew = Util.GetConnectors(source).OrderBy(c => Util.Dist(c.Origin, newEndPt)).FirstOrDefault();
                    if (sNew == null) throw new Exception("source has no connector");   // -> rolls back
                    if (!sNew.IsConnected) sNew.ConnectTo(deadElbowCon);
                    if (!sNew.IsConnectedTo(deadElbowCon)) throw new Exception("could not reconnect");   // -> rolls back
                }
                stx.Commit();
                stx = null;
                // The deleted leg is no longer a valid object; removing it can leave the list
                // empty, which tells the caller the source now is the whole run.
                created.RemoveAll(c => c == null || !c.IsValidObject);   // the removed piece is gone
                return true;
            }
            catch
            {
                // Any failure rolls the sub-transaction back, if one was started, and reports
                // false so the caller links the pieces normally.
                try { if (stx != null && stx.HasStarted()) stx.RollBack(); } catch { }
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  Command entry
        // ------------------------------------------------------------------
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A cancelled Revit operation becomes Result.Cancelled; any other exception goes to
            // DrabebexSafe.Fail with the command's type name.
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        /// <summary>
        /// Prepares the lists and shows the dialog, then returns; the connect work itself runs
        /// later, when START raises the external event.
        /// </summary>
        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Read once per command and shared by the dialog's type list and the handler, so a
            // combo index points to the same entry in both.
            List<ConduitTypeProxy> conduitTypes = LoadConduitTypes(doc);
            var cfg = Util.LoadJson(CfgPath);

            // load workset list
            List<string> wsNames = new List<string>();
            List<WorksetId> wsIds = new List<WorksetId>();
            // In a project without worksharing both lists stay empty, the workset box has no
            // entries and no workset id reaches the run.
            if (doc.IsWorkshared)
            {
                var wsc = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);
                foreach (Workset ws in wsc) { wsNames.Add(ws.Name); wsIds.Add(ws.Id); }
            }

            // The handler receives the same document, lists and settings dictionary as the dialog,
            // so settings the run writes into cfg are the ones the dialog was built from.
            var pending = new ConnectExecuteHandler(doc, uiDoc, conduitTypes, cfg, wsNames, wsIds, CfgPath, DiamsMm);
            ExternalEvent connectEvent = ExternalEvent.Create(pending);
            var dlg = new ConnectDialog(conduitTypes, cfg, wsNames, wsIds, connectEvent, pending);
            // The handler is given the dialog after both exist, since each needs the other.
            pending.Dialog = dlg;
            IntPtr revitHwnd = commandData.Application.MainWindowHandle;
            // Making Revit's main window the owner keeps the modeless dialog above Revit and
            // minimises it with Revit.
            if (revitHwnd != IntPtr.Zero)
                new WindowInteropHelper(dlg).Owner = revitHwnd;
            // Show, not ShowDialog: the command returns Succeeded at once and the dialog stays
            // open while the user works in the model.
            dlg.Show();
            return Result.Succeeded;
        }

        // ------------------------------------------------------------------
        //  Mode 1: Conduit to Element
        // ------------------------------------------------------------------
        private static (bool, string) ConnectConduitToElement(Document doc, Conduit conduit,
            Element target, string routeMode, DrabebexConnPickItem forcedC = null, DrabebexConnPickItem forcedT = null)
        {
            try
            {
                ElementId ctId = conduit.GetTypeId();
                // Without a diameter parameter a 25 mm size is assumed, converted to feet.
                double dFt = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? (25.0 / 304.8);
                ElementId lvlId = Util.GetLevelIdFromConduit(doc, conduit);
                WorksetId srcWsId = null;
                string srcComment = null;
                try
                {
                    Parameter wsP = conduit.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    // The workset parameter stores the workset id as an integer; every new piece
                    // and fitting is put on the source's workset.
                    if (wsP != null) srcWsId = new WorksetId(wsP.AsInteger());
                }
                catch { }
                try
                {
                    Parameter cmP = conduit.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (cmP != null) srcComment = cmP.AsString();
                }
                catch { }

                // 1. find nearest open conduit end to target ref point
                XYZ tRef = Util.BBoxCenter(target);
                // The conduit end nearest the centre of the target's bounding box is where the
                // route starts.
                var cc = Util.NearestOpenConn(conduit, tRef);
                Connector cConCon = cc.Item1;
                XYZ cConPt = cc.Item2;
                // A manual pick replaces both the connector and the point.
                if (forcedC != null) { cConCon = forcedC.Conn; cConPt = forcedC.Pt; }

                // 2. nearest open connector (or surface point) on the target
                var tc = Util.NearestOpenAnyConn(target, cConPt);
                // The target point is chosen against the conduit end point, so the two ends face
                // each other where possible.
                Connector tConCon = tc.Item1;
                XYZ tConPt = tc.Item2;
                // A manual target pick that is only a surface point leaves no connector, so
                // nothing is linked there later.
                if (forcedT != null) { tConCon = forcedT.IsCond ? forcedT.Conn : null; tConPt = forcedT.Pt; }

                double gapMm = Util.Dist(cConPt, tConPt) * 304.8;
                double minRunMm = Math.Max(100.0, dFt * 304.8 * 3.0);   // 100 mm for normal conduit
                // Points closer in height than one minimum leg count as level; the check below may
                // then move the target point.
                if (Math.Abs(tConPt.Z - cConPt.Z) * 304.8 < minRunMm)
                {
                    // the points are at about the same height but the bodies are not: with no target connector,
                    // end on the target's surface at the height of its body
                    double cZ = Util.BBoxCenter(conduit).Z;
                    double tZ = Util.BBoxCenter(target).Z;
                    // Only when the bodies' centres differ in height by at least one minimum leg
                    // and there is no target connector or manual pick.
                    if (Math.Abs(tZ - cZ) * 304.8 >= minRunMm && tConCon == null && forcedT == null)
                    {
                        // Example: a conduit end at Z 3 ft and a target body centred at Z 8 ft:
                        // the target point becomes the surface point nearest the conduit end's X
                        // and Y at Z 8, so the route gains a vertical leg.
                        tConPt = Util.NearestSurfacePt(target, new XYZ(cConPt.X, cConPt.Y, tZ));
                        gapMm = Util.Dist(cConPt, tConPt) * 304.8;
                    }
                }

                // a conduit end pointing mostly along X or Y decides the route order itself
                if (cConCon != null && RoutePoint == null)
                {
                    // The conduit end's facing overrides the dialog's order for flat and two-elbow
                    // routes, so the first leg continues straight out of the conduit.
                    if (routeMode == "xy" || routeMode == "yx" || routeMode == "hv" || routeMode == "vh")
                    {
                        try
                        {
                            XYZ cb = cConCon.CoordinateSystem.BasisZ;
                            double ax = Math.Abs(cb.X), ay = Math.Abs(cb.Y);
                            // The facing must be mostly horizontal and clearly favour X or Y;
                            // example: BasisZ (0.98, 0.10, 0.17) has 0.98 > 0.9 * 1.0 and picks
                            // the X-first order.
                            if (Math.Max(ax, ay) > 0.9 * Math.Sqrt(ax * ax + ay * ay + cb.Z * cb.Z) && Math.Abs(ax - ay) > 0.001)
                            {
                                bool hFirst = ax > ay;
                                if (routeMode == "xy" || routeMode == "yx")
                                    routeMode = hFirst ? "xy" : "yx";
                                else
                                    routeMode = hFirst ? "hv" : "vh";
                            }
                        }
                        catch { }
                    }
                }

                List<Conduit> created = new List<Conduit>();
                // LastCreated is set before any piece exists, so it names this list even when the
                // method returns early.
                LastCreated = created;

                // The order of checks matters: U and LUL come first, so a 'P' point in U mode
                // shapes the top of the U instead of a flat pick path.
                if (routeMode == "u" || routeMode == "lul")
                {
                    string uErr = CreateUPath(doc, ctId, dFt, lvlId, cConPt, tConPt, srcWsId, srcComment, created);
                    if (uErr != null) return (false, uErr);
                }
                else if (RoutePoint != null)
                {
                    string pErr = CreatePickPath(doc, ctId, dFt, lvlId, cConPt, tConPt, RoutePoint,
                                                 srcWsId, srcComment, created);
                    if (pErr != null) return (false, pErr);
                }
                else if (routeMode == "straight")
                {
                    // A straight run is refused only when the ends are under 10 mm apart.
                    if (gapMm >= 10.0)
                    {
                        Conduit str = Conduit.Create(doc, ctId, cConPt, tConPt, lvlId);
                        Util.SetDiam(str, dFt);
                        created.Add(str);
                    }
                    else return (false, $"Elements too close to route conduit (gap {gapMm:0.0} mm < 10 mm)");
                }
                else if (Math.Abs(tConPt.Z - cConPt.Z) * 304.8 >= minRunMm)
                {
                    // Z needs to cover: a full 3-piece path that ENDS vertically at the target point
                    XYZ elbowPt = (routeMode == "vh" || routeMode == "yx")
                        ? new XYZ(cConPt.X, tConPt.Y, cConPt.Z)
                        : new XYZ(tConPt.X, cConPt.Y, cConPt.Z);
                    // The two-elbow route: the flat legs at the conduit's height, then a vertical
                    // leg to the target. Example: from (0,0,0), to (3,2,5) ft in "xy": elbowPt
                    // (3,0,0), elbow2 (3,2,0), d1 914.4 mm, d2 609.6 mm, so three pieces.
                    XYZ elbow2 = new XYZ(tConPt.X, tConPt.Y, cConPt.Z);
                    double d1 = Util.Dist(cConPt, elbowPt) * 304.8;
                    double d2 = Util.Dist(elbowPt, elbow2) * 304.8;
                    // Each flat leg is made only when it is at least one minimum run long; the
                    // branches below cover all four cases.
                    bool piece1Ok = d1 >= minRunMm;
                    bool piece2Ok = d2 >= minRunMm;

                    if (piece1Ok && piece2Ok)
                    {
                        Conduit p1 = Conduit.Create(doc, ctId, cConPt, elbowPt, lvlId);
                        Util.SetDiam(p1, dFt);
                        Conduit p2 = Conduit.Create(doc, ctId, elbowPt, elbow2, lvlId);
                        Util.SetDiam(p2, dFt);
                        Conduit p3 = Conduit.Create(doc, ctId, elbow2, tConPt, lvlId);
                        Util.SetDiam(p3, dFt);
                        created.AddRange(new[] { p1, p2, p3 });
                        TryElbow(doc, p1, p2, elbowPt, srcWsId, srcComment);
                        TryElbow(doc, p2, p3, elbow2, srcWsId, srcComment);
                    }
                    else if (piece1Ok && !piece2Ok)
                    {
                        // The second flat leg is too short, so the second piece goes straight from
                        // the first corner to the target, slanting.
                        Conduit p1 = Conduit.Create(doc, ctId, cConPt, elbowPt, lvlId);
                        Util.SetDiam(p1, dFt);
                        Conduit p2 = Conduit.Create(doc, ctId, elbowPt, tConPt, lvlId);
                        Util.SetDiam(p2, dFt);
                        created.AddRange(new[] { p1, p2 });
                        TryElbow(doc, p1, p2, elbowPt, srcWsId, srcComment);
                    }
                    else if (!piece1Ok && piece2Ok)
                    {
                        // The first flat leg is too short, so the first piece goes straight from
                        // the conduit end to the point above the target, then drops.
                        Conduit p1 = Conduit.Create(doc, ctId, cConPt, elbow2, lvlId);
                        Util.SetDiam(p1, dFt);
                        Conduit p2 = Conduit.Create(doc, ctId, elbow2, tConPt, lvlId);
                        Util.SetDiam(p2, dFt);
                        created.AddRange(new[] { p1, p2 });
                        TryElbow(doc, p1, p2, elbow2, srcWsId, srcComment);
                    }
                    else
                    {
                        // Both flat legs are too short: one slanting piece straight to the target.
                        Conduit strt = Conduit.Create(doc, ctId, cConPt, tConPt, lvlId);
                        Util.SetDiam(strt, dFt);
                        created.Add(strt);
                    }
                }
                else
                {
                    // no Z needed: one elbow on the flat
                    XYZ orientElbow = (routeMode == "xy")
                        ? new XYZ(tConPt.X, cConPt.Y, cConPt.Z)
                        : new XYZ(cConPt.X, tConPt.Y, cConPt.Z);

                    // In this flat branch only "xy" goes along X first; every other route value,
                    // "hv" included, goes along Y first. The corner stays at the conduit's height.
                    double d1 = Util.Dist(cConPt, orientElbow) * 304.8;
                    double d2 = Util.Dist(orientElbow, tConPt) * 304.8;
                    // Both legs must be at least one minimum run long for the elbow route;
                    // otherwise a single straight piece is tried.
                    if (d1 >= minRunMm && d2 >= minRunMm)
                    {
                        Conduit p1 = Conduit.Create(doc, ctId, cConPt, orientElbow, lvlId);
                        Util.SetDiam(p1, dFt);
                        Conduit p2 = Conduit.Create(doc, ctId, orientElbow, tConPt, lvlId);
                        Util.SetDiam(p2, dFt);
                        created.AddRange(new[] { p1, p2 });
                        TryElbow(doc, p1, p2, orientElbow, srcWsId, srcComment);
                    }
                    else
                    {
                        if (gapMm >= 10.0)
                        {
                            Conduit strt = Conduit.Create(doc, ctId, cConPt, tConPt, lvlId);
                            Util.SetDiam(strt, dFt);
                            created.Add(strt);
                        }
                        else return (false, $"Elements too close to route conduit (gap {gapMm:0.0} mm < 10 mm)");
                    }
                }

                if (created.Any())
                {
                    foreach (var c in created)
                    {
                        // Every new piece takes the source conduit's workset and, when there is
                        // one, its comment.
                        Util.SetWorkset(c, srcWsId);
                        if (srcComment != null) Util.SetComment(c, srcComment);
                    }

                    // a first piece in line with the source is merged into the source
                    bool stretched = cConCon != null
                        && StretchSourceInto(doc, conduit, cConCon, cConPt, created.First(), created);
                    // When the single new piece was merged, the list is empty; the source is put
                    // in so the target link below uses the source's end.
                    if (stretched && !created.Any()) created.Add(conduit);   // stretched all the way: the source is the run

                    // not merged: join the source to the first new piece (elbow, else a direct link)
                    if (cConCon != null && !stretched)
                    {
                        // Elbow first; if it cannot be placed, the source and the first piece are
                        // joined directly when the piece's end is still free.
                        TryElbow(doc, conduit, created.First(), cConPt, srcWsId, srcComment);
                        try
                        {
                            // The first piece's open connector nearest the source end; a throw
                            // here leaves the two unjoined without stopping the run.
                            Connector firstCon = Util.NearestOpenConn(created.First(), cConPt).Item1;
                            if (firstCon != null && !firstCon.IsConnected) firstCon.ConnectTo(cConCon);
                        }
                        catch { }
                    }

                    // created.Last() is the piece that ends at the target point, whichever path
                    // branch made the run.
                    if (tConCon != null && !SkipLink(tConCon))
                    {
                        bool linkedDst = LinkConduitEnd(doc, created.Last(), tConPt, tConCon, srcWsId, srcComment, out string typeDstWhy);
                        // A failed link is reported with its reason and a false flag, but the
                        // pieces stay.
                        if (!linkedDst)
                            return (false, $"Partly done — {created.Count} conduit(s), gap {gapMm:0} mm | target NOT connected ({typeDstWhy})");
                    }
                    else
                    {
                        // A connector that SkipLink passed over: the conduit ends on its point in
                        // surface-only mode.
                        if (tConCon != null)
                            return (true, $"Done — {created.Count} conduit(s), gap {gapMm:0} mm | SURFACE ONLY: conduit end placed on the connector point, not linked");
                        // A surface connector is never linked here; with Real connect on, that
                        // counts as partly done and the user must link it by hand.
                        if (Util.HasMainSurfaceConduitConn(target))
                            return (!RealConnect, RealConnect
                                ? $"Partly done — {created.Count} conduit(s), gap {gapMm:0} mm | target: Surface connector, link manually (conduit end placed on the connector)"
                                : $"Done — {created.Count} conduit(s), gap {gapMm:0} mm | SURFACE ONLY: conduit end placed on the Surface connector, not linked");
                        // No target connector at all: the conduit ends on the target's surface
                        // point.
                        return (true, $"Done — {created.Count} conduit(s), gap {gapMm:0} mm | target placed on element surface (no connector)");
                    }
                }

                return (true, $"Done — {created.Count} conduit(s), gap {gapMm:0} mm");
            }
            catch (Exception ex)
            {
                // Any exception becomes the message; RunConnect still commits, so pieces made
                // before it remain.
                return (false, ex.Message);
            }
        }

        // ------------------------------------------------------------------
        //  Mode 2: Element to Element
        // ------------------------------------------------------------------
        private static (bool, string) ConnectElementToElement(Document doc, Element elA, Element elB,
            string routeMode, ElementId ctId, double diamFt, WorksetId selectedWsId = null,
            DrabebexConnPickItem forcedA = null, DrabebexConnPickItem forcedB = null)
        {
            try
            {
                // The workset comes from the dialog and may be null; the comment is taken from
                // element A.
                WorksetId wsId = selectedWsId;
                string recoComment = null;
                try { Parameter cmP = elA.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS); if (cmP != null) recoComment = cmP.AsString(); } catch { }

                XYZ aRef = Util.BBoxCenter(elB);
                // Three passes settle the end points: A's point nearest B's centre, B's point
                // nearest that, then A's point again nearest B's point.
                var ac = Util.NearestOpenAnyConn(elA, aRef);
                Connector cFrom = ac.Item1;
                XYZ ptFrom = ac.Item2;

                var bc = Util.NearestOpenAnyConn(elB, ptFrom);
                Connector cTo = bc.Item1;
                XYZ ptTo = bc.Item2;

                // pick A's point again, now against B's point
                var ac2 = Util.NearestOpenAnyConn(elA, ptTo);
                cFrom = ac2.Item1;
                ptFrom = ac2.Item2;

                // manual ('choose connector points') picks replace the automatic ones
                bool manualPair = forcedA != null || forcedB != null;
                if (forcedA != null) { cFrom = forcedA.IsCond ? forcedA.Conn : null; ptFrom = forcedA.Pt; }
                if (forcedB != null) { cTo = forcedB.IsCond ? forcedB.Conn : null; ptTo = forcedB.Pt; }
                // With only A picked by hand, B's end is chosen again against the picked A point.
                if (forcedA != null && forcedB == null)     // pick A, let the other element choose its nearest
                {
                    var bc2 = Util.NearestOpenAnyConn(elB, ptFrom);
                    cTo = bc2.Item1;
                    ptTo = bc2.Item2;
                }
                // With only B picked by hand, A's end is chosen again against the picked B point.
                if (forcedB != null && forcedA == null)
                {
                    var ac3 = Util.NearestOpenAnyConn(elA, ptTo);
                    cFrom = ac3.Item1;
                    ptFrom = ac3.Item2;
                }

                double gapMm = Util.Dist(ptFrom, ptTo) * 304.8;
                // The level is taken from element A at its end point; every piece of the run is
                // drawn on it.
                ElementId lvlId = Util.GetLevelIdFromElement(doc, elA, ptFrom);
                double minRunMm = Math.Max(100.0, diamFt * 304.8 * 3.0);   // 100 mm for normal conduit

                // When the two points are about level but the bodies differ in height by a minimum
                // leg, B's connector is looked up again against the current B point; the point
                // itself and the gap stay as they are.
                if (!manualPair && Math.Abs(ptTo.Z - ptFrom.Z) * 304.8 < minRunMm)
                {
                    // points at about the same height but the bodies are not: pick B's connector again
                    double aZ = Util.BBoxCenter(elA).Z;
                    double bZ = Util.BBoxCenter(elB).Z;
                    if (Math.Abs(bZ - aZ) * 304.8 >= minRunMm)
                    {
                        var redo = Util.NearestOpenAnyConn(elB, ptTo);
                        cTo = redo.Item1;
                        gapMm = Util.Dist(ptFrom, ptTo) * 304.8;
                    }
                }

                // U-shaped run above or below both points: leave each element through its own
                // vertical connector facing that way (unless picked manually)
                if (routeMode == "u" || routeMode == "lul")
                {
                    double levZ = ULevelZ(doc, lvlId);
                    double upZ = levZ + UHeightMm / 304.8;
                    // The U leaves each element through a vertical connector only when the run
                    // height lies below both points or above both; between them the ends chosen
                    // above are kept.
                    bool goDown = upZ < Math.Min(ptFrom.Z, ptTo.Z);
                    bool goUp = upZ > Math.Max(ptFrom.Z, ptTo.Z);
                    if (goDown || goUp)
                    {
                        Connector uPick; XYZ uPt;
                        // A hand-picked end is never replaced; otherwise the highest upward (or
                        // lowest downward) free conduit connector, if the element has one, becomes
                        // the end.
                        if (forcedA == null && PickVerticalConn(elA, goDown, out uPick, out uPt)) { cFrom = uPick; ptFrom = uPt; }
                        Connector dPick; XYZ dPt;
                        if (forcedB == null && PickVerticalConn(elB, goDown, out dPick, out dPt)) { cTo = dPick; ptTo = dPt; }
                        // The gap is measured again because either end may have moved to a
                        // vertical connector.
                        gapMm = Util.Dist(ptFrom, ptTo) * 304.8;
                    }
                }

                List<Conduit> created = new List<Conduit>();
                LastCreated = created;

                // Same path order as in conduit mode: U or LUL, then a 'P' point, then straight,
                // then the two-elbow route, then the flat one.
                if (routeMode == "u" || routeMode == "lul")
                {
                    string uErr = CreateUPath(doc, ctId, diamFt, lvlId, ptFrom, ptTo, wsId, recoComment, created);
                    if (uErr != null) return (false, uErr);
                }
                else if (RoutePoint != null)
                {
                    string pErr = CreatePickPath(doc, ctId, diamFt, lvlId, ptFrom, ptTo, RoutePoint, wsId, recoComment, created);
                    if (pErr != null) return (false, pErr);
                }
                else if (routeMode == "straight")
                {
                    if (gapMm >= 10.0)
                    {
                        Conduit strt = Conduit.Create(doc, ctId, ptFrom, ptTo, lvlId);
                        Util.SetDiam(strt, diamFt);
                        created.Add(strt);
                    }
                    else return (false, $"Elements too close to route conduit (gap {gapMm:0.0} mm < 10 mm)");
                }
                else if (Math.Abs(ptTo.Z - ptFrom.Z) * 304.8 >= minRunMm)
                {
                    // Two-elbow route with the flat legs at A's height and a last vertical leg
                    // down or up to B; "vh" and "yx" go along Y first.
                    XYZ elbowPt = (routeMode == "vh" || routeMode == "yx")
                        ? new XYZ(ptFrom.X, ptTo.Y, ptFrom.Z)
                        : new XYZ(ptTo.X, ptFrom.Y, ptFrom.Z);
                    XYZ elbow2 = new XYZ(ptTo.X, ptTo.Y, ptFrom.Z);
                    double d1 = Util.Dist(ptFrom, elbowPt) * 304.8;
                    double d2 = Util.Dist(elbowPt, elbow2) * 304.8;
                    bool piece1Ok = d1 >= minRunMm;
                    bool piece2Ok = d2 >= minRunMm;

                    if (piece1Ok && piece2Ok)
                    {
                        Conduit p1 = Conduit.Create(doc, ctId, ptFrom, elbowPt, lvlId);
                        Util.SetDiam(p1, diamFt);
                        Conduit p2 = Conduit.Create(doc, ctId, elbowPt, elbow2, lvlId);
                        Util.SetDiam(p2, diamFt);
                        Conduit p3 = Conduit.Create(doc, ctId, elbow2, ptTo, lvlId);
                        Util.SetDiam(p3, diamFt);
                        created.AddRange(new[] { p1, p2, p3 });
                        TryElbow(doc, p1, p2, elbowPt, wsId, recoComment);
                        TryElbow(doc, p2, p3, elbow2, wsId, recoComment);
                    }
                    else if (piece1Ok && !piece2Ok)
                    {
                        Conduit p1 = Conduit.Create(doc, ctId, ptFrom, elbowPt, lvlId);
                        Util.SetDiam(p1, diamFt);
                        Conduit p2 = Conduit.Create(doc, ctId, elbowPt, ptTo, lvlId);
                        Util.SetDiam(p2, diamFt);
                        created.AddRange(new[] { p1, p2 });
                        TryElbow(doc, p1, p2, elbowPt, wsId, recoComment);
                    }
                    else if (!piece1Ok && piece2Ok)
                    {
                        // The first flat leg is too short, so the first piece runs from A straight
                        // to the point above or below B.
                        Conduit p1 = Conduit.Create(doc, ctId, ptFrom, elbow2, lvlId);
                        Util.SetDiam(p1, diamFt);
                        Conduit p2 = Conduit.Create(doc, ctId, elbow2, ptTo, lvlId);
                        Util.SetDiam(p2, diamFt);
                        created.AddRange(new[] { p1, p2 });
                        TryElbow(doc, p1, p2, elbow2, wsId, recoComment);
                    }
                    else
                    {
                        Conduit strt = Conduit.Create(doc, ctId, ptFrom, ptTo, lvlId);
                        Util.SetDiam(strt, diamFt);
                        created.Add(strt);
                    }
                }
                else
                {
                    // Only "xy" goes along X first in this flat case; all other values go along Y
                    // first.
                    XYZ orientElbow = (routeMode == "xy")
                        ? new XYZ(ptTo.X, ptFrom.Y, ptFrom.Z)
                        : new XYZ(ptFrom.X, ptTo.Y, ptFrom.Z);

                    double d1 = Util.Dist(ptFrom, orientElbow) * 304.8;
                    double d2 = Util.Dist(orientElbow, ptTo) * 304.8;
                    if (d1 >= minRunMm && d2 >= minRunMm)
                    {
                        Conduit p1 = Conduit.Create(doc, ctId, ptFrom, orientElbow, lvlId);
                        Util.SetDiam(p1, diamFt);
                        Conduit p2 = Conduit.Create(doc, ctId, orientElbow, ptTo, lvlId);
                        Util.SetDiam(p2, diamFt);
                        created.AddRange(new[] { p1, p2 });
                        TryElbow(doc, p1, p2, orientElbow, wsId, recoComment);
                    }
                    else if (gapMm >= 10.0)
                    {
                        Conduit strt = Conduit.Create(doc, ctId, ptFrom, ptTo, lvlId);
                        Util.SetDiam(strt, diamFt);
                        created.Add(strt);
                    }
                    else return (false, $"Elements too close to route conduit (gap {gapMm:0.0} mm < 10 mm)");
                }

                if (created.Any())
                {
                    foreach (var c in created)
                    {
                        // New pieces go to the workset picked in the dialog, not to element A's.
                        Util.SetWorkset(c, wsId);
                        if (recoComment != null) Util.SetComment(c, recoComment);
                    }

                    // a picked conduit in line with its end piece is merged into that piece
                    Conduit elAc = elA as Conduit, elBc = elB as Conduit;
                    bool stretchedA = false, stretchedB = false;
                    if (elAc != null && cFrom != null && created.Any())
                    {
                        stretchedA = StretchSourceInto(doc, elAc, cFrom, ptFrom, created.First(), created);
                        // A merged single piece empties the list; A is put in so B's end has a
                        // conduit to link or merge.
                        if (stretchedA && !created.Any()) created.Add(elAc);   // stretched all the way: A is the run
                    }
                    if (elBc != null && cTo != null && created.Any())
                    {
                        // When A alone has become the whole run, B is not stretched into it; in
                        // every other case B may merge with the last piece.
                        if (!stretchedA || created.Count != 1 || created[0].Id != elAc.Id)
                        {
                            stretchedB = StretchSourceInto(doc, elBc, cTo, ptTo, created.Last(), created);
                            if (stretchedB && !created.Any()) created.Add(elBc);
                        }
                    }

                    // A connector that SkipLink passes over is left unlinked; so is an end that
                    // was stretched.
                    bool skipA = cFrom != null && SkipLink(cFrom);
                    bool skipB = cTo != null && SkipLink(cTo);
                    bool linkA = cFrom != null && !skipA && !stretchedA;
                    bool linkB = cTo != null && !skipB && !stretchedB;

                    bool ok1 = false, ok2 = false;
                    // A surface-connector end on an element is reported as such only with Real
                    // connect on; the conduit just ends on its point.
                    bool surfA = RealConnect && !linkA && Util.HasMainSurfaceConduitConn(elA);
                    bool surfB = RealConnect && !linkB && Util.HasMainSurfaceConduitConn(elB);
                    string typeAWhy = "", typeBWhy = "";
                    if (linkA)
                        ok1 = LinkConduitEnd(doc, created.First(), ptFrom, cFrom, wsId, recoComment, out typeAWhy);
                    if (linkB)
                        ok2 = LinkConduitEnd(doc, created.Last(), ptTo, cTo, wsId, recoComment, out typeBWhy);

                    // The first matching state wins, in the order stretched, surface only, linked
                    // or failed, surface connector, plain surface.
                    string typeAMark = stretchedA ? "A: conduit stretched (no new conduit)"
                         : skipA ? "A: SURFACE ONLY (conduit end on the connector, not linked)"
                         : linkA ? (ok1 ? "A connected" : $"A NOT connected ({typeAWhy})")
                         : surfA ? "A: Surface connector, link manually (conduit end placed on the connector)"
                         : "A placed on element surface (no connector)";
                    string typeBMark = stretchedB ? "B: conduit stretched (no new conduit)"
                         : skipB ? "B: SURFACE ONLY (conduit end on the connector, not linked)"
                         : linkB ? (ok2 ? "B connected" : $"B NOT connected ({typeBWhy})")
                         : surfB ? "B: Surface connector, link manually (conduit end placed on the connector)"
                         : "B placed on element surface (no connector)";

                    // Done only when every attempted link succeeded and no end waits on a surface
                    // connector; otherwise the report says partly done.
                    bool allOk = (!linkA || ok1) && (!linkB || ok2) && !surfA && !surfB;
                    return (allOk, $"{(allOk ? "Done" : "Partly done")} — {created.Count} conduit(s), gap {gapMm:0} mm | {typeAMark} | {typeBMark}");
                }

                return (true, $"Done — {created.Count} conduit(s), gap {gapMm:0} mm");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        // surface-only mode: a connector that is not on a pipe/conduit is not linked -
        // the new conduit just ends on its point
        private static bool SkipLink(Connector c)
        {
            // With Real connect on nothing is skipped, whatever owns the connector.
            if (RealConnect) return false;   // 'real connect': every connector gets linked for real
            // Connectors on pipes, conduits and other MEPCurves are still linked in surface-only
            // mode; family connectors are skipped. A throw while reading the owner counts as skip.
            try { return !(c.Owner is MEPCurve); }
            catch { return true; }   // owner gone: nothing to link
        }

        // Connects a conduit end to the target connector: an elbow (target on a pipe), then ConnectTo,
        // then a transition fitting. why = the reason when it fails.
        private static bool LinkConduitEnd(Document doc, Conduit conduit, XYZ pt, Connector target,
            WorksetId wsId, string comment, out string why)
        {
            // why stays empty on success and otherwise holds the reason the final report shows.
            why = "";
            try
            {
                if (conduit == null || target == null) { why = "missing connector"; return false; }
                // Surface connectors are refused here; both callers report them as needing a
                // manual link.
                if (Util.IsMainSurfaceConn(target)) { why = "Surface connector, link manually"; return false; }

                // The conduit connector closest to the given point is the one at the end meant to
                // join the target.
                Connector coC = Util.GetConnectors(conduit).OrderBy(c => Util.Dist(c.Origin, pt)).FirstOrDefault();
                if (coC == null) { why = "conduit has no connector"; return false; }

                bool already = false;
                try { already = coC.IsConnectedTo(target); } catch { }
                // Already joined counts as success, so calling this twice on the same pair does no
                // harm.
                if (already) return true;

                bool occupied = false;
                try { occupied = target.IsConnected; } catch { }

                // a used connector only takes another link when it is a surface connector
                bool surfaceConn = false;
                try { surfaceConn = target.ConnectorType == ConnectorType.MasterSurface; } catch { }
                // A connector in use takes no second link unless it is a surface connector.
                if (occupied && !surfaceConn) { why = "element connector is already used"; return false; }

                double gapMm = Util.Dist(coC.Origin, target.Origin) * 304.8;
                // The conduit end must sit within 5 mm of the connector; farther ends are reported
                // with their distance in millimetres.
                if (gapMm > 5.0) { why = $"conduit end is {gapMm:0} mm away from the connector"; return false; }

                bool onPipe = false;
                try { onPipe = target.Owner is MEPCurve; } catch { }
                // On a pipe or conduit an elbow is tried first; when it attaches the end, that is
                // success.
                if (onPipe)
                {
                    // an existing conduit: try an elbow fitting first
                    try
                    {
                        FamilyInstance fi = doc.Create.NewElbowFitting(coC, target);
                        if (wsId != null) Util.SetWorkset(fi, wsId);
                        if (comment != null) Util.SetComment(fi, comment);
                    }
                    catch { }

                    try
                    {
                        if (coC.IsConnected) return true;   // the fitting already attached it
                    }
                    catch { }
                }

                // The direct link; its error text is kept as the reason in case the fitting below
                // fails too.
                try { coC.ConnectTo(target); } catch (Exception e1) { why = e1.Message; }

                // Linking may have thrown yet still joined the two, so the state is read again.
                try { if (coC.IsConnectedTo(target)) return true; } catch { }

                try
                {
                    // Last attempt: a transition fitting, the fitting used between differing
                    // sizes; success only when the conduit end ends up connected.
                    FamilyInstance fi = doc.Create.NewTransitionFitting(coC, target);
                    if (wsId != null) Util.SetWorkset(fi, wsId);
                    if (comment != null) Util.SetComment(fi, comment);
                    try { if (coC.IsConnected) return true; } catch { }
                }
                catch { }

                // The generic reason is used only when no step left an error message of its own.
                if (why == "") why = "Revit refused the connection (system / size / direction mismatch)";
                return false;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Places an elbow where two conduits meet at pt; the styleName value is written as the
        /// fitting's comment. Every failure is swallowed, so a missing elbow leaves two plain ends.
        /// </summary>
        private static void TryElbow(Document doc, Conduit c1, Conduit c2, XYZ pt, WorksetId wsId = null, string styleName = null)
        {
            try
            {
                var cons1 = Util.GetConnectors(c1).ToList();
                var cons2 = Util.GetConnectors(c2).ToList();

                Connector closest1 = cons1.OrderBy(c => Util.Dist(c.Origin, pt)).FirstOrDefault();
                Connector closest2 = cons2.OrderBy(c => Util.Dist(c.Origin, pt)).FirstOrDefault();
                if (closest1 == null || closest2 == null) return;

                // Each nearest connector must be within 100 mm of the corner, so a corner dropped
                // by path cleaning gets no elbow.
                if (Util.Dist(closest1.Origin, pt) > 100.0 / 304.8 ||
                    Util.Dist(closest2.Origin, pt) > 100.0 / 304.8)
                    return;

                bool free1 = false, free2 = false;
                try { free1 = !closest1.IsConnected; } catch { free1 = true; }
                try { free2 = !closest2.IsConnected; } catch { free2 = true; }
                // A connector that throws when read counts as free; an elbow is tried only when
                // both ends are free.
                if (!free1 || !free2) return;

                try
                {
                    FamilyInstance elbow = doc.Create.NewElbowFitting(closest1, closest2);
                    if (wsId != null) Util.SetWorkset(elbow, wsId);
                    if (styleName != null) Util.SetComment(elbow, styleName);
                }
                catch { }
            }
            catch { }
        }

        // a new piece shorter than this, sitting between a conduit and a fitting, is a stub to absorb
        private const double STUB_MAX_MM = 50.0;

        // removes short stubs: the neighbouring conduit is stretched to the stub's fitting and joined to it
        private static void AbsorbShortStubs(Document doc, List<Conduit> created)
        {
            // Works on a copy of the list because a stub that is deleted stays in the list; the
            // IsValidObject check below skips it on later passes.
            if (created == null) return;
            foreach (var stub in created.ToList())
            {
                SubTransaction stx = null;
                try
                {
                    if (stub == null || !stub.IsValidObject) continue;
                    LocationCurve stubLoc = stub.Location as LocationCurve;
                    if (stubLoc == null || !(stubLoc.Curve is Line)) continue;
                    // Only straight pieces shorter than 50 mm are stubs; 30 mm qualifies, 60 mm
                    // does not.
                    if (stubLoc.Curve.Length * 304.8 >= STUB_MAX_MM) continue;

                    // one end joined to a conduit, the other to a conduit fitting
                    Connector free = null, tipped = null, elbowC = null, fitCon = null;
                    // For each neighbour found, a conduit fills free/tipped and a conduit fitting
                    // fills elbowC/fitCon; with several of one kind the last one found is kept.
                    foreach (Connector c in Util.GetConnectors(stub).ToList())
                    {
                        foreach (Connector referred in c.AllRefs)
                        {
                            if (referred.Owner == null || referred.Owner.Id == stub.Id) continue;
                            if (referred.Owner is Conduit) { free = c; tipped = referred; }
                            else if (referred.Owner is FamilyInstance && referred.Owner.Category != null
                                     && Util.EidVal(referred.Owner.Category.Id) == (long)BuiltInCategory.OST_ConduitFitting)
                            { elbowC = c; fitCon = referred; }
                        }
                    }
                    // A stub needs both a conduit neighbour and a conduit fitting neighbour,
                    // otherwise it is left as it is.
                    if (free == null || elbowC == null) continue;
                    Conduit other = tipped.Owner as Conduit;
                    if (other == null) continue;
                    LocationCurve otherLoc = other.Location as LocationCurve;
                    Line oL = otherLoc != null ? otherLoc.Curve as Line : null;
                    if (oL == null) continue;

                    // the fitting must lie on the neighbour's line and face along it
                    XYZ oP0 = oL.GetEndPoint(0), oP1 = oL.GetEndPoint(1);
                    XYZ oDir = oL.Direction;
                    XYZ toFit = fitCon.Origin - oP0;
                    // The fitting's connector must lie within 1 mm of the neighbour's line and
                    // face along it, so stretching the neighbour reaches it without a bend.
                    if ((toFit - oDir * toFit.DotProduct(oDir)).GetLength() * 304.8 > 1.0) continue;
                    if (Math.Abs(fitCon.CoordinateSystem.BasisZ.DotProduct(oDir)) < 0.999) continue;

                    // the neighbour's end at the stub moves to the fitting
                    Line rem = Util.Dist(oP0, tipped.Origin) <= Util.Dist(oP1, tipped.Origin)
                        ? Line.CreateBound(fitCon.Origin, oP1) : Line.CreateBound(oP0, fitCon.Origin);
                    // Lengths below 10 mm are not drawn; such a stub is kept.
                    if (rem.Length * 304.8 < 10.0) continue;

                    stx = new SubTransaction(doc);
                    // Unjoin, delete, move and rejoin are one sub-transaction, so a failed rejoin
                    // rolls back and the stub returns.
                    stx.Start();
                    free.DisconnectFrom(tipped);
                    elbowC.DisconnectFrom(fitCon);
                    doc.Delete(stub.Id);
                    otherLoc.Curve = rem;
                    // After the move, the neighbour's connector nearest the fitting is the one to
                    // join to it.
                    Connector otherFit = Util.GetConnectors(other).OrderBy(c => Util.Dist(c.Origin, fitCon.Origin)).FirstOrDefault();
                    if (otherFit == null) throw new Exception("neighbour has no connector");
                    if (!otherFit.IsConnected) otherFit.ConnectTo(fitCon);
                    if (!otherFit.IsConnectedTo(fitCon)) throw new Exception("could not reconnect");  // -> rolls back
                    stx.Commit();
                    stx = null;
                }
                catch
                {
                    // Rollback only when the sub-transaction started; the loop then goes on with
                    // the next piece.
                    try { if (stx != null && stx.HasStarted()) stx.RollBack(); } catch { }
                }
            }
        }

        /// <summary>
        /// Every conduit type in the document, each id once, with a name and a fittings tag; with
        /// none found, the type of the first placed conduit that has a valid type is used instead.
        /// </summary>
        private static List<ConduitTypeProxy> LoadConduitTypes(Document doc)
        {
            var types = new List<ConduitTypeProxy>();
            HashSet<long> seenIds = new HashSet<long>();

            try
            {
                var collector = new FilteredElementCollector(doc).OfClass(typeof(ConduitType));
                foreach (ConduitType ct in collector.ToElements())
                {
                    // The id set keeps a type out of the list a second time.
                    if (seenIds.Add(Util.EidVal(ct.Id)))
                    {
                        string name = null;
                        // The name is tried from the type, then from its name parameter, and
                        // finally defaults to "Conduit Type".
                        try { name = ct.Name; } catch { }
                        if (string.IsNullOrEmpty(name))
                        {
                            try { name = ct.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
                        }
                        if (string.IsNullOrEmpty(name)) name = "Conduit Type";
                        types.Add(new ConduitTypeProxy(name, ct.Id) { HasFittings = TypeHasFittings(doc, ct.Id) });
                    }
                }
            }
            catch { }

            if (!types.Any())
            {
                try
                {
                    var cc = new FilteredElementCollector(doc).OfClass(typeof(Conduit));
                    foreach (var elem in cc.ToElements())
                    {
                        ElementId typeId = ((Conduit)elem).GetTypeId();
                        if (typeId == ElementId.InvalidElementId) continue;
                        if (seenIds.Add(Util.EidVal(typeId)))
                        {
                            Element ctype = doc.GetElement(typeId);
                            if (ctype != null)
                            {
                                string name = null;
                                try { name = ctype.Name; } catch { }
                                if (string.IsNullOrEmpty(name)) name = "Conduit Type";
                                types.Add(new ConduitTypeProxy(name, typeId) { HasFittings = TypeHasFittings(doc, typeId) });
                                // Stops after the first type found this way, so this fallback
                                // yields at most one entry.
                                break;
                            }
                        }
                    }
                }
                catch { }
            }
            return types;
        }

        // whether the conduit type comes with fittings: from its family name ('with' / 'without'),
        // else from its elbow routing rules; null = unknown
        private static bool? TypeHasFittings(Document doc, ElementId typeId)
        {
            try
            {
                MEPCurveType mt = doc.GetElement(typeId) as MEPCurveType;
                if (mt == null) return null;
                string fn = null;
                try { fn = mt.FamilyName; } catch { }
                if (string.IsNullOrEmpty(fn)) { try { fn = mt.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString(); } catch { } }
                if (!string.IsNullOrEmpty(fn))
                {
                    string fl = fn.ToLowerInvariant();
                    // The order matters: "without" holds the text "with", so checking "with" first
                    // would mark a type without fittings as having them.
                    if (fl.Contains("without")) return false;   // checked FIRST: '...without fittings' contains 'with'
                    if (fl.Contains("with")) return true;       // '...with fittings'
                }
                // a family name saying nothing: elbow rules mean fittings
                RoutingPreferenceManager rm = null;
                try { rm = mt.RoutingPreferenceManager; } catch { }
                if (rm == null) return null;   // no rules: unknown
                // Elbow rules count as having fittings; no elbow rules give null, never false.
                try { return rm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows) > 0 ? true : (bool?)null; }
                catch { return null; }
            }
            catch { return null; }
        }

        /// <summary>
        /// One combo entry: the type's display name, its id and the fittings flag (null when
        /// unknown) that picks the combo tag.
        /// </summary>
        public class ConduitTypeProxy
        {
            public string Name;
            public ElementId Id;
            public bool? HasFittings;

            public ConduitTypeProxy(string name, ElementId id)
            {
                Name = name;
                Id = id;
            }
        }

        /// <summary>
        /// Modeless settings window: every control starts from the saved settings, and START hands
        /// the choices to the handler and hides the window.
        /// </summary>
        public class ConnectDialog : Window
        {
            private static readonly SolidColorBrush BG = Util.Rgb(24, 24, 27);
            private static readonly SolidColorBrush SECT = Util.Rgb(42, 42, 48);
            private static readonly SolidColorBrush ACCENT = Util.Rgb(255, 200, 0);
            private static readonly SolidColorBrush TEXT = Util.Rgb(230, 230, 235);
            private static readonly SolidColorBrush GREEN = Util.Rgb(52, 211, 100);
            private static readonly SolidColorBrush DIM = Util.Rgb(140, 140, 152);
            private static readonly SolidColorBrush BLUE = Util.Rgb(80, 160, 255);
            private static readonly SolidColorBrush ORANGE = Util.Rgb(255, 140, 40);

            private readonly List<ConduitTypeProxy> _types;
            private readonly List<WorksetId> _wsIds;
            private RadioButton _rbCond;
            private RadioButton _rbElem;
            private RadioButton _rbHV;
            private RadioButton _rbVH;
            private RadioButton _rbU;
            private RadioButton _rbLUL;
            private CheckBox _chkPick;
            private ComboBox _cbType;
            private ComboBox _cbDiam;
            private ComboBox _cbWorkset;
            private Border _hdrType;
            private Border _hdrDiam;
            private Border _hdrWorkset;
            private StackPanel _spVH;
            private StackPanel _spUH;
            private TextBox _tbUH;
            private CheckBox _chkReal;
            private Border _hdrManual;
            private CheckBox _chkManual;
            private readonly ExternalEvent _connectEvent;
            private readonly ConnectExecuteHandler _connectHandler;

            public string OpMode { get; private set; }
            public string RouteMode { get; private set; }
            public int ConduitTypeIndex { get; private set; }
            public WorksetId SelectedWorksetId { get; private set; }
            /// <summary>
            /// Default 2 matches the dialog's 25 mm entry when no diameter was saved.
            /// </summary>
            public int DiamIndex { get; private set; } = 2;

            public ConnectDialog(List<ConduitTypeProxy> types, Dictionary<string, string> cfg, List<string> wsNames,
                List<WorksetId> wsIds, ExternalEvent connectEvent, ConnectExecuteHandler connectHandler)
            {
                _types = types;
                _wsIds = wsIds;
                _connectEvent = connectEvent;
                _connectHandler = connectHandler;

                Title = "CONNECT TO ELEMENT";
                Width = 400;
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
                // Manual placement with Left and Top puts the window at a fixed screen position.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = 160;
                Top = 160;
                Background = BG;
                // The dark combo resources cover the three combo boxes below, whose items also get
                // the dark item style.
                Resources.MergedDictionaries.Add(Util.DarkComboResourceDict());

                var root = new StackPanel();
                root.Children.Add(Util.DrabebexLogoBar(true));
                Content = root;
                // Enter and Space anywhere in the window start the run, as the tip text says.
                KeyDown += OnKey;

                // operation
                SectionHeader(root, "OPERATION");
                var spOp = new StackPanel { Margin = new Thickness(14, 6, 14, 2) };
                // With no saved operation the window opens in conduit mode.
                string op = cfg.TryGetValue("op", out string opVal) ? opVal : "cond";
                _rbCond = RB(spOp, "●  Conduit → Element   (extend existing conduit)", "op", ORANGE, op == "cond");
                _rbElem = RB(spOp, "●  Element → Element   (draw new conduit)", "op", BLUE, op == "elem");
                root.Children.Add(spOp);
                // Switching operation shows or hides the element-only controls.
                _rbCond.Checked += (s, e) => UpdateVisibility();
                _rbElem.Checked += (s, e) => UpdateVisibility();

                // routing mode
                SectionHeader(root, "ROUTING MODE");
                var spRt = new StackPanel { Margin = new Thickness(14, 6, 14, 2) };
                string rt = cfg.TryGetValue("route", out string rtVal) ? rtVal : "hv";
                // H → V is the catch-all choice: it is checked for any saved route other than vh,
                // u and lul, including str and pick.
                _rbHV = RB(spRt, "H → V   (Horizontal first + Elbow)", "rt", ACCENT, rt != "vh" && rt != "u" && rt != "lul");
                // V → H sits in its own panel so UpdateVisibility can hide it in conduit mode; the
                // shared group name still makes it exclusive with the other route buttons.
                _spVH = new StackPanel();
                _rbVH = RB(_spVH, "V → H   (Vertical first + Elbow)", "rt", ACCENT, rt == "vh");
                spRt.Children.Add(_spVH);
                _rbU = RB(spRt, "U   (Up / Down to a height + Elbows)", "rt", ACCENT, rt == "u");
                _spUH = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 2, 0, 4) };
                _spUH.Children.Add(new TextBlock
                {
                    Text = "Run height (mm above level):",
                    FontSize = 11,
                    Foreground = TEXT,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                });
                _tbUH = new TextBox
                {
                    Width = 70,
                    FontSize = 11,
                    Background = SECT,
                    Foreground = TEXT,
                    CaretBrush = TEXT,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(3, 2, 3, 2),
                    Text = cfg.TryGetValue("u_height", out string uhVal) ? uhVal : "2500"
                };
                _spUH.Children.Add(_tbUH);
                spRt.Children.Add(_spUH);
                _rbLUL = RB(spRt, "L U L   (U, middle part: pick its place)", "rt", ACCENT, rt == "lul");
                _chkPick = new CheckBox
                {
                    Content = "P   (Click a point: sets direction + bend)",
                    FontSize = 11.5,
                    Foreground = ACCENT,
                    Margin = new Thickness(0, 8, 0, 2),
                    IsChecked = (cfg.TryGetValue("p_dir", out string pdVal) && pdVal == "1") || rt == "pick"
                };
                spRt.Children.Add(_chkPick);
                _rbHV.Checked += (s, e) => UpdateVisibility();
                _rbVH.Checked += (s, e) => UpdateVisibility();
                _rbU.Checked += (s, e) => UpdateVisibility();
                _rbLUL.Checked += (s, e) => UpdateVisibility();
                root.Children.Add(spRt);

                // conduit type
                _hdrType = SectionHeader(root, "CONDUIT TYPE");
                _cbType = new ComboBox
                {
                    Margin = new Thickness(14, 6, 14, 0),
                    Height = 30,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    Background = SECT,
                    Foreground = TEXT,
                    BorderThickness = new Thickness(0)
                };
                _cbType.ItemContainerStyle = Util.DarkComboItemStyle(SECT, TEXT);
                foreach (ConduitTypeProxy t in types)
                {
                    // The tag shows whether the type has fittings; unknown types get no tag.
                    string tag = t.HasFittings == true ? "[WITH fittings]  "
                               : t.HasFittings == false ? "[NO fittings]  " : "";
                    _cbType.Items.Add(tag + t.Name);
                }
                int.TryParse(cfg.TryGetValue("ct_idx", out string ctVal) ? ctVal : "0", out int ctSel);
                // Clamped to the last entry when the saved index is past the end; Math.Max keeps
                // it at 0 when the list is empty.
                _cbType.SelectedIndex = Math.Min(ctSel, Math.Max(0, _cbType.Items.Count - 1));
                root.Children.Add(_cbType);

                // diameter
                _hdrDiam = SectionHeader(root, "DIAMETER (mm)");
                _cbDiam = new ComboBox
                {
                    Margin = new Thickness(14, 6, 14, 0),
                    Height = 30,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    Background = SECT,
                    Foreground = TEXT,
                    BorderThickness = new Thickness(0)
                };
                _cbDiam.ItemContainerStyle = Util.DarkComboItemStyle(SECT, TEXT);
                // Same nine sizes, in the same order, as DiamsMm.
                foreach (string d in new[] { "16 mm", "20 mm", "25 mm", "32 mm", "40 mm", "50 mm", "63 mm", "75 mm", "100 mm" })
                    _cbDiam.Items.Add(d);
                int.TryParse(cfg.TryGetValue("diam_idx", out string diamVal) ? diamVal : "2", out int diamSel);
                // A saved index beyond the list is clamped to the last size.
                _cbDiam.SelectedIndex = Math.Min(diamSel, _cbDiam.Items.Count - 1);
                root.Children.Add(_cbDiam);

                // workset
                _hdrWorkset = SectionHeader(root, "WORKSET");
                _cbWorkset = new ComboBox
                {
                    Margin = new Thickness(14, 6, 14, 0),
                    Height = 30,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    Background = SECT,
                    Foreground = TEXT,
                    BorderThickness = new Thickness(0)
                };
                _cbWorkset.ItemContainerStyle = Util.DarkComboItemStyle(SECT, TEXT);
                foreach (string n in wsNames)
                    _cbWorkset.Items.Add(n);
                string wsSaved = cfg.TryGetValue("ws_name", out string wsVal) ? wsVal : null;
                int wsSel = wsSaved != null ? wsNames.IndexOf(wsSaved) : -1;
                // A saved workset name not found in this project falls back to the first workset;
                // with no worksets it sets index 0 on an empty box.
                _cbWorkset.SelectedIndex = wsSel >= 0 ? wsSel : 0;
                root.Children.Add(_cbWorkset);

                // connect type
                SectionHeader(root, "CONNECT TYPE");
                _chkReal = new CheckBox
                {
                    Content = "Real connect  (link to the connector / edit family)",
                    FontSize = 11.5,
                    Foreground = TEXT,
                    Margin = new Thickness(14, 8, 14, 0),
                    IsChecked = cfg.TryGetValue("real_conn", out string rcVal) && rcVal == "1"
                };
                root.Children.Add(_chkReal);
                root.Children.Add(new TextBlock
                {
                    Text = "Unchecked = SURFACE ONLY: nothing is linked to the element and the family is not changed - the conduit just ends on the connector / surface point. Checked = the family is edited + reloaded if needed, then linked for real.",
                    FontSize = 10,
                    Foreground = DIM,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 4, 14, 0)
                });

                // connector points
                _hdrManual = SectionHeader(root, "CONNECTOR POINTS");
                _chkManual = new CheckBox
                {
                    Content = "Choose connector points manually  (helper window)",
                    FontSize = 11.5,
                    Foreground = TEXT,
                    Margin = new Thickness(14, 8, 14, 2),
                    IsChecked = cfg.TryGetValue("manual_conn", out string mcVal) && mcVal == "1"
                };
                root.Children.Add(_chkManual);

                // RealConnect follows the saved box right away; OnStart reads it again on every
                // START.
                RealConnect = _chkReal.IsChecked == true;
                // Sets the starting visibility for the saved operation and route.
                UpdateVisibility();

                // buttons
                var spBtn = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 16, 14, 6) };
                var btnStart = new Button
                {
                    Content = "▶  START   (Enter)",
                    Height = 42,
                    Width = 262,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Background = GREEN,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(0, 0, 8, 0),
                    BorderThickness = new Thickness(0)
                };
                btnStart.Click += OnStart;
                RoundIt(btnStart, 10);
                spBtn.Children.Add(btnStart);
                var btnClose = new Button
                {
                    Content = "✕  Close",
                    Height = 42,
                    Width = 100,
                    FontSize = 12,
                    Background = SECT,
                    Foreground = TEXT,
                    BorderThickness = new Thickness(0)
                };
                btnClose.Click += (s, e) => Close();
                RoundIt(btnClose, 10);
                spBtn.Children.Add(btnClose);
                root.Children.Add(spBtn);
                root.Children.Add(new TextBlock
                {
                    Text = "Tip: Press Enter or Space to START.",
                    FontSize = 10,
                    Foreground = DIM,
                    Margin = new Thickness(14, 2, 14, 12)
                });
            }

            private void UpdateVisibility()
            {
                // Type, diameter, workset and V → H are shown only in element mode; conduit mode
                // takes them from the picked conduit.
                Visibility elemOnly = _rbElem.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                _hdrType.Visibility = elemOnly;
                _cbType.Visibility = elemOnly;
                _hdrDiam.Visibility = elemOnly;
                _cbDiam.Visibility = elemOnly;
                _hdrWorkset.Visibility = elemOnly;
                _cbWorkset.Visibility = elemOnly;
                // The connector-points header and box are visible in both modes.
                if (_hdrManual != null && _chkManual != null)
                {
                    _hdrManual.Visibility = Visibility.Visible;
                    _chkManual.Visibility = Visibility.Visible;
                }
                _spVH.Visibility = elemOnly;
                if (_spUH != null)
                {
                    // The run height row appears only with U or L U L checked.
                    bool uMode = (_rbU != null && _rbU.IsChecked == true) || (_rbLUL != null && _rbLUL.IsChecked == true);
                    _spUH.Visibility = uMode ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            private void OnKey(object s, KeyEventArgs e)
            {
                // s is passed along so OnStart runs the same way as a click.
                if (e.Key == Key.Enter || e.Key == Key.Space)
                    OnStart(s, null);
            }

            private void OnStart(object s, RoutedEventArgs e)
            {
                OpMode = _rbElem.IsChecked == true ? "el_to_el" : "conduit_to_el";
                // The dialog produces only lul, u, yx or xy; RunConnect's straight and pick values
                // never come from here.
                RouteMode = _rbLUL.IsChecked == true ? "lul"
                          : _rbU.IsChecked == true ? "u"
                          : _rbVH.IsChecked == true ? "yx" : "xy";
                PickDirection = _chkPick != null && _chkPick.IsChecked == true;
                // The height is read only for U and L U L; other routes keep the last stored
                // value.
                if (RouteMode == "u" || RouteMode == "lul")
                {
                    // A comma is taken as the decimal mark, so "2500,5" and "2500.5" both give
                    // 2500.5 mm.
                    if (!double.TryParse((_tbUH.Text ?? "").Trim().Replace(',', '.'),
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                            out double heightMm))
                    {
                        DrabebexMsg.Box("Enter a valid run height in mm (e.g. 2500).", "DRABEBEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // On a bad height the window stays open and no run is queued.
                        return;
                    }
                    UHeightMm = heightMm;
                }
                ManualPick = _chkManual != null && _chkManual.IsChecked == true;
                RealConnect = _chkReal != null && _chkReal.IsChecked == true;
                ConduitTypeIndex = _cbType.SelectedIndex;
                DiamIndex = _cbDiam.SelectedIndex;
                int wsSel = _cbWorkset.SelectedIndex;
                // An index outside the workset list, as in a project without worksharing, gives no
                // workset id.
                SelectedWorksetId = wsSel >= 0 && wsSel < _wsIds.Count ? _wsIds[wsSel] : null;
                if (_connectHandler != null && _connectEvent != null)
                {
                    // The handler receives this run's mode, route and indices before the event is
                    // raised; the static fields set above carry the rest.
                    _connectHandler.SetPending(OpMode, RouteMode, ConduitTypeIndex, DiamIndex, SelectedWorksetId);
                    _connectEvent.Raise();
                }
                // Hide, not Close, keeps the window object alive for the handler that holds it.
                Hide();
            }

            /// <summary>
            /// Adds a small accent bar and caption to the panel; the Border is returned so callers
            /// can hide the whole header.
            /// </summary>
            private static Border SectionHeader(StackPanel p, string text)
            {
                var hdr = new Border { Background = Brushes.Transparent, Margin = new Thickness(14, 14, 14, 0) };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new Border
                {
                    Width = 3,
                    Height = 12,
                    CornerRadius = new CornerRadius(2),
                    Background = Util.Rgb(255, 200, 0),
                    Margin = new Thickness(0, 0, 8, 0)
                });
                row.Children.Add(new TextBlock
                {
                    Text = text,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Util.Rgb(150, 150, 162),
                    VerticalAlignment = VerticalAlignment.Center
                });
                hdr.Child = row;
                p.Children.Add(hdr);
                return hdr;
            }

            /// <summary>
            /// Radio buttons sharing a GroupName are exclusive across panels, which keeps V → H in
            /// the route group.
            /// </summary>
            private static RadioButton RB(Panel p, string text, string group, SolidColorBrush fg, bool check = false)
            {
                var rb = new RadioButton
                {
                    Content = text,
                    FontSize = 11.5,
                    GroupName = group,
                    IsChecked = check,
                    Foreground = fg,
                    Margin = new Thickness(0, 4, 0, 4)
                };
                p.Children.Add(rb);
                return rb;
            }

            /// <summary>
            /// Replaces the button template with a rounded Border whose colour is bound to the
            /// button's Background; hovering dims it to 85 % opacity.
            /// </summary>
            private static void RoundIt(Button b, double radius)
            {
                var tpl = new ControlTemplate(typeof(Button));
                var bd = new FrameworkElementFactory(typeof(Border)) { Name = "bd" };
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
                bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                var cp = new FrameworkElementFactory(typeof(ContentPresenter));
                cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(cp);
                tpl.VisualTree = bd;
                var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                // The setter targets the Border by its name "bd" inside the template.
                hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
                tpl.Triggers.Add(hover);
                b.Template = tpl;
                b.Cursor = Cursors.Hand;
            }
        }
    }
}
