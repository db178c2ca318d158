using EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Strona kont robotów: konta z Settings.json z ich stanem w Windows i sesjami; dodawanie, hasło,
/// próba logowania i usuwanie. Każdy błąd Windows pokazuje się na stronie.
/// </summary>
public sealed class AccountsPage : UserControl
{
    /// <summary>
    /// Folder whose Tools\Settings.json holds the robot account list; every action reloads the file
    /// from here instead of keeping a copy.
    /// </summary>
    private readonly string _installDir;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, AutoSize = true, MaximumSize = new Size(900, 0), Padding = new Padding(0, 8, 0, 0) };

    public AccountsPage(string installDir)
    {
        _installDir = installDir;
        Dock = DockStyle.Fill;
        _list.Columns.Add("Konto", 220);
        _list.Columns.Add("Stan w Windows", 320);
        _list.Columns.Add("Sesje", 220);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        // "Odśwież" has an empty action on purpose. Every button goes through Do, which lists the
        // accounts again after the action, so an empty action is a plain refresh.
        foreach (var (text, action) in new (string, Action)[]
                 {
                     ("Dodaj konto lokalne", () => Add(domain: false)), ("Dodaj konto domenowe", () => Add(domain: true)),
                     ("Ustaw hasło", SetPassword), ("Sprawdź logowanie", CheckLogon), ("Usuń", Remove), ("Odśwież", () => { }),
                 })
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => Do(action);
            buttons.Controls.Add(button);
        }
        // The list is added first so it is docked last and fills whatever the top buttons and the
        // bottom status leave.
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(_status);
        Theme.StyleButtons(this, (Button)buttons.Controls[0]);
        // Lists the accounts; a Settings.json that cannot be read is shown in the page.
        Do(() => { });
    }

    /// <summary>
    /// Text of the first column, the account name. When nothing is selected it is null, and the
    /// actions that need an account then return without doing anything.
    /// </summary>
    private string? Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Text : null;

    /// <summary>Runs an action and lists the accounts again; an error is shown in the page.</summary>
    private void Do(Action action)
    {
        try
        {
            // Load runs only when the action did not throw. A failed action leaves the list as it
            // was and puts the message in the status line.
            action();
            Load();
        }
        catch (Exception exception)
        {
            Show(exception.Message, false);
        }
    }

    private void Load()
    {
        // Settings.json is the source of the rows. Windows accounts and sessions only add detail,
        // so a failure to read either becomes a status line instead of an empty list.
        var names = SettingsStore.Load(_installDir).RobotAccounts;
        _list.Items.Clear();
        var problems = new List<string>();
        // Case-insensitive, so a name written differently in Settings.json still finds its Windows
        // account.
        Dictionary<string, LocalAccount> windows = new(StringComparer.OrdinalIgnoreCase);
        List<SessionInfo> sessions = new();
        try
        {
            foreach (var account in LocalAccounts.List(names)) windows[account.Name] = account;
        }
        catch (Exception exception)
        {
            problems.Add("Nie udało się odczytać kont Windows: " + exception.Message);
        }
        try
        {
            sessions = Sessions.ListUserSessions();
        }
        catch (Exception exception)
        {
            problems.Add("Nie udało się odczytać sesji: " + exception.Message);
        }
        foreach (var name in names)
        {
            // An account Windows did not report, or every account when the listing failed, shows
            // "nieznany".
            var state = windows.TryGetValue(name, out var account)
                ? (account.CanLogOnViaRdp ? "gotowe do RDP" : "bez prawa logowania przez RDP") + (account.Note is { } note ? " - " + note : "")
                : "nieznany";
            var active = string.Join(", ", sessions.Where(s => s.BelongsTo(name)).Select(s => $"{s.Id} ({s.State})"));
            _list.Items.Add(new ListViewItem(new[] { name, state, active }));
        }
        // With no problems the count is shown in the neutral colour (null). Any problem turns the
        // status into an error.
        Show(problems.Count > 0 ? string.Join("\n", problems) : $"Kont robotów: {names.Count}.", problems.Count > 0 ? false : null);
    }

    private void Add(bool domain)
    {
        using var dialog = new PasswordDialog(domain ? "Konto domenowe robota" : "Konto lokalne robota", askName: true, existing: domain, domain: domain);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A domain account is resolved before anything else, so the check, the stored password and
        // Settings.json all use the resolved name.
        var name = domain ? LocalAccounts.ResolveDomainAccount(dialog.AccountName) : dialog.AccountName;
        // The password of an account that already exists is not ours to choose: it is checked first.
        if (domain || LocalAccounts.List().Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            // Throws when the password does not log on, so Prepare, the stored password and
            // Settings.json are left untouched.
            CheckPassword(name, dialog.Password);
            LocalAccounts.Prepare(name);
        }
        else
            LocalAccounts.Create(name, dialog.Password);
        // The password is stored before the account is added to Settings.json, so a listed account
        // normally has a password to use.
        StorePassword(name, dialog.Password);
        var settings = SettingsStore.Load(_installDir);
        settings.AddRobotAccount(name);
        settings.Save();
    }

    private void SetPassword()
    {
        if (Selected is not { } name) return;
        var domain = LocalAccounts.IsDomainLogin(name);
        using var dialog = new PasswordDialog("Hasło konta " + name, askName: false, suggestedName: name, existing: domain, domain: domain);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A domain password is only verified here, never changed. A local one is set on the
        // Windows account.
        if (domain) CheckPassword(name, dialog.Password);
        else LocalAccounts.SetPassword(name, dialog.Password);
        StorePassword(name, dialog.Password);
    }

    private void CheckLogon()
    {
        if (Selected is not { } name) return;
        // Uses the stored password, so the check shows exactly what the agent would log on with.
        var password = RobotAccountStore.Load().GetPassword(name)
            ?? throw new InvalidOperationException($"Agent nie ma zapisanego hasła konta '{name}' - ustaw je.");
        var problem = LocalAccounts.CheckPassword(name, password);
        MessageBox.Show(this, problem ?? $"Logowanie na konto '{name}' działa.", "Sprawdź logowanie");
    }

    private void Remove()
    {
        if (Selected is not { } name) return;
        var settings = SettingsStore.Load(_installDir);
        // Removes the entry from Settings.json and then the stored password, each loaded fresh and
        // saved at once.
        settings.RemoveRobotAccount(name);
        settings.Save();
        var store = RobotAccountStore.Load();
        store.Remove(name);
        store.Save();
    }

    /// <summary>Windows' reason when the password does not log on to the account; nothing is stored then.</summary>
    private static void CheckPassword(string name, string password)
    {
        if (LocalAccounts.CheckPassword(name, password) is { } problem) throw new InvalidOperationException(problem);
    }

    private static void StorePassword(string name, string password)
    {
        var store = RobotAccountStore.Load();
        store.SetPassword(name, password);
        store.Save();
    }

    /// <summary>
    /// ok is true for success, false for an error, and null for a neutral message.
    /// </summary>
    private void Show(string text, bool? ok)
    {
        _status.Text = text;
        _status.ForeColor = Theme.Result(ok);
    }
}
