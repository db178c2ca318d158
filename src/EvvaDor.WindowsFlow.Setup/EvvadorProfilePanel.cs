/*
 * Account card docked at the bottom of the side navigation, bound to the shared
 * EvvadorClient.Current. It subscribes to the static SessionChanged event and redraws through
 * ShowAccount, moving the call onto the UI thread when the event is raised elsewhere. It
 * unsubscribes on Disposed. Its button either signs out after a confirmation or opens
 * EvvadorLoginDialog. The dialog's result is not read; the card relies on SessionChanged to
 * refresh. The avatar is a panel painted by hand with initials from Initials.
 */
using System.Drawing.Drawing2D;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Karta konta evvador na dole panelu bocznego: avatar z inicjałami, przy zalogowaniu e-mail
/// i host instancji, bez sesji "Zaloguj się do evvador", które otwiera okno logowania.
/// </summary>
public sealed class EvvadorProfilePanel : Panel
{
    readonly EvvadorClient _client;
    readonly Panel _avatar;
    readonly Label _caption;
    readonly Label _name;
    readonly Label _host;
    readonly Button _action;

    public EvvadorProfilePanel()
    {
        _client = EvvadorClient.Current;
        // Children use fixed absolute positions that fit the panel's fixed height of 118.
        _avatar = new Panel { Size = new Size(36, 36), Location = new Point(16, 30) };
        _caption = new Label
        {
            Text = "KONTO EVVADOR",
            AutoSize = true,
            Location = new Point(16, 8),
            ForeColor = Theme.NavMuted,
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold)
        };
        _name = new Label
        {
            AutoEllipsis = true,
            Location = new Point(60, 30),
            Size = new Size(150, 20),
            ForeColor = Color.White,
            Font = Theme.StrongFont,
            UseMnemonic = false
        };
        _host = new Label
        {
            AutoEllipsis = true,
            Location = new Point(60, 50),
            Size = new Size(150, 18),
            ForeColor = Theme.NavMuted,
            UseMnemonic = false
        };
        _action = new Button { Location = new Point(16, 76), Size = new Size(188, 30) };
        _action.FlatStyle = FlatStyle.Flat;
        _action.ForeColor = Color.White;
        _action.Cursor = Cursors.Hand;

        Dock = DockStyle.Bottom;
        Height = 118;
        BackColor = Theme.NavBack;
        _action.FlatAppearance.BorderColor = Theme.NavActive;
        _action.FlatAppearance.MouseOverBackColor = Theme.NavActive;

        _action.Click += (_, _) => SignInOrOut();
        _avatar.Paint += PaintAvatar;
        // Cienka linia rozdziela kartę od nawigacji
        Paint += (_, e) =>
        {
            using var line = new Pen(Theme.NavActive);
            e.Graphics.DrawLine(line, 12, 0, Width - 12, 0);
        };

        Controls.AddRange([_caption, _avatar, _name, _host, _action]);
        EvvadorClient.SessionChanged += OnSessionChanged;
        // Without this, the static event would keep holding a reference to the disposed panel and
        // keep calling it.
        Disposed += (_, _) => EvvadorClient.SessionChanged -= OnSessionChanged;
        ShowAccount();
    }

    void OnSessionChanged(object? sender, EventArgs e)
    {
        // The event can arrive after the panel has been disposed. Invoking on a disposed control
        // would throw.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // BeginInvoke posts ShowAccount to the UI thread without blocking the thread that
            // raised the event.
            BeginInvoke(ShowAccount);
            return;
        }
        ShowAccount();
    }

    void SignInOrOut()
    {
        if (_client.IsSignedIn)
        {
            if (MessageBox.Show(FindForm(), $"Wylogować {UserName()} z evvador?", "Evvador Agent",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                _client.SignOut();
            return;
        }
        using var dialog = new EvvadorLoginDialog(_client);
        dialog.ShowDialog(FindForm());
    }

    /// <summary>
    /// Falls back to Login when DisplayName is empty.
    /// </summary>
    string UserName() => _client.DisplayName.Length > 0 ? _client.DisplayName : _client.Login;

    void ShowAccount()
    {
        bool signedIn = _client.IsSignedIn;
        _name.Text = signedIn ? UserName() : "Nie zalogowano";
        _name.ForeColor = signedIn ? Color.White : Theme.NavMuted;
        // Shows only the host name of the API address. The scheme, port and path are dropped.
        _host.Text = signedIn ? new Uri(_client.ApiUrl).Host : "pliki i automatyzacje z evvador";
        _action.Text = signedIn ? "Wyloguj" : "Zaloguj się do evvador";
        _action.BackColor = signedIn ? Theme.NavBack : Theme.Accent;
        _action.FlatAppearance.MouseOverBackColor = signedIn ? Theme.NavActive : Theme.AccentHover;
        _action.FlatAppearance.BorderColor = signedIn ? Theme.NavActive : Theme.Accent;
        // The avatar draws from client state in PaintAvatar, so it must be invalidated to pick up
        // new initials and colour.
        _avatar.Invalidate();
    }

    void PaintAvatar(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Theme.NavBack);
        bool signedIn = _client.IsSignedIn;
        // One pixel is subtracted so the ellipse's right and bottom edges stay inside the 36x36
        // panel.
        var circle = new Rectangle(0, 0, _avatar.Width - 1, _avatar.Height - 1);
        using (var brush = new SolidBrush(signedIn ? Theme.Accent : Theme.NavActive))
            e.Graphics.FillEllipse(brush, circle);
        string mark = signedIn ? Initials(UserName()) : "?";
        // NoPrefix stops an '&' in the initials from being drawn as an underline.
        TextRenderer.DrawText(e.Graphics, mark, Theme.StrongFont, circle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Takes the part before '@' and splits it on '.', '_', '-' and spaces. Two or more parts give
    /// their first letters: "jan.kowalski@…" gives "JK". Otherwise the first two characters are
    /// used: "admin" gives "AD". One character is used as is: "a" gives "A". An empty local part
    /// gives "?".
    /// </summary>
    public static string Initials(string name)
    {
        string local = name.Split('@')[0];
        var parts = local.Split(['.', '_', '-', ' '], StringSplitOptions.RemoveEmptyEntries);
        string result = parts.Length >= 2 ? $"{parts[0][0]}{parts[1][0]}"
            : local.Length >= 2 ? local[..2]
            : local.Length == 1 ? local : "?";
        return result.ToUpperInvariant();
    }
}
