namespace DRABEBEX
{
    /// <summary>Placeholder rows: Live is a sheet as it stands in the model.</summary>
    internal static class SgRowState
    {
        public const int Live = SgState.Unchanged, Modified = SgState.Modified, New = SgState.New, Delete = SgState.Delete;
    }
}
