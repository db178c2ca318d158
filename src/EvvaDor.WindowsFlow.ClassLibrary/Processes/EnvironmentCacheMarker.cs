using System;

namespace EvvaDor.WindowsFlow.ClassLibrary.Processes;

/// <summary>
/// Completion record for one cache entry (<c>wf-envcache-v2</c>). It is only ever written after
/// the entry built successfully, so its presence means the entry is complete.
/// </summary>
public sealed class EnvironmentCacheMarker
{
    /// <summary>
    /// Compared with FormatVersion on every check; a marker written in an older format reads as a
    /// miss.
    /// </summary>
    public string Format { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? PythonVersion { get; set; }
    public string DependencySha256 { get; set; } = string.Empty;
    public string Dependencies { get; set; } = string.Empty;
    /// <summary>
    /// Compared with a fresh Fingerprint of the entry on every check, and after each shared run.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
}
