namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Strona Java / EBS: instalacje Javy, EBS_JAVA_HOME, most dostępności i wyjątki witryn.</summary>
public sealed class JavaPage : UserControl
{
    private readonly ListBox _installs = new() { Dock = DockStyle.Top, Height = 120 };
    private readonly Label _home = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 6, 0, 6) };
    private readonly TextBox _sites = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, AutoSize = true, MaximumSize = new Size(900, 0), Padding = new Padding(0, 8, 0, 0) };

    public JavaPage()
    {
        Dock = DockStyle.Fill;
        var javaButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        foreach (var (text, action) in new (string, Action)[]
                 {
                     ("Ustaw jako EBS_JAVA_HOME", SetJavaHome),
                     ("Włącz most dostępności", () => JavaSetup.EnableAccessBridge(JavaSetup.EffectiveHome)),
                     ("Zainstaluj z pliku...", InstallFromFile),
                 })
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => Do(action);
            javaButtons.Controls.Add(button);
        }
        var save = new Button { Text = "Zapisz wyjątki witryn", AutoSize = true };
        save.Click += (_, _) => Do(SaveSites);
        var sitesButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        sitesButtons.Controls.Add(save);

        var sites = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0) };
        sites.Controls.Add(_sites);
        sites.Controls.Add(sitesButtons);
        sites.Controls.Add(new Label { Text = "Wyjątki witryn Java (jeden adres w wierszu):", Dock = DockStyle.Top, AutoSize = true, Font = Theme.SectionFont });
        Controls.Add(sites);
        Controls.Add(javaButtons);
        Controls.Add(_home);
        Controls.Add(_installs);
        Controls.Add(_status);
        Theme.StyleButtons(this, save);
        Do(() => Show(_installs.Items.Count == 0 ? "Nie znaleziono Javy w Program Files\\Java." : "", null));
        _sites.Lines = JavaSetup.ReadExceptionSites().ToArray();
    }

    /// <summary>Lists the Java installations again, then runs the action; an error is shown in the page.</summary>
    private void Do(Action action)
    {
        try
        {
            var chosen = _installs.SelectedItem;
            _installs.Items.Clear();
            foreach (var java in JavaSetup.FindInstalls())
                _installs.Items.Add(java);
            // The Java chosen before the list was read again stays chosen for the action.
            _installs.SelectedItem = chosen;
            var home = JavaSetup.EffectiveHome;
            _home.Text = $"Java agenta: {home} (most dostępności: {(JavaSetup.IsAccessBridgeEnabled(home) ? "włączony" : "wyłączony")})";
            action();
        }
        catch (Exception exception)
        {
            Show(exception.Message, false);
        }
    }

    private void SetJavaHome()
    {
        var java = _installs.SelectedItem as JavaInstall ?? throw new InvalidOperationException("Wybierz instalację Javy z listy.");
        JavaSetup.SetJavaHome(java.Directory);
        Show($"Ustawiono {JavaSetup.JavaHomeVariable}: {java.Directory}.", true);
    }

    private void SaveSites()
    {
        var sites = _sites.Lines.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var problems = sites.Select(JavaSetup.ValidateSite).OfType<string>().ToList();
        if (problems.Count > 0) throw new FormatException(string.Join("\n", problems));
        JavaSetup.SaveExceptionSites(sites);
        _sites.Lines = JavaSetup.ReadExceptionSites().ToArray();
        Show($"Zapisano wyjątków witryn: {_sites.Lines.Length}.", true);
    }

    private void InstallFromFile()
    {
        using var dialog = new OpenFileDialog { Title = "Instalator Javy", Filter = "Instalator|*.exe" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var code = JavaSetup.InstallFromFile(dialog.FileName);
        Show(code == 0 ? "Java zainstalowana." : $"Instalator zakończył się kodem {code}.", code == 0);
    }

    private void Show(string text, bool? ok)
    {
        _status.Text = text;
        _status.ForeColor = Theme.Result(ok);
    }
}
