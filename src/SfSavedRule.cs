using System.Runtime.Serialization;

namespace DRABEBEX
{
    /// <summary>A rule as it is stored in a profile or a rule filter.</summary>
    [DataContract]
    internal class SfSavedRule
    {
        [DataMember] public string ParamName { get; set; }
        [DataMember] public string Condition { get; set; }
        [DataMember] public string Value { get; set; }
        [DataMember] public string ParamSource { get; set; }
    }
}
