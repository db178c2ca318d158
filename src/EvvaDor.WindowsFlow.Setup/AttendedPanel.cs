/*
 * A WinForms control that starts an automation on the current desktop, taking it either from a
 * local folder or from a Windows robot picked in Evvador, and runs it through
 * AttendedJob.RunAsync. The chosen source and the last project and robot ids are read with
 * AttendedJob.LoadSource and written back through SaveSource, while _loadingEvvador stops saves
 * and reloads when lists are filled from code. Evvador data loads in a chain: the project list
 * first, then the robots of the selected project, with a request counter that drops stale robot
 * results. During a run the cancellation source marks the panel as running, a one-second timer
 * copies the runner's log files into the text box, and Stop cancels the token and also stops the
 * runner handed back by the job.
 */
using System.Diagnostics;
using System.Text.Json;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>Uruchamia automatyzację na tym ekranie, bez kolejki i bez osobnej sesji.</summary>
public sealed class AttendedPanel : UserControl
{
    /// <summary>
    /// Upper bound for the log box; RefreshLog keeps only the last 200,000 characters of the joined
    /// log files.
    /// </summary>
    private const int MaxLogChars = 200_000;

    private readonly ComboBox _folder;
    private readonly CheckBox _rebuildEnv;
    private readonly Button _run;
    private readonly Button _stop;
    private readonly Button _openOutput;
    private readonly Button _openLogs;
    private readonly Label _status;
    private readonly ProgressBar _progress;
    private readonly TextBox _log;
    /// <summary>
    /// Started and stopped only by RunAsync, so the log files are re-read once a second only while
    /// a run is in progress.
    /// </summary>
    private readonly System.Windows.Forms.Timer _logTimer;
    private readonly Label _workRoot;

    private readonly RadioButton _fromFolder;
    private readonly RadioButton _fromEvvador;
    private readonly FlowLayoutPanel _folderRow;
    private readonly TableLayoutPanel _evvadorRows;
    private readonly Label _account;
    private readonly ComboBox _projects;
    private readonly ComboBox _robots;
    private readonly CheckBox _drafts;
    private readonly Button _refresh;
    /// <summary>
    /// Shared client from EvvadorClient.Current; its sign-in state decides whether the Evvador
    /// controls are enabled and whether lists are loaded.
    /// </summary>
    private readonly EvvadorClient _evvador;
    /// <summary>
    /// Remembered ids let a reload select the same project and robot again; they start from the
    /// saved source and SaveSource writes them back.
    /// </summary>
    private string _lastProjectId = "";
    private string _lastRobotId = "";
    /// <summary>
    /// True while code fills the project or robot list, so the SelectedIndexChanged handlers
    /// neither start a robot load nor save the source.
    /// </summary>
    private bool _loadingEvvador;
    /// <summary>
    /// Raised by each LoadRobotsAsync call; a finished request applies its result only if its
    /// number is still the latest.
    /// </summary>
    private int _robotsRequest;

    /// <summary>
    /// Set through the callback passed to AttendedJob.RunAsync and kept after the run, so the final
    /// log refresh and the output and log buttons can use its work directory; cleared when the next
    /// run starts.
    /// </summary>
    private AttendedRunner? _runner;
    /// <summary>
    /// Not null only from the start of RunAsync until its finally block, which is what IsRunning
    /// reports.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public bool IsRunning => _cancellation is not null;

    public AttendedPanel()
    {
        _folder = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDown };
        _rebuildEnv = new CheckBox { Text = "Zbuduj środowisko od nowa", AutoSize = true };
        _run = new Button { Text = "Uruchom automatyzację", AutoSize = true };
        _stop = new Button { Text = "Zatrzymaj", AutoSize = true, Enabled = false };
        _openOutput = new Button { Text = "Otwórz wyniki", AutoSize = true, Enabled = false };
        _openLogs = new Button { Text = "Otwórz logi", AutoSize = true, Enabled = false };
        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Font = Theme.StrongFont,
        };
        _progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 200, Visible = false };
        _log = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9f),
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
        };
        _logTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _workRoot = new Label { AutoSize = true, Margin = new Padding(3, 8, 6, 3), ForeColor = Theme.Muted };

        _fromFolder = new RadioButton { Text = "Folder na dysku", AutoSize = true, Checked = true };
        _fromEvvador = new RadioButton { Text = "Evvador", AutoSize = true };
        _fromFolder.Margin = _fromEvvador.Margin = new Padding(3, 6, 12, 3);
        // Only this button is wired: both radio buttons share one container, so checking either
        // one unchecks _fromEvvador or checks it, and this event fires in both directions.
        _fromEvvador.CheckedChanged += async (_, _) => await ShowSourceAsync();

        _folderRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        _folderRow.Controls.Add(new Label { Text = "Folder automatyzacji:", AutoSize = true, Margin = new Padding(3, 8, 6, 3) });
        _folderRow.Controls.Add(_folder);
        var browse = new Button { Text = "Wybierz...", AutoSize = true };
        browse.Click += (_, _) =>
        {
            // The dialog opens at whatever path is typed in the combo box.
            using var dialog = new FolderBrowserDialog { SelectedPath = _folder.Text, Description = "Folder automatyzacji" };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };
        _folderRow.Controls.Add(browse);

        _evvadorRows = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Visible = false,
        };
        _account = new Label { AutoSize = true, Margin = new Padding(3, 8, 6, 3) };
        _projects = new ComboBox { Width = 420, DropDownStyle = ComboBoxStyle.DropDownList };
        _robots = new ComboBox { Width = 420, DropDownStyle = ComboBoxStyle.DropDownList };
        _drafts = new CheckBox { Text = "Także nieopublikowane", AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        _refresh = new Button { Text = "Odśwież", AutoSize = true };
        // The Evvador controls and the client must exist before BuildEvvadorRows, which places
        // them in the table and wires their events.
        _evvador = EvvadorClient.Current;
        BuildEvvadorRows();

        var source = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        source.Controls.Add(new Label { Text = "Automatyzacja z:", AutoSize = true, Margin = new Padding(3, 8, 6, 3) });
        source.Controls.Add(_fromFolder);
        source.Controls.Add(_fromEvvador);

        var intro = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(800, 0),
            Padding = new Padding(0, 0, 0, 8),
            Text =
                $"Automatyzacja uruchomi się na tym ekranie, na koncie {Environment.UserName}, bez kolejki i bez " +
                "osobnej sesji. Wskaż folder automatyzacji (z evvador.yaml albo conda.yaml) albo wybierz " +
                "automatyzację Windows z evvador - zostanie pobrana przed uruchomieniem. Automatyzacja działa w " +
                "kopii folderu w Twoim profilu, a środowisko Pythona jest budowane tylko przy pierwszym " +
                "uruchomieniu i po zmianie manifestu.",
        };
        if (Elevation.IsAdministrator)
        {
            intro.Text +=
                "\n\nUwaga: aplikacja działa jako administrator, więc automatyzacja też dostanie uprawnienia " +
                "administratora. Do zwykłego uruchamiania automatyzacji otwieraj ją z menu Start bez " +
                "podnoszenia uprawnień.";
            intro.ForeColor = Theme.Warning;
        }

        var changeRoot = new Button { Text = "Zmień...", AutoSize = true };
        changeRoot.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                SelectedPath = AttendedRunner.RootDirectory,
                Description = "Folder na kopie automatyzacji, ich środowiska Pythona i Minicondę evvador-cli (potrzeba kilku GB)",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The new root applies to later runs; ShowWorkRoot redraws the label with the free
            // space of the new drive.
            AttendedRunner.RootDirectory = dialog.SelectedPath;
            ShowWorkRoot();
        };

        var rootRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        rootRow.Controls.Add(_workRoot);
        rootRow.Controls.Add(changeRoot);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 4) };
        buttons.Controls.AddRange([_run, _stop, _rebuildEnv, _openOutput, _openLogs]);

        var state = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 8) };
        state.Controls.Add(_progress);
        state.Controls.Add(_status);

        _run.Click += async (_, _) => await RunAsync();
        // Both calls are null-conditional: before the job hands over its runner, only the token is
        // cancelled.
        _stop.Click += (_, _) =>
        {
            _status.Text = "Zatrzymywanie...";
            _cancellation?.Cancel();
            _runner?.Stop();
        };
        // Output opens the work directory itself when it has no output subfolder; the logs button
        // has no such fallback.
        _openOutput.Click += (_, _) => OpenFolder(Path.Combine(_runner?.WorkDirectory ?? "", "output"), _runner?.WorkDirectory);
        _openLogs.Click += (_, _) => OpenFolder(Path.Combine(_runner?.WorkDirectory ?? "", "logs"), null);
        _logTimer.Tick += (_, _) => RefreshLog();

        // Added in reverse of the on-screen order: with docking, the last added Top control ends
        // up topmost, and _log, added first, fills the space left over.
        Controls.Add(_log);
        Controls.Add(state);
        Controls.Add(buttons);
        Controls.Add(rootRow);
        Controls.Add(_evvadorRows);
        Controls.Add(_folderRow);
        Controls.Add(source);
        Controls.Add(intro);
        Dock = DockStyle.Fill;
        Theme.StyleButtons(this, _run);
        LoadRecent();
        ShowWorkRoot();
        ShowAccount();
        // LoadSource comes last: checking the Evvador radio here runs ShowSourceAsync, but with no
        // handle yet the project load is left to the HandleCreated handler below.
        LoadSource();
        // Loading projects needs a window handle because results are shown through the UI thread;
        // if the saved source already chose Evvador during construction, the load waits until the
        // handle exists.
        HandleCreated += async (_, _) =>
        {
            // The empty-list test skips the load when ShowSourceAsync or a session change has
            // already filled the projects.
            if (_fromEvvador.Checked && _evvador.IsSignedIn && _projects.Items.Count == 0)
                await LoadProjectsAsync();
        };
    }

    private void BuildEvvadorRows()
    {
        Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 8, 6, 3) };

        // Three auto-sized columns; controls are added row by row as caption, main control and an
        // extra cell.
        _evvadorRows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _evvadorRows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _evvadorRows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _evvadorRows.Controls.Add(Caption("Konto evvador:"));
        _evvadorRows.Controls.Add(_account);
        // An empty label fills the third cell of the account row so that the next caption starts a
        // new row.
        _evvadorRows.Controls.Add(new Label());
        _evvadorRows.Controls.Add(Caption("Projekt:"));
        _evvadorRows.Controls.Add(_projects);
        _evvadorRows.Controls.Add(_refresh);
        _evvadorRows.Controls.Add(Caption("Automatyzacja:"));
        _evvadorRows.Controls.Add(_robots);
        _evvadorRows.Controls.Add(_drafts);

        // SessionChanged is static, so the handler is removed on Disposed; otherwise the event
        // would keep the disposed panel alive and keep calling it.
        EvvadorClient.SessionChanged += OnSessionChanged;
        Disposed += (_, _) => EvvadorClient.SessionChanged -= OnSessionChanged;

        _refresh.Click += async (_, _) => await LoadProjectsAsync();
        _projects.SelectedIndexChanged += async (_, _) =>
        {
            if (!_loadingEvvador) await LoadRobotsAsync();
        };
        // The drafts filter changes which robots come back, so it always reloads the robot list;
        // the code never sets this checkbox itself.
        _drafts.CheckedChanged += async (_, _) => await LoadRobotsAsync();
        _robots.SelectedIndexChanged += (_, _) =>
        {
            // Only a selection made by the user stores a new robot id; selections made during a
            // reload are ignored.
            if (!_loadingEvvador && _robots.SelectedItem is EvvadorRobot robot) SaveSource(robot.ScenarioCodeId);
        };
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle, so events that arrive before the handle exists are
        // dropped; the HandleCreated handler loads the lists later.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(async () =>
        {
            // Lists from the previous session are cleared so they cannot stay visible, which also
            // lets the empty-list checks trigger a fresh load.
            _projects.Items.Clear();
            _robots.Items.Clear();
            ShowAccount();
            if (_evvador.IsSignedIn && _fromEvvador.Checked) await LoadProjectsAsync();
        });
    }

    private void ShowAccount()
    {
        // Shows the display name, or the login when the name is empty, followed by the host part
        // of the API URL, e.g. "Name (host)".
        _account.Text = _evvador.IsSignedIn
            ? $"{(_evvador.DisplayName.Length > 0 ? _evvador.DisplayName : _evvador.Login)} ({new Uri(_evvador.ApiUrl).Host})"
            : "nie zalogowano - zaloguj się w profilu evvador w menu po lewej";
        _account.ForeColor = _evvador.IsSignedIn ? Theme.Text : Theme.Muted;
        // The refresh button, the drafts filter and both lists are enabled only while signed in.
        _refresh.Enabled = _drafts.Enabled = _robots.Enabled = _projects.Enabled = _evvador.IsSignedIn;
    }

    private async Task ShowSourceAsync()
    {
        var fromEvvador = _fromEvvador.Checked;
        _folderRow.Visible = !fromEvvador;
        _evvadorRows.Visible = fromEvvador;
        // Passing null keeps the stored ids and persists only the new folder-or-Evvador choice.
        SaveSource(null);
        if (fromEvvador && IsHandleCreated && _evvador.IsSignedIn && _projects.Items.Count == 0)
            await LoadProjectsAsync();
    }

    private async Task LoadProjectsAsync()
    {
        if (!_evvador.IsSignedIn) return;
        // A refresh keeps the project that is selected now; on the first load the saved id is used
        // instead.
        var selected = (_projects.SelectedItem as ProjectItem)?.Project.Id ?? _lastProjectId;
        var projects = await EvvadorCallAsync("Wczytywanie projektów z evvador...", () => _evvador.GetProjectsAsync());
        if (projects is null) return;

        // The guard stops the SelectedIndex change from starting its own robot load; robots are
        // loaded once, explicitly, further down.
        _loadingEvvador = true;
        _projects.Items.Clear();
        _projects.Items.AddRange(projects.Select(p => new ProjectItem(p)).ToArray());
        var index = projects.FindIndex(p => p.Id == selected);
        // If the id is not found, FindIndex returns -1 and Math.Max selects the first project;
        // with three projects and an unknown id, index 0 is chosen, and an empty list gets -1.
        _projects.SelectedIndex = projects.Count == 0 ? -1 : Math.Max(index, 0);
        _loadingEvvador = false;

        if (projects.Count == 0)
            ShowStatus("Konto nie ma dostępu do żadnego projektu w evvador.", ok: false);
        await LoadRobotsAsync();
    }

    private async Task LoadRobotsAsync()
    {
        // Incremented before any await, so a call that starts later makes every earlier pending
        // call stale.
        var request = ++_robotsRequest;
        _robots.Items.Clear();
        // With no project selected the robot list stays empty and no status is shown.
        if (_projects.SelectedItem is not ProjectItem project) return;
        // Recorded here so that SaveSource at the end stores the project whose robots were just
        // loaded.
        _lastProjectId = project.Project.Id;
        var publishedOnly = !_drafts.Checked;
        var robots = await EvvadorCallAsync("Wczytywanie automatyzacji Windows...",
            () => _evvador.GetWindowsRobotsAsync(project.Project.Id, publishedOnly));
        // The user may pick another project, or load again, while the request runs; a result for a
        // project that is no longer selected, or of an older load, is dropped so it cannot fill
        // the list of the new one.
        if (robots is null || _projects.SelectedItem != project || request != _robotsRequest) return;

        _loadingEvvador = true;
        _robots.Items.AddRange(robots.Cast<object>().ToArray());
        var index = robots.FindIndex(r => r.ScenarioCodeId == _lastRobotId);
        // Same selection rule as for projects: the saved robot id if present, otherwise the first
        // robot, or -1 when there are none.
        _robots.SelectedIndex = robots.Count == 0 ? -1 : Math.Max(index, 0);
        _loadingEvvador = false;

        var message = robots.Count > 0
            ? $"Automatyzacje Windows w projekcie: {robots.Count}."
            : publishedOnly
                ? $"W projekcie „{project.Project.Name}” nie ma opublikowanych automatyzacji Windows. Zaznacz „Także nieopublikowane”, żeby zobaczyć wersje robocze."
                : $"W projekcie „{project.Project.Name}” nie ma automatyzacji Windows.";
        // A neutral status (null) when robots were found, a failure colour (false) when the
        // project has none.
        ShowStatus(message, robots.Count > 0 ? null : false);
        SaveSource(null);
    }

    /// <summary>
    /// Runs the service call on the thread pool so the UI stays responsive; on any exception it
    /// shows the message and returns null, which is why T must be a reference type.
    /// </summary>
    private async Task<T?> EvvadorCallAsync<T>(string activity, Func<Task<T>> call) where T : class
    {
        ShowStatus(activity, null);
        // Disabled for the length of the call; ShowAccount in finally turns it back on according
        // to sign-in state, even after a failure.
        _refresh.Enabled = false;
        try
        {
            var result = await Task.Run(call);
            // On success the activity text is cleared so the next message starts from an empty
            // status.
            ShowStatus("", null);
            return result;
        }
        catch (Exception e)
        {
            // EvvadorException messages are shown as they are; any other exception gets a prefix
            // so the user can tell it came from the service call.
            ShowStatus(e is EvvadorException ? e.Message : "Błąd evvador: " + e.Message, ok: false);
            return null;
        }
        finally
        {
            ShowAccount();
        }
    }

    private void ShowStatus(string text, bool? ok)
    {
        _status.Text = text;
        _status.ForeColor = Theme.Result(ok);
    }

    private void LoadSource()
    {
        var source = AttendedJob.LoadSource();
        _lastProjectId = source.ProjectId;
        _lastRobotId = source.RobotId;
        // Setting Checked runs ShowSourceAsync, which saves the source; the ids are assigned
        // first, so that save writes them back unchanged.
        if (source.FromEvvador) _fromEvvador.Checked = true;
    }

    private void SaveSource(string? robotId)
    {
        // Skipped while lists are filled from code, so a half-built selection is never written.
        if (_loadingEvvador) return;
        if (robotId is not null) _lastRobotId = robotId;
        AttendedJob.SaveSource(new AttendedSource(_fromEvvador.Checked, _lastProjectId, _lastRobotId));
    }

    private void ShowWorkRoot()
    {
        var root = AttendedRunner.RootDirectory;
        var free = "";
        try
        {
            // Checks the drive holding the root, using the full path so a relative root works; any
            // failure (bad path, drive not ready) leaves the free text empty and the colour as it
            // was.
            var bytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
            // Bytes are shown as GiB with one decimal, e.g. 5,368,709,120 bytes becomes "5.0".
            free = $" (wolne {bytes / 1024d / 1024 / 1024:F1} GB)";
            // Below 5 GiB the label turns to the danger colour.
            _workRoot.ForeColor = bytes < 5L * 1024 * 1024 * 1024 ? Theme.Danger : Theme.Muted;
        }
        catch { }
        _workRoot.Text = $"Folder roboczy: {root}{free}";
    }

    private async Task RunAsync()
    {
        EvvadorRobot? robot = null;
        string folder;
        if (_fromEvvador.Checked)
        {
            robot = _robots.SelectedItem as EvvadorRobot;
            // Sign-in is checked first, so a signed-out user is told to sign in even when a robot
            // is still selected.
            var missing = !_evvador.IsSignedIn
                ? "Najpierw zaloguj się do evvador."
                : robot is null
                    ? "Wybierz projekt i automatyzację z evvador."
                    : null;
            if (missing is not null)
            {
                MessageBox.Show(this, missing, "Uruchom automatyzację", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Evvador robots run from their download directory; the actual download happens
            // inside AttendedJob.RunAsync.
            folder = AttendedJob.DownloadDirectory(robot!);
        }
        else
        {
            folder = _folder.Text.Trim();
            // Validate returns a message describing the problem, or null when the folder can be
            // used.
            var local = AttendedRunner.Validate(folder);
            if (local is not null)
            {
                MessageBox.Show(this, local, "Uruchom automatyzację", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only local folders that pass validation go into the recent list.
            SaveRecent(folder);
        }

        _log.Clear();
        _runner = null;
        _cancellation = new CancellationTokenSource();
        // The job may report progress off the UI thread, so each update is marshalled with
        // BeginInvoke.
        var progress = new Action<string>(text => BeginInvoke(() => _status.Text = text));
        // Read once before SetRunning disables the checkbox, so the run uses the choice made at
        // click time.
        var rebuild = _rebuildEnv.Checked;
        SetRunning(true);
        _status.ForeColor = Theme.Text;
        _logTimer.Start();
        AttendedResult result;
        try
        {
            result = await AttendedJob.RunAsync(_evvador, robot, folder, rebuild, progress, runner => _runner = runner,
                _cancellation.Token);
        }
        finally
        {
            // Runs even if the job throws: the timer stops, the log gets a last refresh, the token
            // source is disposed and cleared so IsRunning turns false, and the controls are
            // enabled again.
            _logTimer.Stop();
            RefreshLog();
            _cancellation.Dispose();
            _cancellation = null;
            SetRunning(false);
        }

        // Rebuilding is one-shot; after a run that returns a result the box is cleared so the next
        // run reuses the environment.
        _rebuildEnv.Checked = false;
        ShowAccount();
        _status.Text = result.Message;
        _status.ForeColor = Theme.Result(result.Success);
        // Once a run has returned a result, these buttons stay enabled for the rest of the panel's
        // life.
        _openOutput.Enabled = true;
        _openLogs.Enabled = true;
    }

    private void SetRunning(bool running)
    {
        _run.Enabled = !running;
        _folder.Enabled = !running;
        _fromFolder.Enabled = _fromEvvador.Enabled = !running;
        // Disabling the table also disables every Evvador control inside it.
        _evvadorRows.Enabled = !running;
        _rebuildEnv.Enabled = !running;
        _stop.Enabled = running;
        _progress.Visible = running;
    }

    /// <summary>Sklada pliki runnera w oknie i tnie do ostatnich znakow, zeby wielogodzinny log nie zjadal pamieci.</summary>
    private void RefreshLog()
    {
        // Nothing to show until the job has handed over its runner.
        if (_runner is null) return;
        var text = new System.Text.StringBuilder();
        // Files are joined in this order, each under a header line; files that do not exist yet
        // are skipped.
        var logs = new[]
        {
            AttendedRunner.InitLogName,
            AttendedRunner.EnvLogName,
            AttendedRunner.RunLogName,
        };
        foreach (var name in logs)
        {
            var path = _runner.LogPath(name);
            if (!File.Exists(path)) continue;
            text.AppendLine($"===== {name} =====");
            text.AppendLine(ReadShared(path));
        }
        var value = text.ToString();
        // For example, 250,000 characters become "..." followed by the last 200,000.
        if (value.Length > MaxLogChars) value = "..." + value[^MaxLogChars..];
        // When nothing changed, the text is not reassigned, so the box is not reset every tick
        // while the user reads or selects in it.
        if (value == _log.Text) return;
        _log.Text = value;
        // Moving the caret to the end scrolls the box to the newest output.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    /// <summary>Czyta plik otwartym pod runner w trybie wspoldzielonym.</summary>
    private static string ReadShared(string path)
    {
        try
        {
            // The sharing flags let the file be read while the runner still has it open for
            // writing, or while it is being deleted.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (IOException)
        {
            // An I/O error leaves an empty section for this file; the next tick tries again.
            return "";
        }
    }

    private void OpenFolder(string path, string? fallback)
    {
        // The fallback is used only when the requested folder is missing; the message always names
        // the requested path.
        var target = Directory.Exists(path) ? path : fallback;
        if (target is null || !Directory.Exists(target))
        {
            MessageBox.Show(this, $"Nie ma folderu {path}.", "Uruchom automatyzację", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        // The path is quoted so explorer receives paths with spaces as a single argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{target}\"") { UseShellExecute = true });
    }

    private void LoadRecent()
    {
        var recent = AttendedJob.LoadRecent();
        _folder.Items.AddRange(recent.ToArray());
        // The first stored entry is typed into the box so it is ready to run.
        if (recent.Count > 0) _folder.Text = recent[0];
    }

    private void SaveRecent(string folder)
    {
        var recent = AttendedJob.AddRecent(folder);
        // The drop-down is rebuilt from the list AddRecent returns, and the box shows the folder
        // just run.
        _folder.Items.Clear();
        _folder.Items.AddRange(recent.ToArray());
        _folder.Text = folder;
    }

    /// <param name="Project">Projekt z list combo.</param>
    private sealed record ProjectItem(EvvadorProject Project)
    {
        public override string ToString() => Project.Name;
    }
}
