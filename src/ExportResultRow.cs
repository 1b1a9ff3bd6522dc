namespace DRABEBEX
{
    /// <summary>What became of one exported family.</summary>
    internal class ExportResultRow
    {
        public string Family { get; set; } = "";
        public string Status { get; set; } = "";
        public string Location { get; set; } = "";
        public string Reason { get; set; } = "";
    }
}
