namespace DRABEBEX
{
    /// <summary>A placeholder sheet to turn into a real sheet, with the sheet it copies (if any)
    /// and what to bring over from it.</summary>
    internal class SgPhConvRow
    {
        public SgSheetRow Placeholder { get; set; }
        public SgSheetRow Template { get; set; }
        public bool Views { get; set; }
        public bool Legends { get; set; }
        public bool Schedules { get; set; }
    }
}
