/*
 * Modal sign-in form for evvador with two modes: browser-based sign-in, and sign-in with an API
 * client ID and secret. The constructor builds a two-column table, fills the instance addresses
 * from the client and restores the last mode. ShowMode then sets which fields show. Clicking the
 * OK button runs SignInAsync, which reads the fields on the UI thread and runs the client's
 * sign-in call on a pool thread. On success it sets DialogResult to OK, which closes the dialog.
 * Closing the window during a browser sign-in cancels the token that was passed to
 * SignInWithBrowserAsync.
 */
namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Okno logowania do evvador, otwierane z EvvadorProfilePanel.
///
/// Tryb "Przeglądarka" (domyślny): logowanie przez stronę evvador w przeglądarce.
/// Tryb "Token API": client ID i secret z ustawień evvador.
/// </summary>
public sealed class EvvadorLoginDialog : Form
{
    readonly EvvadorClient _client;
    /// <summary>
    /// Replaced with a new source on each browser attempt and null before the first one. FormClosed
    /// cancels whichever source is current.
    /// </summary>
    CancellationTokenSource? _browserWait;

    /// <summary>
    /// Both radio buttons sit in the same FlowLayoutPanel, so they are mutually exclusive. The
    /// constructor switches to token mode when the client's last mode was ApiToken.
    /// </summary>
    readonly RadioButton _browserMode = new() { Text = "Przeglądarka", AutoSize = true, Checked = true };
    readonly RadioButton _tokenMode = new() { Text = "Token API", AutoSize = true };
    /// <summary>
    /// These labels are fields, not built with Row, so ShowMode can hide them together with their
    /// text boxes. Their text is set there too.
    /// </summary>
    readonly Label _loginLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3) };
    readonly Label _secretLabel = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3) };
    readonly TextBox _login = new() { Width = 300 };
    readonly TextBox _secret = new() { Width = 300, UseSystemPasswordChar = true };
    readonly TextBox _authUrl = new() { Width = 300 };
    readonly TextBox _apiUrl = new() { Width = 300 };
    readonly TextBox _realm = new() { Width = 300 };
    readonly Label _note = new() { AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Theme.Muted, Margin = new Padding(3, 8, 3, 8) };
    /// <summary>
    /// UseMnemonic is false so an '&amp;' in an exception message shows as a character rather than
    /// an access-key underline.
    /// </summary>
    readonly Label _error = new() { UseMnemonic = false, AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Theme.Danger, Margin = new Padding(3, 4, 3, 4) };
    readonly Button _ok = new() { Text = "Zaloguj", AutoSize = true };

    public EvvadorLoginDialog(EvvadorClient client)
    {
        _client = client;

        Text = "Logowanie do evvador";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        Font = Theme.BaseFont;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;

        // Controls are added in pairs, so each pair fills the label cell and then the value cell
        // of one row. A single control that should span the full width gets SetColumnSpan.
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var modes = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        modes.Controls.Add(_browserMode);
        modes.Controls.Add(_tokenMode);
        layout.Controls.Add(new Label { Text = "Sposób:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 12, 3) });
        layout.Controls.Add(modes);

        layout.Controls.Add(_loginLabel);
        layout.Controls.Add(_login);
        layout.Controls.Add(_secretLabel);
        layout.Controls.Add(_secret);

        // Adresy instancji sa ukryte za zaawansowanymi - evvador Cloud to jedyne domyslne miejsce
        var advanced = new CheckBox { Text = "Inna instancja evvador", AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        // The empty label fills the left cell, so the checkbox lands in the value column under the
        // fields.
        layout.Controls.Add(new Label());
        layout.Controls.Add(advanced);
        var authLabel = Row(layout, "Adres logowania:", _authUrl);
        var apiLabel = Row(layout, "Adres API:", _apiUrl);
        var realmLabel = Row(layout, "Realm:", _realm);
        var advancedControls = new Control[] { authLabel, _authUrl, apiLabel, _apiUrl, realmLabel, _realm };
        // This is also called explicitly after advanced.Checked is set from the client's values.
        // If Checked stays false, CheckedChanged never fires, and without that call the address
        // rows would stay visible.
        void ApplyAdvanced() { foreach (var control in advancedControls) control.Visible = advanced.Checked; }
        advanced.CheckedChanged += (_, _) => ApplyAdvanced();

        layout.Controls.Add(_note); layout.SetColumnSpan(_note, 2);
        layout.Controls.Add(_error); layout.SetColumnSpan(_error, 2);

        var cancel = new Button { Text = "Anuluj", AutoSize = true, DialogResult = DialogResult.Cancel };
        // SignInAsync catches its own exceptions, so none escape this async event handler.
        _ok.Click += async (_, _) => await SignInAsync();
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_ok);
        layout.Controls.Add(buttons); layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        Theme.StyleButtons(this, _ok);
        // Enter triggers the sign-in button. Escape triggers cancel, whose DialogResult of Cancel
        // closes the modal dialog.
        AcceptButton = _ok;
        CancelButton = cancel;
        // Zamkniecie okna konczy oczekiwanie na przegladarke
        FormClosed += (_, _) => _browserWait?.Cancel();

        _authUrl.Text = client.AuthUrl;
        _apiUrl.Text = client.ApiUrl;
        _realm.Text = client.Realm;
        // Pole Client ID pamięta login z ostatniego logowania tokenem
        _login.Text = client.Mode == EvvadorLoginMode.ApiToken ? client.Login : "";
        // Checking the token radio button unchecks the browser one through grouping. The handler
        // for _browserMode is attached only afterwards, so ShowMode is called explicitly.
        _tokenMode.Checked = client.Mode == EvvadorLoginMode.ApiToken;
        // The advanced section opens when any one of the three values differs from the defaults. A
        // custom realm alone is enough.
        advanced.Checked = client.AuthUrl != EvvadorClient.DefaultAuthUrl || client.ApiUrl != EvvadorClient.DefaultApiUrl
            || client.Realm != EvvadorClient.DefaultRealm;
        ApplyAdvanced();

        _browserMode.CheckedChanged += (_, _) => ShowMode();
        ShowMode();
        Shown += (_, _) =>
        {
            // In token mode, focus goes to the secret if the client ID is already filled,
            // otherwise to the client ID. Browser mode keeps the default focus.
            if (!_browserMode.Checked) (_login.Text.Length > 0 ? _secret : _login).Focus();
        };
    }

    /// <summary>
    /// Wiersz formularza: etykieta i kontrolka; zwraca dodaną etykietę.
    /// </summary>
    static Label Row(TableLayoutPanel layout, string text, Control control)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 6, 12, 3)
        };
        layout.Controls.Add(label);
        layout.Controls.Add(control);
        return label;
    }

    void ShowMode()
    {
        bool browser = _browserMode.Checked;
        // The chained assignment gives all four controls the same visibility, !browser.
        _loginLabel.Visible = _login.Visible = _secretLabel.Visible = _secret.Visible = !browser;
        _loginLabel.Text = "Client ID:";
        _secretLabel.Text = "Client secret:";
        _ok.Text = browser ? "Otwórz przeglądarkę" : "Zaloguj";
        _note.Text = browser
            ? "Otworzy się strona logowania evvador - zaloguj się tak jak do panelu (także kodem 2FA albo przez Microsoft/Google). Evvador Agent pamięta tylko sesję evvador, zaszyfrowaną i dostępną wyłącznie dla Twojego konta Windows."
            : "Token API utworzysz w panelu evvador: Ustawienia → Tokeny API. Secret jest zapisany zaszyfrowany, dostępny wyłącznie dla Twojego konta Windows. Token widzi tylko projekty, do których go przypisano.";
        // Clears any error left from a previous attempt when the mode changes.
        _error.Text = "";
    }

    async Task SignInAsync()
    {
        bool browser = _browserMode.Checked;
        // The client ID is checked after trimming but the secret is not, so a secret made only of
        // spaces counts as filled.
        if (!browser && (_login.Text.Trim().Length == 0 || _secret.Text.Length == 0))
        {
            _error.Text = "Podaj client ID i secret.";
            return;
        }

        _error.Text = "";
        _ok.Enabled = false;
        // The wait cursor is shown only for token sign-in. Browser sign-in waits on the user, so
        // it shows a muted status line instead.
        UseWaitCursor = !browser;
        try
        {
            // Field values are copied here on the UI thread, because the Task.Run lambdas below
            // run on a pool thread and must not read controls.
            string auth = _authUrl.Text;
            string api = _apiUrl.Text;
            string login = _login.Text;
            string secret = _secret.Text;
            // A blank or whitespace-only realm falls back to "evvador".
            string realm = _realm.Text.Trim().Length > 0 ? _realm.Text.Trim() : EvvadorClient.DefaultRealm;
            if (browser)
            {
                // The error label also serves as the status line. The catch block sets its colour
                // back to Danger.
                _error.ForeColor = Theme.Muted;
                _error.Text = "Dokończ logowanie w przeglądarce...";
                _browserWait = new CancellationTokenSource();
                CancellationToken cancel = _browserWait.Token;
                await Task.Run(() => _client.SignInWithBrowserAsync(auth, api, realm, cancel));
            }
            else
            {
                await Task.Run(() => _client.SignInWithApiTokenAsync(auth, api, realm, login, secret));
                // The secret is cleared only after a successful sign-in. After a failure it stays,
                // so the user can retry.
                _secret.Text = "";
            }
            // Setting DialogResult on a form shown with ShowDialog closes it.
            DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException)
        {
            // Zamknięto okno czekając na przeglądarkę - nic do pokazania
        }
        catch (Exception ex)
        {
            // The form may have been closed and disposed while the await was pending. In that case
            // no controls are touched.
            if (IsDisposed) return;
            _error.ForeColor = Theme.Danger;
            // EvvadorException text is shown as is. Any other exception gets a generic prefix.
            _error.Text = ex is EvvadorException ? ex.Message : $"Logowanie nie powiodło się: {ex.Message}";
        }
        finally
        {
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _ok.Enabled = true;
            }
        }
    }
}
