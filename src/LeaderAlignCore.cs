/*
 * Straightens the leaders of the selected tags and text notes inside one Revit transaction. Each
 * leader is either levelled horizontally or has its elbow moved to a shared Y line. Cache looks up
 * the tag leader calls once by reflection and holds them in static fields, so Run calls Cache
 * first and checks each field for null before invoking it. GetLeaderRef supplies the Reference
 * those leader calls need. Run handles all tags before the notes, because horizontal note
 * alignment reuses the lowest leader-end Y collected from the tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DRABEBEX
{
    internal static class LeaderAlignCore
    {
        /// <summary>
        /// Filled by Cache from IndependentTag members found by name and signature; any member the
        /// loaded API lacks leaves its field null.
        /// </summary>
        internal static MethodInfo s_miGetEnd, s_miSetEnd, s_miGetElbow, s_miSetElbow;
        internal static MethodInfo s_miGetTaggedRefs, s_miGetTaggedIds;
        internal static PropertyInfo s_piLEC;
        /// <summary>
        /// Guards Cache so the reflection lookups run only once per process; the fields are static
        /// and never reset.
        /// </summary>
        internal static bool s_cached;

        internal static void Cache()
        {
            if (s_cached) return;
            var t = typeof(IndependentTag);
            s_miGetEnd = t.GetMethod("GetLeaderEnd", new[] { typeof(Reference) });
            s_miSetEnd = t.GetMethod("SetLeaderEnd", new[] { typeof(Reference), typeof(XYZ) });
            s_miGetElbow = t.GetMethod("GetLeaderElbow", new[] { typeof(Reference) });
            s_miSetElbow = t.GetMethod("SetLeaderElbow", new[] { typeof(Reference), typeof(XYZ) });
            s_miRemoveElbow = t.GetMethod("RemoveLeaderElbow", new[] { typeof(Reference) });
            s_miGetTaggedRefs = t.GetMethod("GetTaggedReferences", Type.EmptyTypes);
            s_miGetTaggedIds = t.GetMethod("GetTaggedLocalElementIds", Type.EmptyTypes);
            // GetMethod and GetProperty return null when no member matches, which is what leaves a
            // field null.
            s_piLEC = t.GetProperty("LeaderEndCondition");
            s_cached = true;
        }

        internal static MethodInfo s_miRemoveElbow;

        /// <summary>
        /// Returns a Reference for the tag's first tagged item. It tries GetTaggedReferences first,
        /// and otherwise wraps the element of the first id from GetTaggedLocalElementIds.
        /// Exceptions from either route are swallowed, and it returns null when neither route
        /// yields a reference.
        /// </summary>
        internal static Reference GetLeaderRef(IndependentTag tag, Document doc)
        {
            if (s_miGetTaggedRefs != null)
            {
                try
                {
                    var list = s_miGetTaggedRefs.Invoke(tag, null) as IEnumerable;
                    if (list != null)
                        foreach (var o in list)
                            if (o is Reference r) return r;
                }
                catch { }
            }

            if (s_miGetTaggedIds != null)
            {
                try
                {
                    var ids = s_miGetTaggedIds.Invoke(tag, null) as ICollection<ElementId>;
                    if (ids != null && ids.Count > 0)
                    {
                        // Only the first tagged id is used, so a tag on several elements gets a
                        // reference to just that one.
                        var eid = ids.First();
                        if (eid != null && eid != ElementId.InvalidElementId)
                        {
                            var e = doc.GetElement(eid);
                            if (e != null)
                                try { return new Reference(e); } catch { }
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Needs a current selection. Elements that are neither tags with a leader nor text notes
        /// with at least one leader are ignored, and if none remain it returns Cancelled without
        /// opening a transaction. Failures on one element are caught and counted so the rest still
        /// run, while an exception escaping the loops rolls back every change.
        /// </summary>
        public static Result Run(UIDocument uidoc, bool isHorizontal, ref string message)
        {
            Cache();

            var doc = uidoc.Document;
            var selIds = uidoc.Selection.GetElementIds().ToList();
            if (selIds.Count == 0)
            {
                DrabebexMsg.Task("Leader Align", "Select Tags or TextNotes with leaders first.");
                return Result.Cancelled;
            }

            var tags = new List<IndependentTag>();
            var notes = new List<TextNote>();
            foreach (var id in selIds)
            {
                var el = doc.GetElement(id);
                if (el is IndependentTag it && it.HasLeader) tags.Add(it);
                if (el is TextNote tn && tn.LeaderCount > 0) notes.Add(tn);
            }

            if (tags.Count + notes.Count == 0)
            {
                DrabebexMsg.Task("Leader Align", "No Tags or TextNotes with leaders in selection.");
                return Result.Cancelled;
            }

            int done = 0, skipped = 0;
            var errors = new List<string>();
            string txLabel = isHorizontal ? "DRABEBEX – Leader H" : "DRABEBEX – Leader V";

            // One transaction covers every tag and note, so the command commits or is undone as a
            // single step.
            using var tx = new Transaction(doc, txLabel);
            tx.Start();
            try
            {
                // In vertical mode this becomes the lowest Y among tag heads and note coordinates,
                // for example 4 for heads at Y 10, 4 and 7. It falls back to 0 if none had a
                // position. Every elbow is later set to this Y.
                double leftmostSelXY = double.MaxValue;
                if (!isHorizontal)
                {
                    foreach (var tag in tags)
                    {
                        var head = tag.TagHeadPosition;
                        if (head == null) continue;
                        if (head.Y < leftmostSelXY) leftmostSelXY = head.Y;
                    }
                    foreach (var note in notes)
                    {
                        var pos = note.Coord;
                        if (pos == null) continue;
                        if (pos.Y < leftmostSelXY) leftmostSelXY = pos.Y;
                    }
                    if (leftmostSelXY == double.MaxValue) leftmostSelXY = 0;
                }

                // Collects the leader-end Y of each tag handled in horizontal mode; the note pass
                // below aligns to their minimum.
                var tagEnds = new List<double>();
                foreach (var tag in tags)
                {
                    try
                    {
                        var head = tag.TagHeadPosition;
                        if (head == null)
                        {
                            skipped++;
                            errors.Add($"{tag.Id}: no TagHeadPosition");
                            continue;
                        }

                        var leaderRef = GetLeaderRef(tag, doc);
                        if (leaderRef == null)
                        {
                            skipped++;
                            errors.Add($"{tag.Id}: no Reference");
                            continue;
                        }

                        // Before the leader end is read, sets LeaderEndCondition to the enum
                        // member with underlying value 1 if the tag does not already have it;
                        // failures here are ignored.
                        if (s_piLEC != null)
                        {
                            try
                            {
                                var freeEnd = Enum.ToObject(s_piLEC.PropertyType, 1);
                                if (!freeEnd.Equals(s_piLEC.GetValue(tag)))
                                    s_piLEC.SetValue(tag, freeEnd);
                            }
                            catch { }
                        }

                        XYZ endPt = null;
                        if (s_miGetEnd != null)
                        {
                            try { endPt = s_miGetEnd.Invoke(tag, new object[] { leaderRef }) as XYZ; }
                            catch (TargetInvocationException ix) { errors.Add($"{tag.Id} GetEnd: {ix.InnerException?.Message}"); }
                        }

                        if (endPt == null)
                        {
                            skipped++;
                            errors.Add($"{tag.Id}: GetLeaderEnd null");
                            continue;
                        }

                        // Horizontal: the head keeps its X and Z but takes the leader end's Y, and
                        // the elbow goes halfway between them. For a head at (0, 5) and an end at
                        // (10, 2), the head moves to (0, 2) and the elbow to (5, 2).
                        if (isHorizontal)
                        {
                            tagEnds.Add(endPt.Y);
                            var newHead = new XYZ(head.X, endPt.Y, head.Z);

                            bool posOk = false;
                            try { tag.TagHeadPosition = newHead; posOk = true; }
                            catch (Exception ex)
                            {
                                errors.Add($"{tag.Id} TagHeadPosition: {ex.Message}");
                            }

                            // Any existing elbow is removed before the new one is set. Both calls
                            // are best effort, and only the head move decides whether the tag
                            // counts as done.
                            if (s_miRemoveElbow != null)
                                try { s_miRemoveElbow.Invoke(tag, new object[] { leaderRef }); } catch { }

                            if (s_miSetElbow != null)
                            {
                                try
                                {
                                    var midPt = new XYZ((newHead.X + endPt.X) * 0.5, endPt.Y, endPt.Z);
                                    s_miSetElbow.Invoke(tag, new object[] { leaderRef, midPt });
                                }
                                catch { }
                            }

                            if (posOk) done++;
                            else
                            {
                                skipped++;
                                errors.Add($"{tag.Id}: could not move TagHeadPosition");
                            }
                        }
                        else
                        {
                            // Vertical: the elbow takes the leader end's X, the shared Y found
                            // above, and the head's Z.
                            var belowAll = new XYZ(endPt.X, leftmostSelXY, head.Z);
                            if (s_miSetElbow != null)
                            {
                                try
                                {
                                    s_miSetElbow.Invoke(tag, new object[] { leaderRef, belowAll });
                                    done++;
                                }
                                catch (TargetInvocationException ix)
                                {
                                    skipped++;
                                    errors.Add($"{tag.Id} SetLeaderElbow: {ix.InnerException?.Message}");
                                }
                            }
                            else
                            {
                                skipped++;
                                errors.Add($"{tag.Id}: SetLeaderElbow not available");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        errors.Add($"{tag.Id}: {ex.Message}");
                    }
                }

                // NaN marks that no tag produced an end; each note leader then keeps its own end Y
                // instead.
                double targetEndY = tagEnds.Count > 0 ? tagEnds.Min() : double.NaN;
                // Looked up by name on TextNote and invoked with the edited leader list only if
                // the lookup finds it.
                var miSetLeaders = typeof(TextNote).GetMethod("SetLeaders");
                foreach (var note in notes)
                {
                    try
                    {
                        var leaders = note.GetLeaders();
                        if (leaders == null || leaders.Count == 0)
                        {
                            skipped++;
                            continue;
                        }

                        var coord = note.Coord;
                        var newCoord = coord;
                        // textRef is the X where horizontal elbows are placed. Right-aligned text
                        // uses the bounding box's right edge and left-aligned text its left edge;
                        // otherwise the side nearer the first leader's end is used. With a box
                        // from 0 to 10 and that end at X 3, the left edge 0 is chosen. If the box
                        // is unavailable, the note's Coord.X is kept.
                        double textRef = coord.X;
                        try
                        {
                            var bb = note.get_BoundingBox(null);
                            if (bb != null)
                            {
                                var align = note.HorizontalAlignment;
                                if (align == HorizontalTextAlignment.Right) textRef = bb.Max.X;
                                else if (align == HorizontalTextAlignment.Left) textRef = bb.Min.X;
                                else
                                {
                                    double midX = (bb.Min.X + bb.Max.X) * 0.5;
                                    textRef = (leaders[0].End ?? coord).X < midX ? bb.Min.X : bb.Max.X;
                                }
                            }
                        }
                        catch { }

                        // Each leader is edited and then written back into the list by index. A
                        // missing Anchor falls back to the note's Coord, and a missing End falls
                        // back to the anchor.
                        for (int i = 0; i < leaders.Count; i++)
                        {
                            var ldr = leaders[i];
                            var anchor = ldr.Anchor ?? coord;
                            var epos = ldr.End ?? anchor;
                            if (isHorizontal)
                            {
                                // With several leaders, newCoord is overwritten on each pass, so
                                // the last leader's line Y sets the note's new position.
                                double lineY = !double.IsNaN(targetEndY) ? targetEndY : epos.Y;
                                newCoord = new XYZ(coord.X, lineY, coord.Z);
                                ldr.Elbow = new XYZ(textRef, lineY, epos.Z);
                            }
                            else
                            {
                                ldr.Elbow = new XYZ(epos.X, leftmostSelXY, epos.Z);
                            }
                            leaders[i] = ldr;
                        }

                        note.Coord = newCoord;
                        miSetLeaders?.Invoke(note, new object[] { leaders });
                        done++;
                    }
                    catch (Exception ex2)
                    {
                        skipped++;
                        errors.Add($"TN {note.Id}: {ex2.Message}");
                    }
                }

                // Reached only when no exception escaped the loops; per-element failures were
                // already caught and counted above.
                tx.Commit();
            }
            catch (Exception ex)
            {
                tx.RollBack();
                DrabebexMsg.Task("Leader Align – Error", ex.Message);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
