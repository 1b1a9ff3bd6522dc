/*
 * Finds clashing element pairs between two lists by walking every A×B combination in short time
 * slices. A WPF DispatcherTimer repeatedly raises a Revit ExternalEvent, and its handler calls
 * Tick on the Revit API thread. Each tick resumes from the saved _i/_j cursor and skips pairs that
 * were already tested or whose cached bounding boxes don't overlap. Only then does it fetch cached
 * solids and run a boolean intersection. When the cursor passes the last A element or the user
 * cancels, Finish stops the timer. FinishCore then colours clashing host elements red in a
 * transaction and reports results through the re-run callback, a message or a new results window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    // ── Batched clash-detection runner ─────────────────────────────────────
    public class ClashDetectionRunner
    {
        /// <summary>
        /// Minimum intersection volume, in Revit's internal cubic feet, for a boolean result to
        /// count as a clash, so near-zero slivers are not reported.
        /// </summary>
        const double VOL_TOL_CFT = 1e-06;
        /// <summary>
        /// Upper bound on work per Tick; elapsed time is only checked between A×B cells, so one
        /// slow boolean can push a single tick past it.
        /// </summary>
        const int    MAX_MS_PER_TICK = 60;
        /// <summary>
        /// Solid pairs above this go to SkippedComplexPairs instead of being intersected; for
        /// example, 3500 + 2600 = 6100 faces is skipped.
        /// </summary>
        const int    MAX_COMBINED_FACES = 6000;
        // Sum of face counts of both solids being booleaned.

        // Skip any solid for which IsLikelyPathologicalSolid fires.
        // Face cap of 40 excludes components with many revolved, ruled or Hermite faces.
        const int MAX_CURVED_FACES = 40;

        // ── Geometry safety ────────────────────────────────────────────────
        static bool IsLikelyPathologicalSolid(Solid s)
        {
            // Null is not treated as pathological; it passes through to the boolean attempt.
            if (s == null) return false;
            // Any exception while reading faces or edges makes the catch return true, so
            // unreadable solids are skipped as well.
            try
            {
                int curvedCount = 0;
                foreach (Face f in s.Faces)
                {
                    // Counts only these three face kinds and returns as soon as the 41st is seen,
                    // without scanning the rest.
                    if (f is RevolvedFace || f is RuledFace || f is HermiteFace)
                    {
                        curvedCount++;
                        if (curvedCount > MAX_CURVED_FACES) return true;
                    }
                }
                // A single edge whose curve is an ellipse, Hermite spline or NURBS spline flags
                // the whole solid, whatever its face count.
                foreach (Edge e in s.Edges)
                {
                    Curve c = e.AsCurve();
                    if (c is Ellipse || c is HermiteSpline || c is NurbSpline) return true;
                }
                return false;
            }
            catch { return true; }
        }

        static bool TryIntersectSafely(Solid sA, Solid sB, out Solid result)
        {
            result = null;
            // Returns false when a solid is skipped as pathological or when the boolean throws,
            // so the caller records the pair as "skipped" rather than "no clash".
            if (IsLikelyPathologicalSolid(sA) || IsLikelyPathologicalSolid(sB)) return false;
            try
            {
                // The caller still checks result for null and for volume, so a successful call
                // with an empty intersection counts as no clash.
                result = BooleanOperationsUtils.ExecuteBooleanOperation(sA, sB, BooleanOperationsType.Intersect);
            }
            catch { result = null; return false; }
            return true;
        }

        // ── Diagnostic log ────────────────────────────────────────────────
        static readonly object _logLock = new object();
        /// <summary>
        /// Appends one timestamped line per call under a lock so concurrent callers don't
        /// interleave lines; IO failures are swallowed so logging never interrupts detection.
        /// </summary>
        internal static void Log(string msg)
        {
            try { lock (_logLock) { System.IO.Directory.CreateDirectory(@"C:\ProgramData\DRABEBEX"); System.IO.File.AppendAllText(@"C:\ProgramData\DRABEBEX\clash_debug.log", $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}\r\n"); } } catch { }
        }

        // ── Constructor ────────────────────────────────────────────────────
        // Captures all data, seeds runner state, stores preCreatedEvent + tickHandler,
        // shows progress window, and starts the DispatcherTimer that raises the external event.
        public ClashDetectionRunner(UIApplication uiApp, Document doc, View view, bool wholeProject,
            List<ClashElementRef> elemsA, List<ClashElementRef> elemsB,
            Action<List<ClashInfo>, View, bool> onFinished = null,
            ExternalEvent preCreatedEvent = null, ClashTickEventHandler tickHandler = null)
        {
            Log($"Runner ctor start. nA={elemsA.Count} nB={elemsB.Count} isRerun={onFinished != null}");
            _uiApp       = uiApp;
            _doc         = doc;
            _view        = view;
            _wholeProject = wholeProject;
            _elemsA      = elemsA;
            _elemsB      = elemsB;
            _nA          = elemsA.Count;
            _nB          = elemsB.Count;

            // Union of both lists, used for bounding-box precomputation, override clearing and the
            // count in the no-clash message; the same reference in both lists is held once.
            _allRefs = new HashSet<ClashElementRef>();
            foreach (ClashElementRef r in elemsA) _allRefs.Add(r);
            foreach (ClashElementRef r in elemsB) _allRefs.Add(r);
            // Passed on to every result consumer, including the empty-result callbacks.
            _hasLinks = _allRefs.Any(r => r.IsLink);

            _onFinished = onFinished;

            // Bbox prescreen cache
            _bboxCache = new Dictionary<int, BoundingBoxXYZ>();
            foreach (ClashElementRef r in _allRefs)
            {
                // A failed lookup stores null, which the prescreen in Tick treats as no overlap,
                // so that element never clashes.
                try
                {
                    // get_BoundingBox(null) gives the model box in the element's own document;
                    // linked boxes are mapped into host coordinates so both sides of a pair
                    // compare in one space.
                    BoundingBoxXYZ raw = r.Elem.get_BoundingBox(null);
                    _bboxCache[r.Uid] = r.IsLink ? ClashDetectionCommand.TransformBBox(raw, r.XForm) : raw;
                }
                catch { _bboxCache[r.Uid] = null; }
            }

            // Geometry options
            _opts = new Options
            {
                ComputeReferences       = false,
                DetailLevel             = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            _solidCache  = new Dictionary<int, List<Solid>>();
            // Holds each unordered Uid pair once tested, so (a,b) and a later (b,a) are
            // intersected only once.
            _testedPairs = new HashSet<(int, int)>();
            _clashRefs   = new HashSet<ClashElementRef>();
            _clashPairs  = new List<Tuple<ClashElementRef, ClashElementRef>>();

            // Progress window
            _progress = new ClashProgressWindow(_nA);
            // Parents the progress window to Revit's main window when a handle exists.
            IntPtr hwnd = uiApp.MainWindowHandle;
            if (hwnd != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(_progress).Owner = hwnd;
            // Cancel only sets a flag; Tick reads it on its next entry and finishes without
            // results.
            _progress.CancelRequested += () => { _cancelled = true; };
            _progress.Show();

            // Use pre-created event + handler when provided by Execute(),
            // otherwise create a new pair.
            if (preCreatedEvent != null && tickHandler != null)
            {
                // Reuses the caller's event and repoints its handler at this runner, so Execute
                // drives this instance's Tick.
                _extEvent           = preCreatedEvent;
                tickHandler.ActiveRunner = this;
                _storedTickHandler  = tickHandler;
                Log("Using pre-created ExternalEvent from Execute().");
            }
            else
            {
                // Otherwise a fresh handler bound to this runner and a new event are created.
                var th = new ClashTickEventHandler(this);
                _storedTickHandler = th;
                _extEvent          = ExternalEvent.Create(th);
            }

            Log($"ExternalEvent status: {(_extEvent == null ? "NULL" : "OK")}");

            // Each 30 ms timer tick calls Raise; Revit later invokes the handler's Execute, which
            // runs one Tick slice.
            _driver = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(30)
            };

            int raiseAttempts = 0;
            _driver.Tick += (s, e) =>
            {
                // Logs attempts 1 to 5 and then every 100th (100, 200, …) to bound log size.
                raiseAttempts++;
                try
                {
                    var result = _extEvent.Raise();
                    if (raiseAttempts <= 5 || raiseAttempts % 100 == 0)
                        Log($"Raise() attempt #{raiseAttempts} -> {result}");
                }
                catch (Exception ex) { Log($"Raise() threw: {ex.Message}"); }
            };
            // Runs until Finish or the Tick exception path stops it.
            _driver.Start();
            Log("Driver timer started.");
        }

        // ── Solid cache ────────────────────────────────────────────────────
        List<Solid> GetSolids(ClashElementRef r)
        {
            // Any cached list, even an empty one, is returned, so elements without solids are
            // queried only once.
            if (_solidCache.TryGetValue(r.Uid, out List<Solid> cached) && cached != null)
                return cached;

            var solids = new List<Solid>();
            try
            {
                GeometryElement ge = r.Elem.get_Geometry(_opts);
                // Geometry failures leave the list empty, which Tick treats as no clash for that
                // element.
                if (ge != null) ClashDetectionCommand.CollectSolidsRecursive(ge, solids);
            }
            catch { }

            List<Solid> transformed;
            // Linked solids are copied into host coordinates via XForm; a solid whose transform
            // throws is dropped without failing the element.
            if (r.IsLink && solids.Count > 0)
            {
                transformed = new List<Solid>();
                foreach (Solid s in solids)
                    try { transformed.Add(SolidUtils.CreateTransformed(s, r.XForm)); } catch { }
            }
            else
            {
                transformed = solids;
            }

            _solidCache[r.Uid] = transformed;
            return transformed;
        }

        // ── Tick: process one time-slice ──────────────────────────────────
        internal void Tick(UIApplication app)   // called on Revit main thread
        {
            Log($"Tick() ENTERED. i={_i} j={_j} nA={_nA}");
            try
            {
                // Checked once per tick, so a cancel takes effect at the next Raise.
                if (_cancelled) { Finish(true); return; }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The stopwatch starts at zero, so each tick processes at least one cell before
                // the time check can stop it.
                while (sw.ElapsedMilliseconds < MAX_MS_PER_TICK)
                {
                    // The completion test precedes indexing, so with nA = 0 the first tick
                    // finishes at once.
                    if (_i >= _nA) { Finish(false); return; }   // complete

                    ClashElementRef elemA = _elemsA[_i];
                    ClashElementRef elemB = _elemsB[_j];

                    // Skips pairing an element with itself when the same reference sits in both
                    // lists.
                    if (!ReferenceEquals(elemA, elemB))
                    {
                        // Orders the Uids so (7, 3) and (3, 7) share the key (3, 7).
                        var key = elemA.Uid < elemB.Uid
                            ? (elemA.Uid, elemB.Uid)
                            : (elemB.Uid, elemA.Uid);
                        // Add returns false for a key already tested, which skips the whole test.
                        if (_testedPairs.Add(key))
                        {
                            // Bbox prescreen
                            BoundingBoxXYZ bbA, bbB;
                            bbA = _bboxCache.TryGetValue(elemA.Uid, out var _bA) ? _bA : null;
                            bbB = _bboxCache.TryGetValue(elemB.Uid, out var _bB) ? _bB : null;
                            // Comparisons are strict, so touching boxes count as overlapping:
                            // A.Max.X = 5 and B.Min.X = 5 still pass. A null box on either side
                            // means no overlap.
                            bool overlaps = bbA != null && bbB != null &&
                                !(bbA.Max.X < bbB.Min.X || bbA.Min.X > bbB.Max.X ||
                                  bbA.Max.Y < bbB.Min.Y || bbA.Min.Y > bbB.Max.Y ||
                                  bbA.Max.Z < bbB.Min.Z || bbA.Min.Z > bbB.Max.Z);

                            if (overlaps)
                            {
                                // Boolean intersect
                                var solidsA = GetSolids(elemA);
                                // B's solids are fetched only if A has any, avoiding geometry
                                // extraction when no intersection is possible.
                                if (solidsA.Count > 0)
                                {
                                    var solidsB = GetSolids(elemB);
                                    if (solidsB.Count > 0)
                                    {
                                        bool found = false;
                                        foreach (var sA in solidsA)
                                        {
                                            foreach (var sB in solidsB)
                                            {
                                                int combinedFaces;
                                                // A failed face count is taken as 0, so the pair is
                                                // not skipped for size.
                                                try { combinedFaces = sA.Faces.Size + sB.Faces.Size; }
                                                catch { combinedFaces = 0; }
                                                if (combinedFaces > MAX_COMBINED_FACES)
                                                {
                                                    // Each oversize or failed solid combination adds the
                                                    // element pair again, so a pair can appear several
                                                    // times, even if another combination later clashes.
                                                    SkippedComplexPairs.Add(Tuple.Create(elemA, elemB));
                                                    continue;
                                                }
                                                Solid interSolid;
                                                bool ok = TryIntersectSafely(sA, sB, out interSolid);
                                                if (!ok)
                                                {
                                                    Log($"Boolean op SKIPPED (pathological/curved geometry) — elA id={Util.EidVal(elemA.Elem.Id)} elB id={Util.EidVal(elemB.Elem.Id)}.");
                                                    SkippedComplexPairs.Add(Tuple.Create(elemA, elemB));
                                                    continue;
                                                }
                                                // The first combination above VOL_TOL_CFT ends both
                                                // loops, so an element pair is recorded at most
                                                // once.
                                                if (interSolid != null && interSolid.Volume > VOL_TOL_CFT)
                                                { found = true; break; }
                                            }
                                            if (found) break;
                                        }

                                        if (found)
                                        {
                                            // _clashRefs holds each clashing element once across
                                            // pairs, while _clashPairs keeps every pair.
                                            _clashRefs.Add(elemA);
                                            _clashRefs.Add(elemB);
                                            _clashPairs.Add(Tuple.Create(elemA, elemB));
                                            _clashPairCount++;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Advances the cursor row-major: with nB = 3, (0,2) moves to (1,0). The fields
                    // keep the position between ticks.
                    _j++;
                    if (_j >= _nB) { _i++; _j = 0; }
                }

                // Update progress window (back to UI thread)
                int snapI = _i;
                // Counters are copied into locals so the dispatcher callback shows this slice's
                // values even after the next tick changes the fields.
                int snapClashRefs = _clashRefs.Count;
                int snapPairs     = _clashPairCount;
                // Current element label
                string curLabel = null;
                // Labels the A element the next tick resumes from; no label once all are done.
                if (_i < _nA)
                {
                    try
                    {
                        Element el = _elemsA[_i].Elem;
                        curLabel = $"{el.Category?.Name} — {el.Name} (id {Util.EidVal(el.Id)})";
                    }
                    catch { }
                }
                _progress.Dispatcher.BeginInvoke(new System.Action(() =>
                    _progress.UpdateProgress(snapI, _nA, snapClashRefs, snapPairs, curLabel)));
            }
            catch (Exception ex)
            {
                // Any exception ends the run: the timer stops first, then the window closes, the
                // error is shown and the callback gets an empty list.
                try { _driver.Stop(); } catch { }
                string msg = ex.Message;
                _progress.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    _progress.Close();
                    DrabebexMsg.Task("DRABEBEX – Clash Detection", "Re-run error: " + msg);
                    _onFinished?.Invoke(new List<ClashInfo>(), _view, _hasLinks);
                }));
            }
        }

        // ── Finish: called from Tick when detection is complete ────────────
        void Finish(bool cancelled)
        {
            // Stopped first so no further ticks are raised while finishing.
            _driver.Stop();
            _progress.Dispatcher.BeginInvoke(new System.Action(() => _progress.Close()));

            // Cancelled runs make no document changes; a re-run callback receives an empty list
            // via the dispatcher.
            if (cancelled)
            {
                DrabebexMsg.Task("DRABEBEX – Clash Detection", "Cancelled — no changes were made.");
                if (_onFinished != null)
                    _progress.Dispatcher.BeginInvoke(new System.Action(() => _onFinished.Invoke(new List<ClashInfo>(), _view, _hasLinks)));
                return;
            }

            try
            {
                // Errors here are reported, and a re-run callback again receives an empty list.
                FinishCore();
            }
            catch (Exception ex)
            {
                DrabebexMsg.Task("DRABEBEX – Clash Detection", "Finish error: " + ex.Message);
                if (_onFinished != null)
                    _progress.Dispatcher.BeginInvoke(new System.Action(() => _onFinished.Invoke(new List<ClashInfo>(), _view, _hasLinks)));
            }
        }

        // Runs on the Revit main thread after the progress window is closed.
        void FinishCore()
        {
            // Defaults to the source view; whole-project runs switch to a dedicated 3D view
            // obtained inside the same transaction.
            View         resultView = _view;
            UIDocument   uidoc      = _uiApp.ActiveUIDocument;

            using (Transaction t = new Transaction(_doc, "DRABEBEX - Clash Detection"))
            {
                t.Start();

                if (_wholeProject)
                {
                    resultView = ClashDetectionCommand.GetOrCreateClashView3D(_doc);
                    if (resultView == null)
                    {
                        // With no view, the rollback undoes the transaction and FinishCore returns
                        // before any callback or results window.
                        t.RollBack();
                        DrabebexMsg.Task("DRABEBEX – Clash Detection",
                            "Could not find or create a 3D View Family Type to host the clash results view.");
                        return;
                    }
                }

                // Clear overrides on model elements; leave link documents untouched
                foreach (ClashElementRef r in _allRefs.Where(r => !r.IsLink))
                    try { resultView.SetElementOverrides(r.Elem.Id, new OverrideGraphicSettings()); }
                    catch { }

                // Overrides on every checked host element are cleared first, so only this run's
                // clashes end up red.
                if (_clashRefs.Count > 0)
                {
                    var red           = new Autodesk.Revit.DB.Color(230, 30, 30);
                    // When no solid fill pattern is found, only line colour and weight are
                    // overridden.
                    ElementId fillPat = ClashDetectionCommand.GetSolidFillPatternId(_doc);
                    foreach (ClashElementRef r in _clashRefs.Where(r => !r.IsLink))
                    {
                        var ogs = new OverrideGraphicSettings();
                        ogs.SetProjectionLineColor(red);
                        ogs.SetProjectionLineWeight(6);
                        ogs.SetCutLineColor(red);
                        ogs.SetCutLineWeight(6);
                        if (fillPat != null)
                        {
                            ogs.SetSurfaceForegroundPatternColor(red);
                            ogs.SetSurfaceForegroundPatternId(fillPat);
                            ogs.SetSurfaceForegroundPatternVisible(true);
                            ogs.SetCutForegroundPatternColor(red);
                            ogs.SetCutForegroundPatternId(fillPat);
                            ogs.SetCutForegroundPatternVisible(true);
                        }
                        try { resultView.SetElementOverrides(r.Elem.Id, ogs); }
                        catch { }
                    }
                }

                t.Commit();
            }

            // Navigate to result view for whole-project runs
            if (_wholeProject && resultView.Id != uidoc.ActiveView.Id)
            {
                // The view switch happens after Commit; if it fails, results are still reported.
                try { uidoc.ActiveView = resultView; }
                catch { }
            }

            // Build results window
            string scopeLabel = _wholeProject
                ? "the whole project"
                : "\"" + _view.Name + "\"";
            // One ClashInfo per recorded pair, in detection order.
            var infos = _clashPairs.Select(p => ClashInfo.Build(p.Item1, p.Item2)).ToList();

            // With a callback, results go to it even when empty, and no message or new window
            // appears.
            if (_onFinished != null)
            {
                // Re-run: refresh existing window in-place
                var capturedInfos    = infos;
                var capturedView     = resultView;
                bool capturedLinks   = _hasLinks;
                var capturedCallback = _onFinished;
                _progress.Dispatcher.BeginInvoke(new System.Action(() =>
                    capturedCallback(capturedInfos, capturedView, capturedLinks)));
            }
            else if (_clashRefs.Count == 0)
            {
                // The count is distinct references from both lists, not pairs tested.
                DrabebexMsg.Task("DRABEBEX – Clash Detection",
                    $"Checked {_allRefs.Count} element(s) in {scopeLabel}.\n\nNo clashes found. ✅");
            }
            else
            {
                // The new window receives the results plus the original inputs, stored handler and
                // event.
                var win = new ClashResultsWindow(
                    infos, _doc, resultView, _hasLinks, _uiApp,
                    _elemsA, _elemsB, _wholeProject, _view, _storedTickHandler, _extEvent);
                IntPtr hwnd = _uiApp.MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(win).Owner = hwnd;
                win.Show();
            }

            uidoc.RefreshActiveView();
        }

        // ── Fields ─────────────────────────────────────────────────────────
        readonly UIApplication             _uiApp;
        readonly Document                  _doc;
        readonly View                      _view;
        readonly bool                      _wholeProject;
        readonly List<ClashElementRef>     _elemsA, _elemsB;
        readonly int                       _nA, _nB;
        readonly bool                      _hasLinks;
        readonly HashSet<ClashElementRef>  _allRefs;
        readonly Dictionary<int, BoundingBoxXYZ>              _bboxCache;
        readonly Dictionary<int, List<Solid>>                 _solidCache;
        readonly HashSet<(int, int)>                          _testedPairs;
        readonly Options                   _opts;
        readonly HashSet<ClashElementRef>  _clashRefs;
        readonly List<Tuple<ClashElementRef, ClashElementRef>> _clashPairs;
        public readonly List<Tuple<ClashElementRef, ClashElementRef>> SkippedComplexPairs = new();
        /// <summary>
        /// Always equals _clashPairs.Count, since both change in the same block.
        /// </summary>
        int     _clashPairCount;
        /// <summary>
        /// _i indexes _elemsA and _j indexes _elemsB; together they are the resume point between
        /// ticks.
        /// </summary>
        int     _i, _j;
        bool    _cancelled;
        readonly ClashProgressWindow       _progress;
        ExternalEvent           _extEvent;
        ClashTickEventHandler   _storedTickHandler;
        System.Windows.Threading.DispatcherTimer _driver;
        readonly Action<List<ClashInfo>, View, bool> _onFinished;
    }

    // ── IExternalEventHandler that drives one tick per Raise() call ────────
    public class ClashTickEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Public and settable, so a reused handler can be pointed at a new runner, as the
        /// constructor does.
        /// </summary>
        public ClashDetectionRunner ActiveRunner;
        public ClashTickEventHandler(ClashDetectionRunner runner) { ActiveRunner = runner; }
        public void Execute(UIApplication app)
        {
            ClashDetectionRunner.Log("ClashTickEventHandler.Execute() ENTERED.");
            // Does nothing when no runner is attached.
            ActiveRunner?.Tick(app);
        }
        public string GetName() => "DRABEBEX Clash Detection Tick";
    }
}
