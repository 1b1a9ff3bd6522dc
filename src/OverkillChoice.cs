namespace DRABEBEX
{
    /// <summary>What the user chose in the Overkill dialog.</summary>
    public enum OverkillChoice
    {
        Cancelled
    }
}
