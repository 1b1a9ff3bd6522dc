namespace DRABEBEX
{
    /// <summary>Where FamilyWorksetDialog's workset assignment applies.</summary>
    internal enum AssignScopeMode
    {
        EntireProject,
        ChosenViews
    }
}
