using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    /// <summary>
    /// The Tag &amp; Leader palette's model work, run by LeaderToolsHandler inside Revit's API
    /// context. Offsets from the palette are paper millimetres; they are scaled by the view.
    /// </summary>
    internal static class LeaderToolsActions
    {
        private static double PaperFt(View v, double mm) => mm / 304.8 * Math.Max(1, v?.Scale ?? 1);

        private static List<IndependentTag> SelectedTags(UIDocument uiDoc, Document doc)
            => uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<IndependentTag>().ToList();

        private static List<TextNote> SelectedNotes(UIDocument uiDoc, Document doc)
            => uiDoc.Selection.GetElementIds().Select(doc.GetElement).OfType<TextNote>().ToList();

        private static Reference LeaderRef(IndependentTag t, Document doc)
        {
            LeaderAlignCore.Cache();
            return LeaderAlignCore.GetLeaderRef(t, doc);
        }

        private static XYZ Head(Element e) => e is IndependentTag t ? t.TagHeadPosition : (e as TextNote)?.Coord;

        private static void SetHead(Element e, XYZ p)
        {
            if (e is IndependentTag t) t.TagHeadPosition = p;
            else if (e is TextNote n) n.Coord = p;
        }

        private static bool NothingSelected(List<IndependentTag> tags, List<TextNote> notes, string title)
        {
            if (tags.Count + notes.Count > 0) return false;
            DrabebexMsg.Task(title, "Select Tags or TextNotes first.");
            return true;
        }

        private static void Run(Document doc, string name, Action work)
        {
            using var t = new Transaction(doc, "DRABEBEX – " + name);
            t.Start();
            work();
            t.Commit();
        }

        /// <summary>Aligns the heads of the selected tags and notes to a picked reference tag or
        /// note: a column (same X) when they are stacked, a row (same Y) otherwise.</summary>
        public static void AlignHeads(UIDocument uiDoc, Document doc)
        {
            var tags = SelectedTags(uiDoc, doc); var notes = SelectedNotes(uiDoc, doc);
            if (NothingSelected(tags, notes, "Align Heads")) return;
            Element reference;
            try { reference = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, "Pick the reference Tag or TextNote (ESC to cancel)")); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
            var refHead = Head(reference);
            if (refHead == null) { DrabebexMsg.Task("Align Heads", "The reference must be a Tag or a TextNote."); return; }
            var items = tags.Cast<Element>().Concat(notes).Where(e => Head(e) != null).ToList();
            var heads = items.Select(Head).ToList();
            bool column = heads.Max(h => h.Y) - heads.Min(h => h.Y) >= heads.Max(h => h.X) - heads.Min(h => h.X);
            Run(doc, "Align Heads", () =>
            {
                foreach (var e in items)
                {
                    var h = Head(e);
                    SetHead(e, column ? new XYZ(refHead.X, h.Y, h.Z) : new XYZ(h.X, refHead.Y, h.Z));
                }
            });
        }

        /// <summary>Flips tag heads to the other side of their leader end, and turns left-justified
        /// notes right-justified and back.</summary>
        public static void ReverseJust(UIDocument uiDoc, Document doc)
        {
            var tags = SelectedTags(uiDoc, doc); var notes = SelectedNotes(uiDoc, doc);
            if (NothingSelected(tags, notes, "Reverse Justification")) return;
            Run(doc, "Reverse Justification", () =>
            {
                foreach (var t in tags)
                {
                    var r = t.HasLeader ? LeaderRef(t, doc) : null;
                    var end = r != null ? t.GetLeaderEnd(r) : null;
                    var h = t.TagHeadPosition;
                    if (end == null || h == null) continue;
                    t.TagHeadPosition = new XYZ(2 * end.X - h.X, h.Y, h.Z);
                    if (t.HasLeader && t.HasLeaderElbow(r)) { var el = t.GetLeaderElbow(r); t.SetLeaderElbow(r, new XYZ(2 * end.X - el.X, el.Y, el.Z)); }
                }
                foreach (var n in notes)
                    n.HorizontalAlignment = n.HorizontalAlignment == HorizontalTextAlignment.Left ? HorizontalTextAlignment.Right
                        : n.HorizontalAlignment == HorizontalTextAlignment.Right ? HorizontalTextAlignment.Left : n.HorizontalAlignment;
            });
        }

        /// <summary>Mirrors each annotation's leader about its own head: the elbow (and a free end)
        /// go to the other side.</summary>
        public static void Mirror(UIDocument uiDoc, Document doc)
        {
            var tags = SelectedTags(uiDoc, doc); var notes = SelectedNotes(uiDoc, doc);
            if (NothingSelected(tags, notes, "Mirror")) return;
            XYZ M(XYZ p, XYZ about) => p == null ? null : new XYZ(2 * about.X - p.X, p.Y, p.Z);
            Run(doc, "Mirror", () =>
            {
                foreach (var t in tags.Where(x => x.HasLeader && x.TagHeadPosition != null))
                {
                    var r = LeaderRef(t, doc);
                    if (r == null) continue;
                    var h = t.TagHeadPosition;
                    if (t.HasLeaderElbow(r)) t.SetLeaderElbow(r, M(t.GetLeaderElbow(r), h));
                    if (t.LeaderEndCondition == LeaderEndCondition.Free) t.SetLeaderEnd(r, M(t.GetLeaderEnd(r), h));
                }
                foreach (var n in notes)
                {
                    var ls = n.GetLeaders();
                    foreach (var l in ls) { l.Elbow = M(l.Elbow, n.Coord); l.End = M(l.End, n.Coord); }
                    n.SetLeaders(ls);
                }
            });
        }

        /// <summary>Sets the arrowhead of the selected leaders' types to one the user picks from
        /// the arrowhead types of the project.</summary>
        public static void ArrowType(UIDocument uiDoc, Document doc)
        {
            var tags = SelectedTags(uiDoc, doc); var notes = SelectedNotes(uiDoc, doc);
            if (NothingSelected(tags, notes, "Arrow Type")) return;
            var arrows = new FilteredElementCollector(doc).WhereElementIsElementType()
                .Where(e => e.Name.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 || e.Name.IndexOf("Dot", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(e => e.Name).Take(6).ToList();
            if (arrows.Count == 0) { DrabebexMsg.Task("Arrow Type", "No arrowhead types found in this project."); return; }
            int pick = DrabebexMsg.Ask("Arrow Type", "Arrowhead for the selected leaders", "Choose the arrowhead style.",
                DrabebexMsgKind.Question, arrows.Select(a => a.Name).Concat(new[] { "Cancel" }).ToArray());
            if (pick < 0 || pick >= arrows.Count) return;
            var types = tags.Cast<Element>().Concat(notes).Select(e => doc.GetElement(e.GetTypeId())).Where(t => t != null).Distinct().ToList();
            int set = 0;
            Run(doc, "Arrow Type", () =>
            {
                foreach (var t in types)
                {
                    var p = t.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD);
                    if (p != null && !p.IsReadOnly && p.Set(arrows[pick].Id)) set++;
                }
            });
            DrabebexMsg.Task("Arrow Type", $"Types updated: {set}");
        }

        /// <summary>The point of the n-th tag: each one steps down (or up) by the vertical offset
        /// and sits the horizontal offset to the chosen side.</summary>
        private static XYZ Slot(XYZ start, View v, int n, double hMm, string hDir, double vMm, string vDir)
        {
            double dx = PaperFt(v, hMm) * (hDir == "Left" ? -1 : 1);
            double dy = PaperFt(v, vMm) * (vDir == "Down" ? -1 : 1);
            return new XYZ(start.X + dx, start.Y + dy * n, start.Z);
        }

        private static ElementId DefaultTagType(LeaderToolsHandler h, Element el)
        {
            if (h.M2DefaultTagLookup == null || el?.Category == null) return ElementId.InvalidElementId;
            return h.M2DefaultTagLookup.TryGetValue(el.Category.Name, out var id) ? id : ElementId.InvalidElementId;
        }

        /// <summary>Places an elbow so the leader leaves the element at the given angle from
        /// horizontal and runs level into the head.</summary>
        private static void AngleElbow(IndependentTag t, Document doc, double angleDeg)
        {
            if (!t.HasLeader || Math.Abs(angleDeg) < 1e-9) return;
            var r = LeaderRef(t, doc);
            if (r == null) return;
            var end = t.GetLeaderEnd(r); var h = t.TagHeadPosition;
            double dy = h.Y - end.Y;
            double tan = Math.Tan(angleDeg * Math.PI / 180.0);
            if (Math.Abs(tan) < 1e-9) return;
            double dx = Math.Abs(dy / tan) * Math.Sign(h.X - end.X == 0 ? 1 : h.X - end.X);
            t.SetLeaderElbow(r, new XYZ(end.X + dx, h.Y, h.Z));
        }

        /// <summary>Mode 1: tags the elements the user picks one by one (ESC ends), each head one
        /// step further from the start point.</summary>
        public static void CreateTag(UIDocument uiDoc, Document doc, LeaderToolsHandler h)
        {
            var view = doc.ActiveView;
            if (h.TagPickPoint == null) return;
            int n = h.TagCounter + h.TagCounterBase;
            while (true)
            {
                Reference r;
                try { r = uiDoc.Selection.PickObject(ObjectType.Element, "Pick an element to tag (ESC to finish)"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                var el = doc.GetElement(r.ElementId);
                if (el == null || el is IndependentTag) continue;
                var head = Slot(h.TagPickPoint, view, n, h.TagHorizOffset, h.TagHorizDir, h.TagVertOffset, h.TagVertDir);
                Run(doc, "Create Tag", () =>
                {
                    var tag = IndependentTag.Create(doc, DefaultTagType(h, el), view.Id, new Reference(el), h.TagAddLeader, TagOrientation.Horizontal, head);
                    AngleElbow(tag, doc, h.TagLeaderAngle);
                });
                n++;
            }
            h.TagCounter = n - h.TagCounterBase;
            LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() => LeaderToolsPalette.ActiveWindow?.UpdateTagCounter(h.TagCounter));
        }

        /// <summary>Mode 1 Position: moves the tags the user picks one by one (ESC ends) to the
        /// next step from the start point.</summary>
        public static void PositionTags(UIDocument uiDoc, Document doc, LeaderToolsHandler h)
        {
            var view = doc.ActiveView;
            if (h.PosPickPoint == null) return;
            int n = h.PosCounter + h.PosCounterBase;
            while (true)
            {
                Reference r;
                try { r = uiDoc.Selection.PickObject(ObjectType.Element, "Pick a Tag to position (ESC to finish)"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                if (!(doc.GetElement(r.ElementId) is IndependentTag t)) continue;
                var head = Slot(h.PosPickPoint, view, n, h.PosHorizOffset, h.PosHorizDir, h.PosVertOffset, h.PosVertDir);
                Run(doc, "Position Tags", () => t.TagHeadPosition = head);
                n++;
            }
            h.PosCounter = n - h.PosCounterBase;
        }

        private static XYZ Center(Element e)
        {
            var bb = e.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) / 2;
        }

        /// <summary>Mode 2: tags every target with the chosen tag type, the head offset from the
        /// element's centre.</summary>
        public static void Mode2Create(UIDocument uiDoc, Document doc, LeaderToolsHandler h)
        {
            var view = doc.ActiveView;
            var targets = (h.M2TargetIds ?? new List<ElementId>()).Select(doc.GetElement).Where(e => e != null && !(e is IndependentTag)).ToList();
            if (targets.Count == 0) { DrabebexMsg.Task("Tag Tools", "No elements to tag."); return; }
            int made = 0;
            Run(doc, "Tag Tools Create", () =>
            {
                foreach (var el in targets)
                {
                    var c = Center(el);
                    if (c == null) continue;
                    var typeId = h.M2TagTypeId != null && h.M2TagTypeId != ElementId.InvalidElementId ? h.M2TagTypeId : DefaultTagType(h, el);
                    var head = Slot(c, view, 1, h.M2HorizOffset, h.M2HorizDir, h.M2VertOffset, h.M2VertDir);
                    var tag = IndependentTag.Create(doc, typeId, view.Id, new Reference(el), h.M2Leader, TagOrientation.Horizontal, head);
                    AngleElbow(tag, doc, h.M2LeaderAngle);
                    made++;
                }
            });
            DrabebexMsg.Task("Tag Tools", $"Tags created: {made}");
        }

        /// <summary>Mode 2 Position: moves the tags of every target to the offset from the
        /// element's centre.</summary>
        public static void Mode2Position(UIDocument uiDoc, Document doc, LeaderToolsHandler h)
        {
            var view = doc.ActiveView;
            var ids = new HashSet<ElementId>(h.M2TargetIds ?? new List<ElementId>());
            var tags = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => t.GetTaggedLocalElementIds().Any(ids.Contains)).ToList();
            if (tags.Count == 0) { DrabebexMsg.Task("Tag Tools", "No tags of the targets in this view."); return; }
            Run(doc, "Tag Tools Position", () =>
            {
                foreach (var t in tags)
                {
                    var c = Center(doc.GetElement(t.GetTaggedLocalElementIds().First()));
                    if (c == null) continue;
                    t.TagHeadPosition = Slot(c, view, 1, h.M2HorizOffset, h.M2HorizDir, h.M2VertOffset, h.M2VertDir);
                    AngleElbow(t, doc, h.M2LeaderAngle);
                }
            });
            DrabebexMsg.Task("Tag Tools", $"Tags positioned: {tags.Count}");
        }

        /// <summary>Puts the elbow of each selected leader level with its head, the offset away
        /// from the leader end to the chosen side.</summary>
        public static void OffsetElbow(UIDocument uiDoc, Document doc, LeaderToolsHandler h)
        {
            var tags = SelectedTags(uiDoc, doc).Where(t => t.HasLeader).ToList();
            var notes = SelectedNotes(uiDoc, doc).Where(n => n.LeaderCount > 0).ToList();
            if (NothingSelected(tags, notes, "Offset Elbow")) return;
            double d = PaperFt(doc.ActiveView, h.LdrOffsetHorizMm) * (h.LdrOffsetDirection == 1 ? -1 : 1);
            Run(doc, "Offset Elbow", () =>
            {
                foreach (var t in tags)
                {
                    var r = LeaderRef(t, doc);
                    if (r == null) continue;
                    var end = t.GetLeaderEnd(r);
                    t.SetLeaderElbow(r, new XYZ(end.X + d, t.TagHeadPosition.Y, end.Z));
                }
                foreach (var n in notes)
                {
                    var ls = n.GetLeaders();
                    foreach (var l in ls) l.Elbow = new XYZ(l.End.X + d, n.Coord.Y, l.End.Z);
                    n.SetLeaders(ls);
                }
            });
        }

        /// <summary>Sets the angle of each selected tag's leader from horizontal.</summary>
        public static void AngleLeader(UIDocument uiDoc, Document doc, LeaderToolsHandler h)
        {
            var tags = SelectedTags(uiDoc, doc).Where(t => t.HasLeader).ToList();
            if (tags.Count == 0) { DrabebexMsg.Task("Angle Leader", "Select Tags with leaders first."); return; }
            Run(doc, "Angle Leader", () => { foreach (var t in tags) AngleElbow(t, doc, h.LdrAngleDeg); });
        }
    }
}
