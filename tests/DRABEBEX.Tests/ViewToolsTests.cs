/*
 * Tests AlignedSectionCommand's helpers that turn a plan's view range into a height span and
 * report the project's length unit, and then the staged state of a VmViewRow. The state checks
 * show that a renamed view counts as modified even when its values are back to the originals, and
 * that deletion overrides any other state.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class ViewToolsTests
    {
        [Fact]
        public void SectionAndBoxTakeTheirHeightFromThePlansViewRange()
        {
            var m = new Model();
            // With a level at 12, a cut plane tied to the level above with an offset of -1 gives
            // the top of 11.
            var upper = m.Tx(() => Level.Create(m.Doc, 12));
            m.Tx(() =>
            {
                var r = m.Plan.GetViewRange();
                r.SetLevelId(PlanViewPlane.CutPlane, PlanViewRange.LevelAbove); r.SetOffset(PlanViewPlane.CutPlane, -1);
                r.SetOffset(PlanViewPlane.BottomClipPlane, 0.5);
                r.SetOffset(PlanViewPlane.ViewDepthPlane, -2);
                m.Plan.SetViewRange(r);
            });
            Assert.True(AlignedSectionCommand.GetSourceZRange(m.Doc, m.Plan, new List<XYZ[]>(), out double bot, out double top));
            Assert.Equal(11, top, 9);     // one level up, less the offset
            Assert.Equal(-2, bot, 9);     // the view depth lies below the bottom clip
            var r2 = m.Plan.GetViewRange();
            r2.SetLevelId(PlanViewPlane.CutPlane, PlanViewRange.Unlimited);
            // A cut plane set to Unlimited has no elevation, so ClipElevation gives null.
            Assert.Null(AlignedSectionCommand.ClipElevation(m.Doc, m.Plan, r2, PlanViewPlane.CutPlane, true));
            // feet and fractional inches: the window's lengths are in feet, and labelled so
            m.Doc.GetUnits().SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.FeetFractionalInches));
            AlignedSectionCommand.ProjectLengthUnit(m.Doc, out double toFeet, out string label);
            Assert.Equal((1.0, "ft"), (toFeet, label));
        }
            [Fact]
        public void ViewManagerRows_StageStateWithDeletePrecedence()
        {
            var row = new VmViewRow { Id = new ElementId(5L), OrigName = "Level 1", ViewName = "Level 1", Vals = new List<string> { "1 : 100", "" }, Orig = new List<string> { "1 : 100", "" } };
            Assert.Equal("Unmodified", row.State);
            row.Vals[1] = "A101";
            Assert.Equal("Modified", row.State);
            row.Vals[1] = ""; row.ViewName = "Level 1 - Power";
            Assert.Equal("Modified", row.State);
            row.IsDeleted = true;
            Assert.Equal("ToDelete", row.State);
            // A new row is not counted as modified even though its name differs from the original.
            Assert.False(new VmViewRow { IsNew = true, OrigName = "a", ViewName = "b" }.IsModified);

        }
    }
}
