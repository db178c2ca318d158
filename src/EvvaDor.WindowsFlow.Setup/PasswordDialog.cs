/*
 * A modal Windows Forms dialog that collects a password, optionally with an account name, and
 * validates them before it closes with OK. The constructor builds a two-column table of label and
 * control pairs, and the askName, existing and domain flags decide which rows, helpers and hint
 * text appear. The OK button does not close the dialog by itself: Confirm runs the LocalAccounts
 * checks and sets DialogResult only when they all pass. Callers read AccountName and Password
 * after ShowDialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Asks for the password (with confirmation) - and, in account-creation mode or for a domain account, for the account name as well.
/// The name and the password are validated here before the dialog closes with OK.</summary>
public sealed class PasswordDialog : Form
{
    /// <summary>
    /// The name is trimmed, but Password is returned exactly as typed.
    /// </summary>
    public string AccountName => _name.Text.Trim();
    public string Password => _password.Text;

    private readonly bool _askName;
    /// <summary>
    /// In existing-password mode there is no confirmation row and no generate button, and Confirm
    /// skips the match check.
    /// </summary>
    private readonly bool _existing;
    /// <summary>
    /// The domain flag switches the name label, placeholder, hint text and the validator Confirm
    /// applies to the name.
    /// </summary>
    private readonly bool _domain;
    private readonly TextBox _name = new() { Width = 260 };
    private readonly TextBox _password = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly TextBox _confirm = new() { Width = 260, UseSystemPasswordChar = true };

    public PasswordDialog(string title, bool askName, string suggestedName = "", bool existing = false, bool domain = false)
    {
        _askName = askName;
        _existing = existing;
        _domain = domain;
        Text = title;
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

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        if (askName)
        {
            _name.Text = suggestedName;
            // AddRow adds a label and then the control, and the two-column table fills its cells
            // left to right, so each call produces one row.
            AddRow(layout, domain ? "Konto domenowe:" : "Nazwa konta:", _name);
            if (domain)
            {
                _name.PlaceholderText = "FIRMA\\login albo login@firma.pl";
                // This empty label fills the left cell, so the example text below lands in the
                // right column under the name box.
                layout.Controls.Add(new Label());
                layout.Controls.Add(new Label
                {
                    AutoSize = true,
                    ForeColor = Theme.Muted,
                    Text = "np. FIRMA\\robot.bo_test albo robot.bo_test@firma.pl"
                });
            }
        }

        AddRow(layout, _existing ? "Obecne hasło:" : "Hasło:", _password);
        if (!_existing)
        {
            AddRow(layout, "Powtórz hasło:", _confirm);
        }

        var show = new CheckBox { Text = "Pokaż hasło", AutoSize = true };
        show.CheckedChanged += (_, _) =>
        {
            // Both boxes are toggled even when the confirmation row is not shown.
            _password.UseSystemPasswordChar = !show.Checked;
            _confirm.UseSystemPasswordChar = !show.Checked;
        };

        var generate = new Button { Text = "Generuj hasło", AutoSize = true };
        generate.Click += (_, _) =>
        {
            // The generated password goes into both boxes so the match check passes, and the show
            // box is ticked so the user can read it.
            var generated = LocalAccounts.GeneratePassword(20);
            _password.Text = generated;
            _confirm.Text = generated;
            show.Checked = true;
        };

        var options = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        if (!_existing)
        {
            options.Controls.Add(generate);
        }
        options.Controls.Add(show);
        layout.Controls.Add(new Label());
        layout.Controls.Add(options);

        var hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            ForeColor = Theme.Muted,
            Margin = new Padding(3, 8, 3, 8),
            Text = _domain
                ? "Hasło zostanie sprawdzone w domenie i zapisane w Evvador Agent (zaszyfrowane, tylko na tym komputerze). Konto trafi do grupy pulpitu zdalnego tego komputera. Samego konta w domenie nie zmieniamy."
                : (_existing
                    ? "Hasło zostanie sprawdzone w Windows i zapisane w Evvador Agent (zaszyfrowane, tylko na tym komputerze). Hasła konta nie zmieniamy."
                    : "Hasło zostanie zapisane w Evvador Agent (zaszyfrowane, tylko na tym komputerze). Usługa sama loguje się nim do sesji automatyzacji - w evvador niczego nie wpisujesz.")
        };
        layout.Controls.Add(hint);
        // The hint spans both columns so its wrapped text is not squeezed into one cell.
        layout.SetColumnSpan(hint, 2);

        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Anuluj", AutoSize = true, DialogResult = DialogResult.Cancel };
        // The OK button has no DialogResult, so clicking it or pressing Enter (AcceptButton) only
        // runs Confirm, which decides whether the dialog closes.
        ok.Click += (_, _) => Confirm();

        // With RightToLeft flow, cancel is added first and sits rightmost, with OK to its left.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        Theme.StyleButtons(this, ok);

        AcceptButton = ok;
        CancelButton = cancel;
    }

    private static void AddRow(TableLayoutPanel layout, string label, Control control)
    {
        layout.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 6, 12, 3)
        });
        layout.Controls.Add(control);
    }

    private void Confirm()
    {
        // Only the first error is shown: the name check, then password validity, then the match.
        // For example, with a valid name and "abc" against "abd", the result is "Hasła się
        // różnią." when ValidatePassword returns null.
        var error = _askName ? (_domain ? LocalAccounts.ValidateDomainLogin(AccountName) : LocalAccounts.ValidateName(AccountName)) : null;
        error ??= LocalAccounts.ValidatePassword(_password.Text)
              ?? (!_existing && _password.Text != _confirm.Text ? "Hasła się różnią." : null);
        if (error is not null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Setting DialogResult on a modally shown form closes it, which is why it is set only
        // after every check has passed.
        DialogResult = DialogResult.OK;
    }
}
