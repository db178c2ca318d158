using System.Text.Json;

namespace EvvaDor.WindowsFlow.Setup;

// ══════════════════════════════════════════════════════════════════
//  Modele danych
// ══════════════════════════════════════════════════════════════════

/// <summary>Element listy projektów.</summary>
public sealed record EvvadorProject(string Id, string Name);

/// <summary>Plik wynikowy z systemu artefaktów.</summary>
public sealed record EvvadorOutputFile(string Path, string Name, long? Size);

/// <summary>
/// Robot dostępny w ramach kontekstu aplikacji.
/// </summary>
public sealed record EvvadorRobot(
    string ScenarioCodeId,
    string ScenarioId,
    string Name,
    string Version,
    string Status)
{
    /// <summary>Wyświetlenie w ListBox: Nazwa robota (wersja X.X.X)</summary>
    public override string ToString()
        => Version.Length > 0 ? $"{Name}  (wersja {Version})" : Name;
}
