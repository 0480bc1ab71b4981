namespace MidaRa.Services.License;

/// <summary>Outcome of a license validation probe.</summary>
public enum LicenseCheckStatus
{
    /// <summary>
    /// Valid is the zero value, so a default-initialised status reads as Valid.
    /// </summary>
    Valid,
    Lapsed,
    NoKey,
    Rejected,
    Unreachable
}
