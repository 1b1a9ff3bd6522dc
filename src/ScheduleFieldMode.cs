namespace DRABEBEX
{
    /// <summary>Which extra fields QtoScheduleHandler adds after Level, Family and Type.</summary>
    public enum ScheduleFieldMode
    {
        None,
        All,
        Pick,
        Basic
    }
}
