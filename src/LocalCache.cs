namespace DRABEBEX;

/// <summary>The licence cache that LicenseManager writes after an online check and reads offline.</summary>
internal class LocalCache
{
    public string LicenseKey { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime LastValidated { get; set; }
    public DateTime? ValidUntil { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string MachineId { get; set; } = "";
    public string Signature { get; set; } = "";
}
