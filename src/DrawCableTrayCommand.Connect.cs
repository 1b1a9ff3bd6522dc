/*
 * Draws cable tray runs between two picked elements inside a Revit transaction, and redraws those
 * runs later when the equipment they serve has moved. ConnectChainRun collects picks and calls
 * ConnectOne, which wraps ConnectOneCore. ConnectOneCore checks the fittings, optionally takes a
 * bend point, then runs ConnectTrays in a transaction with an optional preview that can flip the
 * route. ConnectTrays sets the shared workset and join tag around ConnectTraysCore and saves any
 * pending lock record, which FollowLocks and FollowOne later replay. Static fields such as the run
 * counters, _joinTag, _joinWs, _dropFirst, MinSegMm and the dip values are shared state, so each
 * caller saves and restores them around its work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
	public partial class DrawCableTrayCommand : IExternalCommand
	{
		/// <summary>
		/// Plan distance between segments a-b and c-d, ignoring Z. den is the 2D cross product of
		/// the two directions. When den is not near zero, tt and uu are the crossing parameters
		/// along each segment, and both lying in [0,1] means the segments intersect, giving 0.
		/// Example: a=(0,0), b=(2,0), c=(1,-1), d=(1,1) gives den=4, tt=0.5 and uu=0.5, so the
		/// result is 0. Parallel or non-crossing segments fall through to the smallest of the four
		/// endpoint-to-segment distances.
		/// </summary>
		private static double SegDist2D(XYZ a, XYZ b, XYZ c, XYZ d)
		{
			double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
			if (Math.Abs(den) > 1e-12)
			{
				double tt = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / den;
				double uu = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / den;
				if (tt >= 0 && tt <= 1 && uu >= 0 && uu <= 1)
					return 0;
			}
			return Math.Min(Math.Min(PtSegDist2D(a, c, d), PtSegDist2D(b, c, d)),
				Math.Min(PtSegDist2D(c, a, b), PtSegDist2D(d, a, b)));
		}

		/// <summary>
		/// Zeroes the run counters that StatText reports: trays, fittings, junctions without a
		/// fitting, length in feet and runs moved to avoid other trays.
		/// </summary>
		private static void StatReset() { _stTrays = 0; _stFit = 0; _stFail = 0; _stLenFt = 0; _stAvoid = 0; }

		/// <summary>
		/// Returns an empty string when no tray was counted. Otherwise the length is converted from
		/// feet to metres with invariant formatting, so 2 trays totalling 32.8084 ft read "2 trays,
		/// 10.00 m, …". The failure and avoid parts are appended only when their counts are above
		/// zero.
		/// </summary>
		private static string StatText(string head)
		{
			if (_stTrays == 0) return "";
			return head + _stTrays + " tray" + (_stTrays == 1 ? "" : "s") + ", "
				+ (_stLenFt * 0.3048).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m, "
				+ _stFit + " fitting" + (_stFit == 1 ? "" : "s")
				+ (_stFail > 0 ? "   •   " + _stFail + " junction" + (_stFail == 1 ? "" : "s") + " WITHOUT a fitting" : "")
				+ (_stAvoid > 0 ? "   •   " + _stAvoid + " run" + (_stAvoid == 1 ? "" : "s") + " moved to clear other trays" : "");
		}

		/// <summary>
		/// Lists which of the requested fitting kinds have no rule in the type's routing
		/// preferences that resolves to an element in the document. A missing type or routing
		/// manager gives an empty list, which callers read as nothing missing. An exception returns
		/// whatever was collected before it.
		/// </summary>
		private static List<string> MissingFittings(Document doc, ElementId typeId, bool elbow, bool tee, bool cross, bool union)
		{
			List<string> miss = new List<string>();
			try
			{
				Autodesk.Revit.DB.MEPCurveType typ = doc.GetElement(typeId) as Autodesk.Revit.DB.MEPCurveType;
				Autodesk.Revit.DB.RoutingPreferenceManager rpm = typ != null ? typ.RoutingPreferenceManager : null;
				if (rpm == null) return miss;
				// True as soon as one rule in the group has a valid part id that still resolves to
				// an element.
				Func<Autodesk.Revit.DB.RoutingPreferenceRuleGroupType, bool> haveOne = delegate(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType g)
				{
					int n = rpm.GetNumberOfRules(g);
					for (int i = 0; i < n; i++)
					{
						Autodesk.Revit.DB.RoutingPreferenceRule rr = rpm.GetRule(g, i);
						if (rr != null && rr.MEPPartId != ElementId.InvalidElementId && doc.GetElement(rr.MEPPartId) != null) return true;
					}
					return false;
				};
				if (elbow && !haveOne(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Elbows)) miss.Add("elbow");
				if (tee && !haveOne(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Junctions)) miss.Add("tee");
				if (cross && !haveOne(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Crosses)) miss.Add("cross");
				if (union && !haveOne(Autodesk.Revit.DB.RoutingPreferenceRuleGroupType.Unions)) miss.Add("union");
			}
			catch { }
			return miss;
		}

		/// <summary>
		/// Returns false only when the user cancels the dialog. Choosing "Draw anyway" adds the
		/// type to _fitAsked, so later calls for the same type skip the question. If the type name
		/// cannot be read, the message shows empty quotes.
		/// </summary>
		private static bool FittingsOk(Document doc, ElementId typeId, bool elbow, bool tee, bool cross, bool union)
		{
			List<string> miss = MissingFittings(doc, typeId, elbow, tee, cross, union);
			if (miss.Count == 0 || _fitAsked.Contains(typeId)) return true;
			string tn = "";
			try { tn = doc.GetElement(typeId).Name; } catch { }
			string msg = "Routing Preferences of \"" + tn + "\" give no loaded family for: " + string.Join(", ", miss) + ".\n\n"
				+ "A tray drawn now stays NOT connected at those junctions. Load the fitting family and pick it in Type Properties > Routing Preferences, then try again.";
			int ch = SpDarkChoice.Show("DRABEBEX - Cable Tray fittings", "Fittings missing in the cable tray type", msg,
				new[] { "Draw anyway  (do not ask again for this type until the window is closed)" }, "Cancel", true);
			if (ch != 0) return false;
			_fitAsked.Add(typeId);
			return true;
		}

		/// <summary>
		/// Returns the core result unchanged. After a success with ConnectReal set, the non-tray
		/// ends are passed to Util.RealLinkTrayToEquipment. Its message, or any exception text,
		/// goes to the window status with double blank lines collapsed.
		/// </summary>
		private static bool ConnectOne(UIDocument uidoc, Document doc, Autodesk.Revit.DB.Element a,
			Autodesk.Revit.DB.Element b, bool trayMode, ViewPlan plan, DrawCableTrayWindow win, out string err, out int fitFail, out bool cancelled)
		{
			bool ok = ConnectOneCore(uidoc, doc, a, b, trayMode, plan, win, out err, out fitFail, out cancelled);
			if (ok && win != null && win.ConnectReal)
			{
				string rmsg = null;
				try
				{
					System.Collections.Generic.List<Autodesk.Revit.DB.Element> rt = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
					if (a != null && !IsTrayElem(a)) rt.Add(a);
					if (b != null && !IsTrayElem(b)) rt.Add(b);
					if (rt.Count > 0) rmsg = Util.RealLinkTrayToEquipment(doc, rt.ToArray());
				}
				catch (Exception rex) { rmsg = "Real connect: " + rex.Message; }
				if (!string.IsNullOrEmpty(rmsg))
				{
					try { win.SetStatus(rmsg.Replace("\n\n", "\n")); } catch { }
				}
			}
			return ok;
		}

		private static bool ConnectOneCore(UIDocument uidoc, Document doc, Autodesk.Revit.DB.Element a,
			Autodesk.Revit.DB.Element b, bool trayMode, ViewPlan plan, DrawCableTrayWindow win, out string err, out int fitFail, out bool cancelled)
		{
			err = null;
			fitFail = 0;
			cancelled = false;
			// Tray mode checks element A's own type and needs elbow and union fittings. Element
			// mode checks the window's selected type and needs only elbows.
			if (!FittingsOk(doc, trayMode ? a.GetTypeId() : win.TypeId, true, false, false, trayMode))
			{
				cancelled = true;
				return false;
			}
			string routeSaved = win.ConnectRoute;
			string route = routeSaved;
			// Counter snapshot, so every rollback below can undo the counts added by a discarded
			// attempt.
			int trays0 = _stTrays, fit0 = _stFit, fail0 = _stFail, avoid0 = _stAvoid;
			double len0 = _stLenFt;
			_routePick = null;
			// The bend point is asked for only in element mode with ConnectPickPt on. Esc cancels
			// the whole connection, while any other pick failure just continues without a point.
			if (!trayMode && win.ConnectPickPt)
			{
				try
				{
					_routePick = uidoc.Selection.PickPoint("Click the point where the tray must BEND = direction of the first leg (Esc = cancel)");
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException)
				{
					_routePick = null;
					cancelled = true;
					return false;
				}
				catch { _routePick = null; }
			}
			try
			{
				// Each pass redraws inside a fresh transaction. Choosing "Flip" rolls back and
				// loops with the other route.
				while (true)
				{
					// The route under trial is written into the window, which is where MakeLock
					// reads it. The user's own setting is put back in the finally block.
					win.ConnectRoute = route;
					using (Transaction t = new Transaction(doc, "DRABEBEX Connect Cable Tray"))
					{
						t.Start();
						Autodesk.Revit.DB.FailureHandlingOptions fho = t.GetFailureHandlingOptions();
						// Warnings raised while drawing are suppressed so they do not interrupt
						// the transaction.
						fho.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
						t.SetFailureHandlingOptions(fho);
						if (!ConnectTrays(doc, a, b, trayMode, plan, win, out err, out fitFail))
						{
							t.RollBack();
							_stTrays = trays0; _stFit = fit0; _stFail = fail0; _stLenFt = len0; _stAvoid = avoid0;
							return false;
						}
						// Without preview the run is committed at once and no dialog is shown.
						if (!win.ConnectPreview)
						{
							t.Commit();
							return true;
						}
						// Refreshes the view so the uncommitted tray is visible behind the dialog.
						try { uidoc.RefreshActiveView(); } catch { }
						// Labels the drawn route. A "straight" route offers "Flip to H → V", and
						// flipping it sets route to "hv", which matches that label.
						string shown = route == "vh" ? "V → H" : route == "straight" ? "straight" : "H → V";
						string other = route == "hv" ? "V → H" : "H → V";
						string info = "Look at the view, then choose." + (fitFail > 0 ? "\n" + fitFail + " junction(s) are without a fitting." : "");
						if (_routePick != null) shown = "your point";
						// With a picked bend point only Accept is offered, so choice 1 can only
						// mean Flip when no point was picked.
						int ch = SpDarkChoice.Show("DRABEBEX - Connect Cable Tray - preview", "The tray is drawn (" + shown + ").", info,
							_routePick != null ? new[] { "Accept" } : new[] { "Accept", "Flip to " + other }, "Cancel", false);
						if (ch == 0)
						{
							t.Commit();
							return true;
						}
						// Anything other than Accept discards the drawing and restores the
						// counters before flipping or cancelling.
						t.RollBack();
						_stTrays = trays0; _stFit = fit0; _stFail = fail0; _stLenFt = len0; _stAvoid = avoid0;
						if (ch == 1)
						{
							route = route == "hv" ? "vh" : "hv";
							continue;
						}
						cancelled = true;
						return false;
					}
				}
			}
			finally
			{
				// Runs on every exit, including exceptions, so the window keeps the user's route
				// and no stale bend point carries into the next call.
				win.ConnectRoute = routeSaved;
				_routePick = null;
			}
		}

		/// <summary>
		/// Connects element after element in one session until Esc. When ConnectChain is "prev",
		/// each pick connects from the previous element; otherwise every pick connects from the
		/// first. preA and preB, when given, stand in for the first picks, and preB is used only on
		/// the first pass. Counters are reset at the start, so the final status sums only this
		/// session.
		/// </summary>
		private static void ConnectChainRun(UIDocument uidoc, Document doc, ViewPlan plan, DrawCableTrayWindow win,
			Autodesk.Revit.DB.Element preA, Autodesk.Revit.DB.Element preB)
		{
			bool fromPrev = win.ConnectChain == "prev";
			StatReset();
			Autodesk.Revit.DB.Element first = preA;
			if (first == null)
			{
				try { first = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new AnyFilter(), "Pick ELEMENT A (start)").ElementId); }
				catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
			}
			if (first == null) return;
			int done = 0;
			List<string> notes = new List<string>();
			while (true)
			{
				Autodesk.Revit.DB.Element next = preB;
				preB = null;
				if (next == null)
				{
					try
					{
						next = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new AnyFilter(),
							"Pick the next ELEMENT  [" + done + " connected, each from the " + (fromPrev ? "previous" : "first") + " element]  -  Esc = finish").ElementId);
					}
					catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
				}
				// A pick that resolves to no element is skipped and picking continues.
				if (next == null) continue;
				if (next.Id == first.Id)
				{
					notes.Add("Pick an element different from the one it connects to.");
					continue;
				}
				string err = null;
				int fitFail = 0;
				bool ok = false;
				bool cancelled = false;
				try { ok = ConnectOne(uidoc, doc, first, next, false, plan, win, out err, out fitFail, out cancelled); }
				catch (Exception ex) { ok = false; err = ex.Message; }
				// A cancelled connection, such as Esc at the bend-point pick or Cancel in a
				// dialog, only skips that element and does not end the session.
				if (cancelled) continue;
				if (ok)
				{
					done++;
					if (fitFail > 0) notes.Add(fitFail + " junction(s) were left without a fitting - connect them by hand.");
					// In "prev" mode the new element becomes the start of the next connection, but
					// only after a successful draw.
					if (fromPrev) first = next;
				}
				else notes.Add(err ?? "The cable tray could not be drawn.");
			}
			win.SetStatus(StatText(done + " connection" + (done == 1 ? "" : "s") + ": "));
			// Repeated messages are shown once each.
			if (notes.Count > 0) DrabebexMsg.Task("DRABEBEX - Connect Cable Tray", string.Join("\n", notes.Distinct()));
		}

		/// <summary>
		/// Uses the plan view's level first, then a level matching the window's level name
		/// case-insensitively, then the level whose elevation is nearest zero. With levels at -3,
		/// 0.5 and 4 it returns 0.5. It returns null only when the document has no levels and the
		/// plan gives none.
		/// </summary>
		private static Autodesk.Revit.DB.Level ConnectLevel(Document doc, ViewPlan plan, DrawCableTrayWindow win)
		{
			if (plan != null && plan.GenLevel != null) return plan.GenLevel;
			List<Autodesk.Revit.DB.Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().ToList();
			if (levels.Count == 0) return null;
			if (win != null && !string.IsNullOrEmpty(win.LevelName))
			{
				Autodesk.Revit.DB.Level byName = levels.FirstOrDefault(l => string.Equals(l.Name, win.LevelName, StringComparison.OrdinalIgnoreCase));
				if (byName != null) return byName;
			}
			return levels.OrderBy(l => Math.Abs(l.Elevation)).First();
		}

		private static bool ConnectTrays(Document doc, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB, bool trayMode,
			ViewPlan plan, DrawCableTrayWindow win, out string err, out int fitFail)
		{
			// _joinTag and _joinWs are shared settings read during drawing. They are saved here
			// and restored in finally, so they apply to this connection only.
			string tag0 = _joinTag;
			WorksetId ws0 = _joinWs;
			try
			{
				_joinWs = ResolveConnectWs(doc, elA, elB, trayMode);
				// In tray mode a non-empty Comments value on tray A becomes the join tag for this
				// run.
				if (trayMode && elA != null)
				{
					string tag = null;
					try
					{
						Autodesk.Revit.DB.Parameter p = elA.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
						if (p != null) tag = p.AsString();
					}
					catch { }
					if (!string.IsNullOrEmpty(tag)) _joinTag = tag;
				}
				// Cleared before drawing so that a lock left over from an earlier call cannot be
				// saved. A lock is saved only when drawing succeeds, and save errors are ignored.
				_pendLock = null;
				bool ok = ConnectTraysCore(doc, elA, elB, trayMode, plan, win, out err, out fitFail);
				if (ok && _pendLock != null)
				{
					try { CtEquipLock.Save(doc, _pendLock); } catch { }
				}
				_pendLock = null;
				return ok;
			}
			finally
			{
				_joinTag = tag0;
				_joinWs = ws0;
			}
		}

		/// <summary>
		/// Builds the record FollowOne needs to redraw the run. It returns null when locking is
		/// suspended, nothing was created, an end is missing, or neither end is a non-tray element.
		/// The record stores the window settings and the static drawing settings in force at
		/// creation, so the replay uses the same options.
		/// </summary>
		private static CtLockData MakeLock(Document doc, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB, bool trayMode,
			DrawCableTrayWindow win, Autodesk.Revit.DB.Level cLvl, ElementId typeId, double wFt, double hFt,
			System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.CableTray> created)
		{
			if (CtEquipLock.Suspend || created == null || created.Count == 0 || elA == null || elB == null) return null;
			CtLockData ld = new CtLockData();
			ld.TrayMode = trayMode;
			ld.A = elA.UniqueId;
			ld.B = elB.UniqueId;
			foreach (Autodesk.Revit.DB.Element eqEl in new Autodesk.Revit.DB.Element[] { elA, elB })
				if (!IsTrayElem(eqEl)) ld.Equip.Add(eqEl.UniqueId);
			if (ld.Equip.Count == 0) return null;
			System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
			// The tail is the created trays plus any element that IsTrayElem accepts, is not a
			// CableTray and is connected to them. This is the set that FollowOne deletes before it
			// redraws.
			foreach (Autodesk.Revit.DB.Electrical.CableTray ct in created)
			{
				seen.Add(ct.UniqueId);
				foreach (Autodesk.Revit.DB.Connector cn in Util.GetConnectors(ct))
				{
					try
					{
						if (!cn.IsConnected) continue;
						foreach (object rc in cn.AllRefs)
						{
							Autodesk.Revit.DB.Element o = ((Autodesk.Revit.DB.Connector)rc).Owner;
							if (o == null || o.Id == ct.Id) continue;
							if (o is Autodesk.Revit.DB.Electrical.CableTray) continue;
							if (!IsTrayElem(o)) continue;
							seen.Add(o.UniqueId);
						}
					}
					catch { }
				}
			}
			ld.Tail = seen.ToList();
			ld.TypeId = Util.EidVal(typeId);
			ld.WidthMm = wFt / MMF;
			ld.HeightMm = hFt / MMF;
			ld.ElevMm = win.ConnectElevMm;
			ld.TrayElev = win.ConnectTrayElev;
			ld.Route = win.ConnectRoute;
			ld.Avoid = win.ConnectAvoid;
			ld.EquipAvoid = win.EquipAvoid;
			ld.ClearMm = win.AutoClearMm;
			ld.SlopeDeg = win.AutoSlopeDeg;
			ld.AutoCut = win.AutoCut;
			ld.AutoElMm = win.AutoElMm;
			ld.Level = cLvl != null ? cLvl.Name : (win.LevelName ?? "");
			ld.DropFirst = _dropFirst;
			ld.MinSegMm = MinSegMm;
			ld.JoinTag = _joinTag ?? "";
			ld.DipClearFt = _dipClearFt;
			ld.DipTan = _dipTan;
			return ld;
		}

		/// <summary>
		/// For each distinct moved equipment element, gathers the lock records that list it as
		/// equipment. did keys on the lock Id, so a run between two moved elements is redrawn once.
		/// All jobs share one transaction, but each runs in its own subtransaction, so a failure
		/// undoes only that run. It returns null when nothing needed redrawing or every redraw
		/// succeeded.
		/// </summary>
		internal static string FollowLocks(Document doc, System.Collections.Generic.List<string> eqUids)
		{
			System.Collections.Generic.List<System.Tuple<Autodesk.Revit.DB.Element, CtLockData>> todo =
				new System.Collections.Generic.List<System.Tuple<Autodesk.Revit.DB.Element, CtLockData>>();
			System.Collections.Generic.HashSet<string> did = new System.Collections.Generic.HashSet<string>();
			foreach (string uid in eqUids.Distinct())
			{
				Autodesk.Revit.DB.Element eq = null;
				try { eq = doc.GetElement(uid); }
				catch { continue; }
				if (eq == null || !CtEquipLock.Moved(eq)) continue;
				string raw;
				foreach (CtLockData ld in CtEquipLock.Read(eq, out raw))
				{
					if (!ld.Equip.Contains(eq.UniqueId)) continue;
					if (!did.Add(ld.Id)) continue;
					todo.Add(System.Tuple.Create(eq, ld));
				}
			}
			if (todo.Count == 0) return null;
			List<CableTrayType> types = new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<CableTrayType>().ToList();
			List<string> fails = new List<string>();
			int ok = 0;
			using (Transaction t = new Transaction(doc, "DRABEBEX - Cable tray follows equipment"))
			{
				t.Start();
				Autodesk.Revit.DB.FailureHandlingOptions fho = t.GetFailureHandlingOptions();
				fho.SetFailuresPreprocessor(new SuppressAllWarningsPreprocessor());
				t.SetFailureHandlingOptions(fho);
				foreach (System.Tuple<Autodesk.Revit.DB.Element, CtLockData> job in todo)
				{
					string err = null;
					bool done = false;
					using (Autodesk.Revit.DB.SubTransaction sub = new Autodesk.Revit.DB.SubTransaction(doc))
					{
						sub.Start();
						try { done = FollowOne(doc, job.Item2, types, out err); }
						catch (Exception ex) { done = false; err = ex.Message; }
						if (done) sub.Commit(); else sub.RollBack();
					}
					// On failure CtEquipLock.SetPos is called for the equipment element and the
					// error is collected for the summary.
					if (done) ok++; else { CtEquipLock.SetPos(job.Item1); fails.Add(string.IsNullOrEmpty(err) ? "the cable tray could not be drawn to the new place" : err); }
				}
				t.Commit();
			}
			if (fails.Count == 0) return null;
			return fails.Count + " cable tray run(s) could not follow the equipment (they stay where they were - connect them again with CONNECT):\n"
				+ string.Join("\n", fails.Distinct());
		}

		/// <summary>
		/// Replays one lock. If either end or every tray in the tail is gone, the lock is removed
		/// and true is returned with nothing drawn. Otherwise the lock is removed, the old tail is
		/// deleted and the run is redrawn through ConnectTrays, which saves a fresh lock on
		/// success.
		/// </summary>
		private static bool FollowOne(Document doc, CtLockData lk, System.Collections.Generic.List<CableTrayType> types, out string err)
		{
			err = null;
			Autodesk.Revit.DB.Element a = null, b = null;
			try { a = doc.GetElement(lk.A); b = doc.GetElement(lk.B); }
			catch { }
			System.Collections.Generic.List<ElementId> tail = new System.Collections.Generic.List<ElementId>();
			int trayCount = 0;
			foreach (string u in lk.Tail)
			{
				Autodesk.Revit.DB.Element e = null;
				try { e = doc.GetElement(u); }
				catch { }
				if (e != null)
				{
					tail.Add(e.Id);
					if (e is Autodesk.Revit.DB.Electrical.CableTray) trayCount++;
				}
			}
			if (a == null || b == null || trayCount == 0)
			{
				CtEquipLock.Remove(doc, lk);
				return true;
			}
			// The static settings are overwritten from the lock below and restored in finally, so
			// the interactive session keeps its own values.
			bool d0 = _dropFirst; double ms0 = MinSegMm; string j0 = _joinTag;
			double ddC = _dipClearFt, ddT = _dipTan;
			DrawCableTrayWindow w = null;
			try
			{
				CtEquipLock.Remove(doc, lk);
				foreach (ElementId x in tail)
				{
					try { if (doc.GetElement(x) != null) doc.Delete(x); }
					catch { }
				}
				// Regenerates so the deleted tail no longer affects routing or avoidance before
				// the redraw.
				doc.Regenerate();
				// A window that is never shown carries the stored settings into ConnectTrays.
				// Preview and chaining are off because no user is prompted during a follow, and
				// the window is closed in finally.
				w = new DrawCableTrayWindow(types, lk.Level, lk.WidthMm);
				w.TypeId = Util.MakeEid(lk.TypeId);
				w.WidthMm = lk.WidthMm;
				w.HeightMm = lk.HeightMm;
				w.ConnectElevMm = lk.ElevMm;
				w.ConnectTrayElev = lk.TrayElev;
				w.ConnectRoute = lk.Route;
				w.ConnectAvoid = lk.Avoid;
				w.EquipAvoid = lk.EquipAvoid;
				w.AutoClearMm = lk.ClearMm;
				w.AutoSlopeDeg = lk.SlopeDeg;
				w.AutoCut = lk.AutoCut;
				w.AutoElMm = lk.AutoElMm;
				w.ConnectPreview = false;
				w.ConnectChain = "off";
				w.ConnectOp = lk.TrayMode ? "tray" : "el";
				w.Mode = "connect";
				w.LevelName = lk.Level;
				_dropFirst = lk.DropFirst;
				MinSegMm = lk.MinSegMm;
				_joinTag = string.IsNullOrEmpty(lk.JoinTag) ? null : lk.JoinTag;
				_dipClearFt = lk.DipClearFt;
				_dipTan = lk.DipTan;
				int fFail;
				bool good = ConnectTrays(doc, a, b, lk.TrayMode, null, w, out err, out fFail);
				if (!good && string.IsNullOrEmpty(err)) err = "the cable tray could not be drawn to the new place";
				return good;
			}
			finally
			{
				_dropFirst = d0; MinSegMm = ms0; _joinTag = j0;
				_dipClearFt = ddC; _dipTan = ddT;
				if (w != null) try { w.Close(); } catch { }
			}
		}

		/// <summary>
		/// Elbow arm length in mm for a tray width, cached by width rounded to whole mm. The
		/// default is max(150, 2.26 × width), so 100 mm gives 226 and 50 mm gives 150. The first
		/// placed fitting with two roughly perpendicular connectors (|dot| ≤ 0.1) and matching
		/// width within 1 mm replaces it. Its arm is the chord between the connector origins
		/// divided by √2, so a 424.3 mm chord gives 300, and only values between 50 and 2000 are
		/// accepted. The default is cached too.
		/// </summary>
		private static double ElbowArmMm(Document doc, ElementId typeId, double wFt)
		{
			int key = (int)Math.Round(wFt * 304.8);
			double arm;
			if (_armCache.TryGetValue(key, out arm)) return arm;
			double best = Math.Max(150, 2.26 * key);
			try
			{
				foreach (FamilyInstance if2 in new FilteredElementCollector(doc)
					.OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CableTrayFitting)
					.WhereElementIsNotElementType().OfType<FamilyInstance>())
				{
					ConnectorManager cm = if2.MEPModel != null ? if2.MEPModel.ConnectorManager : null;
					if (cm == null || cm.Connectors.Size != 2) continue;
					List<Autodesk.Revit.DB.Connector> cs = new List<Autodesk.Revit.DB.Connector>();
					foreach (Autodesk.Revit.DB.Connector c in cm.Connectors) cs.Add(c);
					if (Math.Abs(cs[0].CoordinateSystem.BasisZ.DotProduct(cs[1].CoordinateSystem.BasisZ)) > 0.1) continue;
					if (Math.Abs(cs[0].Width * 304.8 - key) > 1) continue;
					double arm90 = cs[0].Origin.DistanceTo(cs[1].Origin) * 304.8 / Math.Sqrt(2.0);
					if (arm90 > 50 && arm90 < 2000) { best = arm90; break; }
				}
			}
			catch { }
			_armCache[key] = best;
			return best;
		}

		/// <summary>
		/// Reads the element's workset from its partition parameter. It returns null for a null
		/// element, a missing parameter or any failure.
		/// </summary>
		private static WorksetId TrayWs(Autodesk.Revit.DB.Element e)
		{
			try
			{
				if (e == null) return null;
				Autodesk.Revit.DB.Parameter p = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);
				if (p == null) return null;
				return new Autodesk.Revit.DB.WorksetId(p.AsInteger());
			}
			catch { return null; }
		}

		/// <summary>
		/// Returns null in a non-workshared document. Otherwise it tries tray A's workset in tray
		/// mode, then the workset of either end that is a tray element. Failing those, it uses the
		/// workset of the existing cable tray whose bounding-box centre lies nearest to either
		/// end's centre. With no trays in the document, TrayWs receives null and the result is
		/// null.
		/// </summary>
		private static WorksetId ResolveConnectWs(Document doc, Autodesk.Revit.DB.Element elA, Autodesk.Revit.DB.Element elB, bool trayMode)
		{
			try
			{
				if (doc == null || !doc.IsWorkshared) return null;
				if (trayMode && elA != null)
				{
					WorksetId wt = TrayWs(elA);
					if (wt != null) return wt;
				}
				foreach (Autodesk.Revit.DB.Element e in new Autodesk.Revit.DB.Element[] { elA, elB })
				{
					if (e == null) continue;
					if (!IsTrayElem(e)) continue;
					WorksetId w2 = TrayWs(e);
					if (w2 != null) return w2;
				}
				XYZ ca = elA != null ? Util.BBoxCenter(elA) : null;
				XYZ cb = elB != null ? Util.BBoxCenter(elB) : null;
				if (ca == null && cb == null) return null;
				Autodesk.Revit.DB.Element best = null;
				double bd = double.MaxValue;
				foreach (Autodesk.Revit.DB.Element tr in new FilteredElementCollector(doc).OfClass(typeof(CableTray)))
				{
					BoundingBoxXYZ bb = tr.get_BoundingBox(null);
					if (bb == null) continue;
					XYZ c = (bb.Min + bb.Max) * 0.5;
					double d = Math.Min(ca != null ? c.DistanceTo(ca) : double.MaxValue, cb != null ? c.DistanceTo(cb) : double.MaxValue);
					if (d < bd) { bd = d; best = tr; }
				}
				return TrayWs(best);
			}
			catch { return null; }
		}

	}
}
