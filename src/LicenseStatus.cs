namespace DRABEBEX;

/// <summary>The outcome of a licence check.</summary>
public enum LicenseStatus
{
    Valid,
    Trial,
    Invalid,
    Expired,
    Conflict
}
