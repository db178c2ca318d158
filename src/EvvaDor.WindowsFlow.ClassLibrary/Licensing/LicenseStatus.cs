namespace EvvaDor.WindowsFlow.ClassLibrary.Licensing;

/// <summary>
/// Result of a licence check for this machine.
/// </summary>
public enum LicenseStatus
{
    Valid,       // >= 0 days left
    Expired,     // past the expires date
    NotStarted,  // before the issued date
    Missing,     // license file not present
    /// <summary>
    /// Covers any licence that exists but cannot be trusted or read.
    /// </summary>
    Invalid,     // bad signature / missing fields / unreadable
    NoLicensee   // no licensee entry for this machine
}
