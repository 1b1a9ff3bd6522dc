/*
 * Tests for cable tray drawing, connecting equipment, editing a run, section sizing, section
 * drafting and label refresh. TrayType builds a "Ladder" type whose routing preferences hold an
 * elbow rule, so corners can receive a fitting. Window presets a DrawCableTrayWindow with previews
 * and extras switched off, so the command's work can run without its dialog. Private command
 * methods are called by name through Model.Call with an object[] of arguments. Values the method
 * writes back, such as a message or a count, are read from the same array afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace DRABEBEX.Tests
{
    public class CableTrayTests
    {
        static CableTrayType TrayType(Model m)
            => m.Tx(() =>
            {
                // The elbow symbol must exist before the rule that refers to it by Id.
                var elbow = FamilySymbol.Create(m.Doc, BuiltInCategory.OST_CableTrayFitting, "Tray Elbow", "Standard");
                var t = new CableTrayType(m.Doc) { Name = "Ladder" };
                // Registers that elbow as the rule for the Elbows group, which is what joins two
                // trays at a corner.
                t.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(elbow.Id, "elbow"));
                return t;
            });

        static DrawCableTrayWindow Window(Model m, CableTrayType type, string mode)
        {
            // Sizes are in millimetres: 300 wide, 100 high, with a 2500 offset.
            var w = new DrawCableTrayWindow(new List<CableTrayType> { type }, "Level 1", 300)
            {
                Mode = mode, WidthMm = 300, HeightMm = 100, OffsetMm = 2500, ConnectAvoid = "off", EquipAvoid = "off", CrossMode = "cross",
                DrawPreview = false, ReplaceOld = false, AutoEl = false, DrawReal = false, ArcDeg = 15, JoinMm = 15,
            };
            w.TypeId = type.Id;
            return w;
        }

        [Fact]
        public void DrawCableTray_TwoJoinedDetailLinesGiveTwoJoinedTraysOfTheChosenSizeAndElevation()
        {
            var m = new Model();
            var type = TrayType(m);
            // Two detail lines meeting at (20, 0) form an L, 20 ft along X and then 15 ft along Y.
            // Both are selected so DoDraw works on them.
            var a = m.Line(0, 0, 20, 0);
            var b = m.Line(20, 0, 20, 15);
            m.UiDoc.Selection.SetElementIds(new List<ElementId> { a.Id, b.Id });
            var win = Window(m, type, "draw");
            Model.Quietly(() => Model.Call(typeof(DrawCableTrayCommand), "DoDraw", m.UiDoc, m.Doc, m.Plan, win, null));

            var trays = new FilteredElementCollector(m.Doc).OfClass(typeof(CableTray)).Cast<CableTray>().ToList();
            Assert.Equal(2, trays.Count);
            foreach (var t in trays)
            {
                // Parameters hold feet, so multiplying by 304.8 gives millimetres.
                Assert.Equal(300, t.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble() * 304.8, 3);
                Assert.Equal(100, t.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble() * 304.8, 3);
                var c = ((LocationCurve)t.Location).Curve;
                // The centreline sits at (2500 + 50) / 304.8 ft, the 2500 mm offset plus half the
                // 100 mm height.
                Assert.Equal((2500 + 50) / 304.8, c.GetEndPoint(0).Z, 6);
            }
            // joined at the corner by the elbow
            Assert.All(trays, t => Assert.Contains(t.ConnectorManager.Connectors.Cast<Connector>(), c => c.IsConnected));
        }
    
        [Fact]
        public void DrawCableTray_ARunConnectedToEquipmentFollowsItWhenTheEquipmentMoves()
        {
            var m = new Model();
            var type = TrayType(m);
            // Two panels with cable tray/conduit connectors, at (0, 0, 0) and (30, 20, 0).
            var a = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(0, 0, 0), Domain.DomainCableTrayConduit);
            var b = m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(30, 20, 0), Domain.DomainCableTrayConduit);
            var win = Window(m, type, "connect");
            // Connect mode settings. EquipAvoid is "skip" here, which decides the outcome of the
            // failed redraw below.
            win.ConnectOp = "el"; win.ConnectRoute = "hv"; win.ConnectElevMm = 3000; win.ConnectTrayElev = false; win.ConnectPreview = false;
            win.ConnectReal = false; win.ConnectPickPt = false; win.ConnectChain = "off"; win.AutoClearMm = 50; win.AutoSlopeDeg = 30; win.EquipAvoid = "skip";
            var app = new Autodesk.Revit.UI.UIControlledApplication(new AddInId(Guid.NewGuid()));
            // Paired with Shutdown in the finally block, so the lock set up on this application is
            // torn down even when an assertion fails.
            CtEquipLock.Init(app);
            try
            {
                // args[7] is the slot the test reads back as the failure message after the call.
                object[] args = { m.UiDoc, m.Doc, a, b, false, m.Plan, win, null!, 0, false };
                Model.Quietly(() => Assert.True((bool)Model.Call(typeof(DrawCableTrayCommand), "ConnectOne", args), (string)args[7]));
                // After the connection, b carries exactly one lock record.
                Assert.Single(CtEquipLock.Read(b, out _));
                // Far is the greatest Y over every tray end point, which is how far the run
                // reaches toward b.
                double Far() => new FilteredElementCollector(m.Doc).OfClass(typeof(CableTray)).Cast<CableTray>()
                    .SelectMany(t => new[] { ((LocationCurve)t.Location).Curve.GetEndPoint(0), ((LocationCurve)t.Location).Curve.GetEndPoint(1) }).Max(p => p.Y);
                // b stands at Y = 20, so the run reaches 20 ft, checked to one decimal place.
                Assert.Equal(20, Far(), 1);

                // Moving b 10 ft along +Y takes it to Y = 30, and the run must follow it there.
                Model.Quietly(() => m.Tx(() => ElementTransformUtils.MoveElement(m.Doc, b.Id, new XYZ(0, 10, 0))));
                Assert.Equal(30, Far(), 1);
                Assert.Single(CtEquipLock.Read(b, out _));
                // After the follow-up redraw, b no longer counts as moved.
                Assert.False(CtEquipLock.Moved(b));

                // a redraw that fails (equipment in the way, skipped) is rolled back alone: the run stays
                int trays = new FilteredElementCollector(m.Doc).OfClass(typeof(CableTray)).GetElementCount();
                // A third panel at Y = 35 and the run's 3000 mm elevation stands in the path of
                // the next 10 ft move, which would take b to Y = 40.
                m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(30, 35, 3000 / 304.8));
                Model.Quietly(() => m.Tx(() => ElementTransformUtils.MoveElement(m.Doc, b.Id, new XYZ(0, 10, 0))));
                // Neither the tray count nor the reach changes: the run stays at 30 ft.
                Assert.Equal(trays, new FilteredElementCollector(m.Doc).OfClass(typeof(CableTray)).GetElementCount());
                Assert.Equal(30, Far(), 1);
            }
            finally { CtEquipLock.Shutdown(app); }
        }
    
        /// <summary>
        /// Three feeders from MDB: the second has a "2//" prefix, and the third names an earth
        /// panel. Dia is the cable's outer diameter in mm.
        /// </summary>
        static List<CableTrayRow> Rows() => new List<CableTrayRow>
        {
            new CableTrayRow { Desc = "(4X95)mm² CU/XLPE", From = "MDB", To = "DB-1", Dia = 40 },
            new CableTrayRow { Desc = "2//(4X50)mm² CU/XLPE", From = "MDB", To = "DB-2", Dia = 30 },
            new CableTrayRow { Desc = "(4X16)mm² CU/XLPE", From = "MDB", To = "DB-3", Dia = 20, EarthName = "EB-3" },
        };

        [Fact]
        public void CableTraySection_WidthFromTheCablesAndTheStandardTrayThatFits()
        {
            // Expand repeats each row by its quantity, so three rows become four.
            var rows = CableTrayCalc.Expand(Rows());
            Assert.Equal(4, rows.Count);                       // the 2// cable runs twice
            // pieces 40, 30, 30, 20 with 10 gap and 10 side: lefts 30, 120, 190, 260 -> 260 + 20 + 10 + 10
            double req = CableTrayCalc.RequiredRows(rows, 10, 10);
            Assert.Equal(300, req, 6);
            // A requirement of exactly 300 gets the listed 300 tray.
            Assert.Equal(300, CableTrayCalc.Standard(req, CableTrayCalc.ParseWidths("100, 200, 300, 400")));
            // 500 is above the largest listed width (400), and 0 means no standard tray fits.
            Assert.Equal(0, CableTrayCalc.Standard(500, CableTrayCalc.ParseWidths("100, 200, 300, 400")));
        }

        [Fact]
        public void CableTraySection_QuantityAndEarthAreReadFromTheCableText()
        {
            // SplitQty reads a leading "n//" count and returns the text after it.
            Assert.Equal(3, CableTrayCalc.SplitQty("3//(4X95)mm² CU", out string body));
            Assert.Equal("(4X95)mm² CU", body);
            // Without a prefix the count is 0, yet Expand still keeps such a row once, as the
            // count of 4 above shows.
            Assert.Equal(0, CableTrayCalc.SplitQty("(4X95)mm² CU", out _));
            // A leading "2X" before the bracket is read as two cables in parallel.
            Assert.Equal(2, CableTrayCalc.Parallel("2X(4X95)mm² CU"));
            Assert.Equal(CableTrayCalc.CoreKind.Core1, CableTrayCalc.Kind("(1X240)mm² CU"));
            // The multiplication sign is read the same as the letter X.
            Assert.Equal(CableTrayCalc.CoreKind.Core1, CableTrayCalc.Kind("(1×240)mm² CU"));
            // Three cores plus a smaller fourth ("+50") give Core4Reduced.
            Assert.Equal(CableTrayCalc.CoreKind.Core4Reduced, CableTrayCalc.Kind("(3X95+50)mm² CU"));
        }

        /// <summary>
        /// The drafting view family type and the "2.5mm" text type are created first; the section
        /// is then drawn from the three rows with width 300 and spacing 10 and 10.
        /// </summary>
        static (Model m, ViewDrafting view) Section()
        {
            var m = new Model();
            m.Tx(() => { ViewFamilyType.Create(m.Doc, ViewFamily.Drafting, "Drafting View"); new TextNoteType(m.Doc) { Name = "2.5mm" }; });
            var view = CableTraySection.Create(m.Doc, Rows(), 300, 10, 10);
            return (m, view);
        }

        static List<string> Froms(Model m, View v) => new FilteredElementCollector(m.Doc, v.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
            .Select(t => t.Text).Where(t => t.StartsWith("MDB")).ToList();

        [Fact]
        public void CableTraySection_DrawsTheCablesInADraftingViewInTheirOrder()
        {
            var (m, view) = Section();
            var texts = new FilteredElementCollector(m.Doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();
            Assert.Contains(texts, t => t.Contains("SECTION 1-1"));
            // FindIndex gives -1 for a missing text, hence the i1 >= 0 check. The ordering check
            // relies on the collector returning the notes in the order they were drawn.
            int i1 = texts.FindIndex(t => t.Contains("DB-1")), i2 = texts.FindIndex(t => t.Contains("DB-2")), i3 = texts.FindIndex(t => t.Contains("DB-3"));
            Assert.True(i1 >= 0 && i1 < i2 && i2 < i3);
            Assert.Contains(texts, t => t.Contains("(4X16)mm² CU/XLPE") && t.Contains("+ EB-3"));   // the earth panel's name under its cable
        }

        [Fact]
        public void EditSection_ReorderedCablesAreRedrawnInTheNewOrder()
        {
            var (m, view) = Section();
            // Exactly one section is stored; Key identifies it for Apply, and Value carries its No
            // and Rows.
            var sec = CtSecStore.FindAll(m.Doc).Single();
            var label = m.Tx(() =>
            {
                var tn = TextNote.Create(m.Doc, m.Plan.Id, XYZ.Zero, "", new TextNoteOptions(new FilteredElementCollector(m.Doc).OfClass(typeof(TextNoteType)).FirstElementId()));
                // The new note is marked as a label of this section's number with no tray
                // (InvalidElementId), so Apply must rewrite its text.
                CtLabelSync.Mark(tn, sec.Value.No, "I", ElementId.InvalidElementId);
                return tn;
            });
            var rows = sec.Value.Rows;
            // Reverses the stored list in place; Apply receives that reversed list.
            rows.Reverse();
            EditSectionCommand.Apply(m.Doc, sec.Key, rows, false);
            Assert.True(label.Text.IndexOf("DB-3") >= 0 && label.Text.IndexOf("DB-3") < label.Text.IndexOf("DB-1"), label.Text);
            var after = CtSecStore.FindAll(m.Doc).Single().Value.Rows.Select(r => r.To).ToList();
            Assert.Equal(new[] { "DB-3", "DB-2", "DB-1" }, after);
            var texts = new FilteredElementCollector(m.Doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();
            // each table row reads O.D, feeder, TO, FROM, NO.
            Assert.Equal("1", texts[texts.IndexOf("DB-3") + 2]);
            Assert.Equal("3", texts[texts.IndexOf("DB-1") + 2]);
        }

        [Fact]
        public void RefreshLabels_ATraysNewWidthReachesItsPlanLabel_ByItselfAndOnRequest()
        {
            var m = new Model();
            var type = TrayType(m);
            // A 20 ft tray along X at Z = 10, set to 300 mm wide.
            var tray = m.Tx(() => CableTray.Create(m.Doc, type.Id, new XYZ(0, 0, 10), new XYZ(20, 0, 10), m.Level.Id));
            m.Tx(() => tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(300 / 304.8));
            var tnType = m.Tx(() => new TextNoteType(m.Doc) { Name = "2.5mm" });
            var label = m.Tx(() =>
            {
                // The label's second line (after "\r") carries the 300x100 size, and Mark ties the
                // label to this tray.
                var tn = TextNote.Create(m.Doc, m.Plan.Id, new XYZ(5, 5, 0), "C1  FROM (MDB) TO (DB-1)\rAT CABLE TRAY (300x100)", new TextNoteOptions(tnType.Id));
                CtLabelSync.Mark(tn, 1, "I", tray.Id);
                return tn;
            });
            // While CtLabelUpdater is registered, a width change to 400 mm rewrites only the size
            // part of the label; its first line is left as it was.
            CtLabelUpdater.Register(new AddInId(Guid.NewGuid()));
            try
            {
                m.Tx(() => tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(400 / 304.8));
                Assert.Contains("AT CABLE TRAY (400x", label.Text);
                Assert.StartsWith("C1  FROM (MDB) TO (DB-1)", label.Text);
            }
            finally { CtLabelUpdater.Unregister(); }

            // After Unregister, the change to 500 mm reaches the label only when the refresh
            // command's Execute runs.
            m.Tx(() => tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(500 / 304.8));
            Model.Quietly(() => new RefreshCableTrayLabelsCommand().Execute(new Autodesk.Revit.UI.ExternalCommandData(m.UiApp), ref Unused, new ElementSet()));
            Assert.Contains("AT CABLE TRAY (500x", label.Text);
        }
        /// <summary>
        /// Receives the message that Execute writes back through ref.
        /// </summary>
        static string Unused = "";
    
        [Fact]
        public void EditCableTray_ARunRebuiltWithANewWidthHasItOnEveryTray()
        {
            var m = new Model();
            var type = TrayType(m);
            var pts = new List<XYZ> { new XYZ(0, 0, 10), new XYZ(20, 0, 10), new XYZ(20, 15, 10) };
            // Two trays forming an L that turns at (20, 0, 10).
            var old = m.Tx(() => new List<Element> { CableTray.Create(m.Doc, type.Id, pts[0], pts[1], m.Level.Id), CableTray.Create(m.Doc, type.Id, pts[1], pts[2], m.Level.Id) });
            var created = new List<ElementId>();
            // In args, index 4 is the new width (450 mm in feet) and index 10 the list of created
            // ids. Index 11 is the count read back below, and index 12 is the failure message.
            object[] args = { m.Doc, old, pts, old[0], 450 / 304.8, 0.0, null!, null!, null!, null!, created, 0, null! };
            Assert.True((bool)m.Tx(() => Model.Call(typeof(DrawCableTrayCommand), "EditRebuild", args)), (string)args[12]);
            var trays = new FilteredElementCollector(m.Doc).OfClass(typeof(CableTray)).Cast<CableTray>().ToList();
            Assert.Equal(2, trays.Count);
            Assert.All(trays, t => Assert.Equal(450, t.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble() * 304.8, 3));
            Assert.Equal(0, (int)args[11]);   // joined at the corner
        }
    }
}
