namespace DRABEBEX
{
    /// <summary>The kind of a DrabebexMsg message: it picks the icon and the accent colour.</summary>
    internal enum DrabebexMsgKind
    {
        Info,
        Success,
        Warning,
        Error,
        Question
    }
}
