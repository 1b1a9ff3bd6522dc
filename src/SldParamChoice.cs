namespace DRABEBEX
{
    /// <summary>The answer of SldParamsWindow: add the parameters, skip them this time, never ask again, or cancel.</summary>
    public enum SldParamChoice
    {
        Add,
        Skip,
        DontAsk,
        Cancel
    }
}
