namespace DRABEBEX
{
    /// <summary>One rename as the preview shows it; Tag is the FamilyRow or TypeRow it renames.</summary>
    internal class PreviewRow
    {
        public string Category { get; set; } = "";
        public string CurrentName { get; set; } = "";
        public string NewName { get; set; } = "";
        public string ObjectKind { get; set; } = "";
        public object Tag { get; set; }
    }
}
