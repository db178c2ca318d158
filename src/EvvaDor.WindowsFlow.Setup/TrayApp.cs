/*
 * Runs the program as a notification-area icon with no window of its own. The icon's menu and
 * double-click both go to OpenMain, which brings an open MainForm to the front or builds a new
 * one. ShowPopup hands the work to ShowPopupNow through the hidden _ui control, so the popup is
 * always built on the thread that created this context. The popup lists the latest runs found in
 * the destination folder named in the saved settings.
 */
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Ikona przy zegarze: menu otwiera główne okno albo kończy program, a okienko pokazuje ostatnie
/// uruchomienia.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly string _installDir;
    private readonly NotifyIcon _icon;
    // Created on the UI thread, so a signal from another thread can be handed over through it.
    private readonly Control _ui = new();
    private MainForm? _main;

    public TrayApp(string installDir)
    {
        _installDir = installDir;
        // Creating the handle here, on the thread running the constructor, gives BeginInvoke in
        // ShowPopup a thread to post to; BeginInvoke on a control without a handle throws.
        _ui.CreateControl();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Otwórz Evvador Agent", null, (_, _) => OpenMain());
        menu.Items.Add("Zakończ", null, (_, _) => ExitThread());
        // There is no art for the icon: a blank one stands in.
        _icon = new NotifyIcon { Icon = Icon.FromHandle(new Bitmap(16, 16).GetHicon()), Text = "Evvador Agent", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => OpenMain();
    }

    /// <summary>The popup with the latest runs, if it is open.</summary>
    public Form? Popup { get; private set; }

    /// <summary>Shows the popup; safe to call from any thread.</summary>
    public void ShowPopup() => _ui.BeginInvoke(new Action(ShowPopupNow));

    private void ShowPopupNow()
    {
        // Closing the previous popup fires its FormClosed handler, which clears Popup, so at most
        // one popup is open.
        Popup?.Close();
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        list.Controls.Add(new Label { Text = "Ostatnie uruchomienia", AutoSize = true, Font = Theme.SectionFont });
        var destination = SettingsStore.TryLoad(_installDir, out var problem)?.GetString(nameof(InstallationSettings.DestinationFolder));
        if (problem is not null) list.Controls.Add(new Label { Text = problem, AutoSize = true, ForeColor = Theme.Danger });
        // With settings that failed to load or no destination, the list stays empty and shows the
        // no-runs label; otherwise at most 5 runs are loaded.
        var runs = string.IsNullOrWhiteSpace(destination) ? new List<RunRecord>() : RunHistory.Load(destination, 5);
        if (runs.Count == 0) list.Controls.Add(new Label { Text = "Brak uruchomień.", AutoSize = true, ForeColor = Theme.Muted });
        foreach (var run in runs)
        {
            list.Controls.Add(new Label
            {
                Text = $"{run.StartedAt.LocalDateTime:yyyy-MM-dd HH:mm}  {run.RobotAccount}  {run.ProcessId}  {run.Outcome}",
                AutoSize = true,
                ForeColor = run.Outcome == RunOutcome.Success ? Theme.Success : run.Outcome == RunOutcome.Running ? Theme.Text : Theme.Danger,
            });
        }
        var open = new Button { Text = "Otwórz Evvador Agent", AutoSize = true };
        open.Click += (_, _) => { Popup?.Close(); OpenMain(); };
        list.Controls.Add(open);
        Theme.Primary(open);

        Popup = new Form
        {
            Text = "Evvador Agent",
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.Manual,
            ClientSize = new Size(420, 240),
            BackColor = Theme.Surface,
            Font = Theme.BaseFont,
            TopMost = true,
            ShowInTaskbar = false,
        };
        var area = Screen.PrimaryScreen.WorkingArea;
        // This puts the popup in the bottom-right corner of the working area with an 8-pixel gap.
        // On a 1920 by 1040 area, a form 436 wide and 279 high lands at (1476, 753).
        Popup.Location = new Point(area.Right - Popup.Width - 8, area.Bottom - Popup.Height - 8);
        Popup.Controls.Add(list);
        Popup.FormClosed += (_, _) => Popup = null;
        Popup.Show();
    }

    private void OpenMain()
    {
        // A form shown with Show is disposed when it closes, so a main window the user closed is
        // built anew rather than activated.
        if (_main is { IsDisposed: false })
        {
            _main.Activate();
            return;
        }
        _main = new MainForm(_installDir, false, null);
        _main.Show();
    }

    protected override void ExitThreadCore()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _ui.Dispose();
        base.ExitThreadCore();
    }
}
