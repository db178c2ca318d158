using System.Text.Json;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Strona brokera: instancja evvador w Settings.json, zapis i test połączenia.</summary>
public sealed class BrokerPage : UserControl
{
    private readonly string _installDir;
    private readonly TextBox _url = new() { Width = 360 };
    private readonly TextBox _login = new() { Width = 240 };
    private readonly TextBox _password = new() { Width = 240, UseSystemPasswordChar = true };
    private readonly TextBox _operator = new() { Width = 240 };
    private readonly TextBox _realm = new() { Width = 240 };
    private readonly NumericUpDown _licences = new() { Minimum = 1, Maximum = 100, Width = 80 };
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(760, 0), Padding = new Padding(0, 12, 0, 0) };

    public BrokerPage(string installDir)
    {
        _installDir = installDir;
        Dock = DockStyle.Fill;
        // TryLoad gives null and a problem text for a Settings.json that cannot be read. The page
        // still opens with empty fields and shows the problem.
        if (SettingsStore.TryLoad(installDir, out var problem) is { } settings)
        {
            _url.Text = settings.GetString(nameof(InstallationSettings.BrokerConsoleUrl));
            _login.Text = settings.GetString(nameof(InstallationSettings.BrokerConsoleLogin));
            _password.Text = settings.GetString(nameof(InstallationSettings.BrokerConsolePassword));
            _operator.Text = settings.GetString(nameof(InstallationSettings.OperatorName));
            _realm.Text = settings.GetString(nameof(InstallationSettings.RealmName));
            // NumericUpDown throws on a Value outside Minimum..Maximum, so the stored number is
            // clamped first, e.g. 0 becomes 1 and 250 becomes 100.
            _licences.Value = Math.Max(1, Math.Min(100, settings.GetInt(nameof(InstallationSettings.NumberOfLicensesRDS), 1)));
        }
        else
            Show(problem!, false);

        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        foreach (var (label, control) in new (string, Control)[]
                 {
                     ("Adres brokera:", _url), ("Login:", _login), ("Hasło:", _password),
                     ("Nazwa operatora:", _operator), ("Realm:", _realm), ("Licencje RDS:", _licences),
                 })
        {
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 8, 12, 3) });
            fields.Controls.Add(control);
        }
        var save = new Button { Text = "Zapisz", AutoSize = true };
        save.Click += (_, _) => Save();
        var test = new Button { Text = "Testuj połączenie", AutoSize = true };
        // Async void event handler; TestAsync catches every exception itself, so none escapes to
        // the message loop.
        test.Click += async (_, _) => await TestAsync();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        buttons.Controls.Add(save);
        buttons.Controls.Add(test);

        var result = new Panel { Dock = DockStyle.Top, AutoSize = true };
        result.Controls.Add(_result);
        // Top-docked controls added later sit higher, so the order on screen is fields, buttons,
        // result.
        Controls.Add(result);
        Controls.Add(buttons);
        Controls.Add(fields);
        Theme.StyleButtons(this, save);
    }

    private void Save()
    {
        try
        {
            // Settings.json is loaded again before the changes, so keys this page does not edit
            // are kept as they are in the file.
            var settings = SettingsStore.Load(_installDir);
            settings.Set(nameof(InstallationSettings.BrokerConsoleUrl), BrokerProbe.NormalizeUrl(_url.Text));
            settings.Set(nameof(InstallationSettings.BrokerConsoleLogin), _login.Text.Trim());
            // Not trimmed: spaces can be part of a password.
            settings.Set(nameof(InstallationSettings.BrokerConsolePassword), _password.Text);
            settings.Set(nameof(InstallationSettings.OperatorName), _operator.Text.Trim());
            settings.Set(nameof(InstallationSettings.RealmName), _realm.Text.Trim());
            settings.Set(nameof(InstallationSettings.NumberOfLicensesRDS), (int)_licences.Value);
            settings.Save();
            // Shows the URL in the normalised form that was saved.
            _url.Text = settings.GetString(nameof(InstallationSettings.BrokerConsoleUrl));
            Show("Zapisano w " + settings.FilePath + ". Usługa przeczyta nowe ustawienia przy następnym sprawdzeniu.", true);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or IOException or UnauthorizedAccessException)
        {
            Show(exception.Message, false);
        }
    }

    private async Task TestAsync()
    {
        Show("Łączenie...", null);
        try
        {
            // Tests the values in the fields, not the saved ones, so a connection can be tried
            // before saving.
            Show(await BrokerProbe.TestAsync(BrokerProbe.NormalizeUrl(_url.Text), _login.Text.Trim(), _password.Text, _operator.Text), true);
        }
        catch (Exception exception)
        {
            // The innermost exception carries the underlying cause instead of the wrapper's
            // message.
            Show("Nie udało się połączyć: " + exception.GetBaseException().Message, false);
        }
    }

    private void Show(string text, bool? ok)
    {
        _result.Text = text;
        _result.ForeColor = Theme.Result(ok);
    }
}
