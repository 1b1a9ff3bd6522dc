using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DRABEBEX
{
    /// <summary>A named colour ramp of the user's own.</summary>
    [DataContract]
    internal class SfColorRamp
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public List<SfColorStop> Stops { get; set; } = new List<SfColorStop>();
    }
}
