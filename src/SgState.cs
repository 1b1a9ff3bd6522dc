namespace DRABEBEX
{
    /// <summary>Row states of the Sheet Creator grids, as the state converters read them.</summary>
    internal static class SgState
    {
        public const int Unchanged = 0, Modified = 1, New = 2, Delete = 3;
    }
}
