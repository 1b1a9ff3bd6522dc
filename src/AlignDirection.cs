namespace DRABEBEX
{
    /// <summary>The side that AlignDirectionDialog offers to align to.</summary>
    internal enum AlignDirection
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
