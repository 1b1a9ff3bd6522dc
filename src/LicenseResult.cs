namespace DRABEBEX;

/// <summary>What a licence check returns: the status, the text for the user, and the session it opened.</summary>
public class LicenseResult
{
    public LicenseStatus Status { get; set; }
    public string Message { get; set; } = "";
    public string? SessionId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Signature { get; set; }
    public string? LastValidated { get; set; }
}
