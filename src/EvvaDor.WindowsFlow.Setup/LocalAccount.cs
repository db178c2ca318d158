namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Konto Windows widoczne dla agenta: lokalne albo domenowe.
/// </summary>
public sealed record LocalAccount(
    string Name,
    string Sid,
    bool Enabled,
    bool PasswordNeverExpires,
    bool InRemoteDesktopUsers,
    bool IsAdministrator,
    bool IsDomain = false,
    string? Note = null)
{
    /// <summary>Ogólna reguła RDP: konto aktywne i w grupie logujących się przez RDP albo lokalnej administratora.</summary>
    public bool CanLogOnViaRdp => Enabled && (InRemoteDesktopUsers || IsAdministrator);
}
