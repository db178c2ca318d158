/*
 * Builds the rows of a setup health check, each with a group, name, state, detail and optional
 * button actions. RunAsync runs the checks in a fixed order: the settings file, the broker, two
 * tool files, the Windows service, the licence and the robot accounts. The broker and
 * robot-account rows appear only when Settings.json loads. Fixes either open a main-window page
 * through the openPage callback or act at once, by copying a file or starting or stopping the
 * service.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// FixLabel and Fix pair a button caption with its action; leaving both null gives a row without a
/// fix.
/// </summary>
public sealed record CheckResult(
    string Group,
    string Name,
    CheckState State,
    string Detail,
    string? FixLabel = null,
    Action? Fix = null)
{
    /// <summary>
    /// A second action, separate from Fix, with its own caption; ExtraConfirm holds the question
    /// text that goes with it.
    /// </summary>
    public string? ExtraLabel { get; init; }

    public Action? Extra { get; init; }

    public string? ExtraConfirm { get; init; }
}

/// <summary>
/// Inspekcja ustawień i narzędzi agenta: każde sprawdzenie daje jeden wiersz z jego stanem i, gdzie
/// się da, naprawą.
/// </summary>
public static class Inspection
{
    public const string ServiceName = "EvvaDor WindowsFlow Service";

    /// <param name="openPage">Opens a page of the main window by its title, for fixes made there.</param>
    public static async Task<List<CheckResult>> RunAsync(string installDir, Action<string> openPage)
    {
        // The settings-file row comes first and is added even when the file is broken.
        var results = new List<CheckResult> { SettingsFile(installDir) };
        // A Settings.json that cannot be read is shown by its own row; the checks that read it are left out.
        var settings = SettingsStore.TryLoad(installDir, out _);
        if (settings is not null) results.Add(await Broker(settings, openPage));
        foreach (var tool in new[] { "evvador-cli.exe", "wfreerdp.exe" })
            results.Add(Tool(installDir, tool));
        results.Add(Service());
        // The licence is checked against the current UTC time, and any status other than Valid
        // gives an Error row.
        var license = ClassLibrary.Licensing.LicenseGuard.Check(DateTimeOffset.UtcNow);
        results.Add(new CheckResult("Licencja", "Licencja Evvador",
            license.Status == ClassLibrary.Licensing.LicenseStatus.Valid ? CheckState.Ok : CheckState.Error,
            license.Reason ?? "Licencja jest ważna."));
        // Returning here when settings failed to load skips the robot-accounts row.
        if (settings is null) return results;
        var accounts = settings.RobotAccounts;
        // Account names are joined for the detail, for example ["r1","r2"] becomes "r1, r2".
        results.Add(accounts.Count > 0
            ? new CheckResult("Konta robotów", "Konta robotów", CheckState.Ok, string.Join(", ", accounts))
            : new CheckResult("Konta robotów", "Konta robotów", CheckState.Warning,
                "Nie skonfigurowano kont robotów - zadania przyniosą własne dane logowania.", "Dodaj konto", () => openPage("Konta robotów")));
        return results;
    }

    private static CheckResult SettingsFile(string installDir)
    {
        var path = SettingsStore.SettingsPath(installDir);
        try
        {
            // JSON that parses but is not an object, such as "[]", still gives an Error row.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? new CheckResult("Ustawienia", "Tools\\Settings.json", CheckState.Ok, path)
                : new CheckResult("Ustawienia", "Tools\\Settings.json", CheckState.Error, "Plik nie zawiera obiektu JSON: " + path);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new CheckResult("Ustawienia", "Tools\\Settings.json", CheckState.Error, exception.Message);
        }
    }

    private static async Task<CheckResult> Broker(SettingsStore settings, Action<string> openPage)
    {
        // Keys come from nameof on the InstallationSettings properties, so they match those
        // property names.
        var url = settings.GetString(nameof(ClassLibrary.Model.InstallationSettings.BrokerConsoleUrl));
        // A blank or whitespace URL skips the network probe entirely.
        if (string.IsNullOrWhiteSpace(url))
            return new CheckResult("Broker", "Połączenie z brokerem", CheckState.Warning,
                "Nie ustawiono brokera instancji evvador - usługa czeka na konfigurację.", "Ustaw", () => openPage("Broker"));
        try
        {
            var message = await BrokerProbe.TestAsync(BrokerProbe.NormalizeUrl(url),
                settings.GetString(nameof(ClassLibrary.Model.InstallationSettings.BrokerConsoleLogin)),
                settings.GetString(nameof(ClassLibrary.Model.InstallationSettings.BrokerConsolePassword)),
                settings.GetString(nameof(ClassLibrary.Model.InstallationSettings.OperatorName)));
            return new CheckResult("Broker", "Połączenie z brokerem", CheckState.Ok, message);
        }
        catch (Exception exception)
        {
            // GetBaseException shows the innermost error's message, not that of a wrapping
            // exception.
            return new CheckResult("Broker", "Połączenie z brokerem", CheckState.Error, exception.GetBaseException().Message, "Ustaw", () => openPage("Broker"));
        }
    }

    private static CheckResult Tool(string installDir, string name)
    {
        // Each tool is expected in the Tools folder under installDir.
        var path = Path.Combine(installDir, "Tools", name);
        if (File.Exists(path)) return new CheckResult("Narzędzia", name, CheckState.Ok, path);
        return new CheckResult("Narzędzia", name, CheckState.Error, "Brak pliku " + path, "Wskaż plik...", () =>
        {
            using var dialog = new OpenFileDialog { Title = name, FileName = name };
            // The chosen file overwrites the expected path; cancelling the dialog leaves
            // everything unchanged.
            if (dialog.ShowDialog() == DialogResult.OK) File.Copy(dialog.FileName, path, true);
        });
    }

    private static CheckResult Service()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            // Only Running counts as Ok; any other status, such as Stopped or a pending state,
            // becomes a Warning with a Start fix.
            return service.Status == ServiceControllerStatus.Running
                ? new CheckResult("Usługa", ServiceName, CheckState.Ok, "Działa.")
                {
                    ExtraLabel = "Zatrzymaj",
                    ExtraConfirm = "Zatrzymać usługę agenta? Do ponownego uruchomienia nie będzie pobierać zadań.",
                    Extra = () => ControlService(service => service.Stop()),
                }
                : new CheckResult("Usługa", ServiceName, CheckState.Warning, "Stan: " + service.Status, "Uruchom",
                    () => ControlService(service => service.Start()));
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException or NotImplementedException)
        {
            // ServiceController raises these exceptions when the service is not installed or the
            // platform cannot reach it.
            return new CheckResult("Usługa", ServiceName, CheckState.Error, "Usługa nie jest zainstalowana albo niedostępna: " + exception.Message);
        }
    }

    private static void ControlService(Action<ServiceController> action)
    {
        // Each action gets a new controller, which is disposed right after the Start or Stop
        // request is made.
        using var service = new ServiceController(ServiceName);
        action(service);
    }
}
