using System.Runtime.Serialization;

namespace DRABEBEX
{
    /// <summary>A colour at a position (0–1) along a ramp.</summary>
    [DataContract]
    internal class SfColorStop
    {
        [DataMember] public double Position { get; set; }
        [DataMember] public byte R { get; set; }
        [DataMember] public byte G { get; set; }
        [DataMember] public byte B { get; set; }
    }
}
