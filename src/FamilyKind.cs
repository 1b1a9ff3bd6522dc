namespace DRABEBEX
{
    /// <summary>A loadable family (its own .rfa) or a system family (walls, ducts …).</summary>
    internal enum FamilyKind { Loadable, System }
}
