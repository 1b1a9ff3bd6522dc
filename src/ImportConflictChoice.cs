namespace DRABEBEX
{
    /// <summary>What to do when a family being imported is already in the project.</summary>
    internal enum ImportConflictChoice { SkipIfExists, LoadUpdate }
}
