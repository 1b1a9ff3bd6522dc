/*
 * Tests the smart filter engine. Rule sets of parameter conditions combine by AND or OR, nest
 * other sets, and use Category and Family pseudo-parameters. The tests also check single condition
 * checks and a saved profile's round trip through DataContract JSON. A fixture places two
 * Downlights and two Panels whose Comments are "EM circuit", "normal", "EM feed" and empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class SmartFilterTests
    {
        static (Model m, List<Element> els) Elements()
        {
            var m = new Model();
            var els = new List<Element>
            {
                m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", XYZ.Zero),
                m.Instance(BuiltInCategory.OST_LightingFixtures, "Downlight", new XYZ(2, 0, 0)),
                m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(4, 0, 0)),
                m.Instance(BuiltInCategory.OST_ElectricalEquipment, "Panel", new XYZ(6, 0, 0)),
            };
            // The fourth element gets an empty comment, which the "has no value" checks below rely
            // on.
            string[] comments = { "EM circuit", "normal", "EM feed", "" };
            m.Tx(() => { for (int i = 0; i < els.Count; i++) els[i].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(comments[i]); });
            return (m, els);
        }

        [Fact]
        public void Filter_ARuleOnCommentsPicksJustTheMatchingElementsOfBothCategories()
        {
            var (m, els) = Elements();
            var set = new SfSet();
            // The rule value "em" matches the upper-case "EM" comments, so contains ignores case
            // here, and "normal" has no "em" in it.
            set.Rules.Add(new SfRule { ParamName = "Comments", Condition = "contains", Value = "em", Source = "Instance" });
            Assert.Equal(new[] { els[0].Id, els[2].Id }, els.Where(e => SfEngine.EvalSet(e, set)).Select(e => e.Id));

            // an OR set with a category pseudo-parameter adds the other panel
            var or = new SfSet { IsAnd = false };
            or.Sets.Add(set);
            or.Rules.Add(new SfRule { ParamName = "Category", Condition = "equals", Value = "Electrical Equipment" });
            // The second panel now passes through the category rule, while the Downlight commented
            // "normal" still fails both.
            Assert.Equal(new[] { els[0].Id, els[2].Id, els[3].Id }, els.Where(e => SfEngine.EvalSet(e, or)).Select(e => e.Id));
            // The number 12 is compared with 10, not the text "12 mm".
            Assert.True(SfEngine.EvalCondition(new SfVal { HasValue = true, HasNum = true, Num = 12, Text = "12 mm" }, "greater than", "10"));
            // An empty comment counts as having no value.
            Assert.True(SfEngine.EvalCondition(SfEngine.ReadParam(els[3], "Comments", "Instance"), "has no value", ""));
            Assert.Equal("Electrical", SfDiscipline.Classify("Lighting Fixtures"));
        }

        [Fact]
        public void SavedSets_ASetRoundTripsThroughItsJsonAndEvaluatesTheSame()
        {
            var (m, els) = Elements();
            // The Family rule AND a nested OR of "begins with EM" or "has no value" passes els[2],
            // with "EM feed", and els[3], with an empty comment.
            var saved = new SfSavedSet
            {
                IsAnd = true,
                Rules = new List<SfSavedRule> { new SfSavedRule { ParamName = "Family", Condition = "equals", Value = "Panel" } },
                Sets = new List<SfSavedSet> { new SfSavedSet { IsAnd = false, Rules = new List<SfSavedRule> {
                    new SfSavedRule { ParamName = "Comments", Condition = "begins with", Value = "EM", ParamSource = "Instance" },
                    new SfSavedRule { ParamName = "Comments", Condition = "has no value" } } } },
            };
            var profile = new SfProfile { Name = "EM panels", RuleSet = saved, SelectedCategories = new List<string> { "Electrical Equipment" } };
            var ser = new DataContractJsonSerializer(typeof(List<SfProfile>));
            byte[] json;
            // The profile list is serialized to bytes and then read back into new objects, so the
            // set evaluated afterwards comes only from the JSON.
            using (var ms = new MemoryStream()) { ser.WriteObject(ms, new List<SfProfile> { profile }); json = ms.ToArray(); }
            List<SfProfile> back;
            using (var ms = new MemoryStream(json)) back = (List<SfProfile>)ser.ReadObject(ms);

            // FromSavedSet turns the saved form into a live set, and both copies must pick the
            // same elements.
            var before = els.Where(e => SfEngine.EvalSet(e, SfEngine.FromSavedSet(saved))).Select(e => e.Id).ToList();
            var after = els.Where(e => SfEngine.EvalSet(e, SfEngine.FromSavedSet(back.Single().RuleSet))).Select(e => e.Id).ToList();
            Assert.Equal(new[] { els[2].Id, els[3].Id }, before);
            Assert.Equal(before, after);
            Assert.Equal("Electrical Equipment", back.Single().SelectedCategories.Single());
        }
    }
}
