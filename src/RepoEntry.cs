using System.Runtime.Serialization;

namespace DRABEBEX
{
    /// <summary>A family repository: a named folder families are exported to and imported from.</summary>
    [DataContract]
    internal class RepoEntry
    {
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string Path { get; set; } = "";
        public override string ToString() => Name;
    }
}
