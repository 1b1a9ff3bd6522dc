using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRABEBEX
{
    /// <summary>A rule set as it is stored in a profile or a rule filter.</summary>
    [DataContract]
    internal class SfSavedSet
    {
        [DataMember] public bool IsAnd { get; set; }
        [DataMember] public List<SfSavedRule> Rules { get; set; } = new List<SfSavedRule>();
        [DataMember] public List<SfSavedSet> Sets { get; set; } = new List<SfSavedSet>();
    }
}
