namespace DRABEBEX
{
    /// <summary>One cable of the catalog as Write Wire Info offers it: its size, material,
    /// insulation and the name its wire type carries.</summary>
    public class CableDefinition
    {
        public string Size { get; set; }
        public string Material { get; set; }
        public string Insulation { get; set; }
        public string DisplayName { get; set; }
    }
}
