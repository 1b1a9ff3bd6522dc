namespace DRABEBEX
{
    /// <summary>What became of one imported family.</summary>
    internal class ImportResultRow
    {
        public string FamilyName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Reason { get; set; } = "";
    }
}
