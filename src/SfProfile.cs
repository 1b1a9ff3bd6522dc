using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRABEBEX
{
    /// <summary>A saved Smart Filter setup: scope, discipline, ticked categories, the simple rule,
    /// the rule set and the Visualize choices.</summary>
    [DataContract]
    internal class SfProfile
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string ScopeStr { get; set; }
        [DataMember] public string Discipline { get; set; }
        [DataMember] public List<string> SelectedCategories { get; set; } = new List<string>();
        [DataMember] public SfSavedRule SimpleRule { get; set; }
        [DataMember] public SfSavedSet RuleSet { get; set; }
        [DataMember] public string VisParam { get; set; }
        [DataMember] public string VisSource { get; set; }
        [DataMember] public bool VisGradient { get; set; }
        [DataMember] public string VisGradientName { get; set; }
    }
}
