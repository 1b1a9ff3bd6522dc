namespace DRABEBEX
{
    /// <summary>What the sheet options dialog is asked for: new sheets, or copies of one or several.</summary>
    internal enum SgDlgMode { New, Duplicate1, DuplicateMany }
}
