using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class AnnotationToolsTests
    {
        private static IndependentTag[] ThreeTags(Model m)
        {
            var tags = new IndependentTag[3];
            for (int i = 0; i < 3; i++)
            {
                var fi = m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(i * 4, 0, 0));
                int k = i;
                tags[i] = m.Tx(() => IndependentTag.Create(m.Doc, m.Plan.Id, new Reference(fi), true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, new XYZ(k * 4 + 1 + k, 3 + k, 0)));
            }
            m.UiDoc.Selection.SetElementIds(tags.Select(t => t.Id).ToList());
            return tags;
        }

        [Fact]
        public void LeaderVerticalPutsEveryElbowAtTheLowestHead()
        {
            var m = new Model();
            var tags = ThreeTags(m);
            string msg = "";
            Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, LeaderAlignCore.Run(m.UiDoc, false, ref msg));
            Assert.All(tags, t => Assert.Equal(3.0, t.GetLeaderElbow(new Reference(m.Doc.GetElement(t.GetTaggedLocalElementIds().First()))).Y, 9));
        }

        [Fact]
        public void AlignHeadsLinesTheHeadsUpOnThePickedTag()
        {
            var m = new Model();
            var tags = ThreeTags(m);
            m.UiDoc.Selection.Answers.Enqueue(tags[1]);
            Model.Quietly(() => LeaderToolsActions.AlignHeads(m.UiDoc, m.Doc));
            // The heads spread more across X than up Y, so they are put on one row.
            Assert.All(tags, t => Assert.Equal(tags[1].TagHeadPosition.Y, t.TagHeadPosition.Y, 9));
        }
    }
}
