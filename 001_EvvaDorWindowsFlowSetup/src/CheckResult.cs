using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// One check outcome; Fix and Extra are optional, so a null action means no button for it.
/// </summary>
public sealed record CheckResult(
    string Group,
    string Name,
    CheckState State,
    string Detail,
    string? FixLabel = null,
    Action? Fix = null)
{
    public string? ExtraLabel { get; init; }

    public Action? Extra { get; init; }

    /// <summary>
    /// Confirmation text for Extra; null when the extra action needs no prompt.
    /// </summary>
    public string? ExtraConfirm { get; init; }
}
