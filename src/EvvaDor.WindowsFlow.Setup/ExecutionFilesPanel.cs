/*
 * Shows, in a Windows Forms tab, the files that one process execution uploaded to the platform,
 * and lets the user preview, open and save them. SetRecord and OnVisibleChanged call
 * LoadFilesAsync, which asks the shared client for the listing and stores each file object in its
 * list item's Tag. A change of selection starts PreviewSelectedAsync. Preview, Open and Notepad
 * all download through DownloadToCacheAsync into a per-execution temp folder, while saving
 * downloads through DownloadAsync into a folder the user picks. Every download shares one
 * cancellation source, which is swapped whenever the record or the session changes. The _busy
 * flag, set by SetBusy, gates the buttons, the context menu, opening and saving, and the record
 * captured before each await is compared with _record afterwards so stale results are dropped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using EvvaDor.WindowsFlow.ClassLibrary;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Reports tab: the files a process execution left on the platform, looked up with the
/// <c>execution_id</c>.
/// </summary>
public sealed class ExecutionFilesPanel : UserControl
{
    // Preview limits: only offered for files no bigger, and below that cut at a fixed number of characters
    // - a log can reach gigabytes.
    private const long MaxPreviewBytes = 5L * 1024 * 1024;
    /// <summary>
    /// Text longer than this many characters is cut and a note is appended, so a file that passes
    /// the 5 MB byte check still shows only its beginning.
    /// </summary>
    private const int MaxPreviewChars = 400_000;

    /// <summary>
    /// Matched against the lowercased extension of file.Name, so ".LOG" counts as text. A name
    /// without an extension gives "", which is in neither list and gets the "no preview" note.
    /// </summary>
    private static readonly string[] TextExtensions =
    {
        ".txt", ".log", ".json", ".yaml", ".yml", ".xml", ".csv", ".tsv", ".md",
        ".py", ".ini", ".cfg", ".conf", ".html", ".htm", ".js", ".css", ".robot", ".bat", ".ps1"
    };
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    private readonly ListView _list;
    private readonly Label _status;
    private readonly Button _reload;
    private readonly Button _open;
    private readonly Button _openWith;
    private readonly Button _save;
    private readonly Button _saveAll;
    private readonly TextBox _textPreview;
    private readonly PictureBox _imagePreview;
    private readonly Label _previewNote;
    private readonly EvvadorClient _client;

    /// <summary>
    /// The run currently shown. SetRecord compares it by Folder, and the async methods compare it
    /// by reference after an await.
    /// </summary>
    private RunRecord? _record;
    /// <summary>
    /// The Folder of the record whose listing fills the list. Null makes the next non-forced
    /// LoadFilesAsync fetch again, and a matching value lets a re-shown tab skip the reload.
    /// </summary>
    private string? _loadedFor;
    /// <summary>
    /// Replaced rather than reset on a record or session change. DownloadAsync reads the Token once
    /// at its start, so cancelling the old source stops only downloads begun before the swap.
    /// </summary>
    private CancellationTokenSource _cancellation;
    private bool _busy;
    /// <summary>
    /// Each preview call takes the next value. If the counter has moved by the time its download
    /// finishes, a newer selection has started and this result is not shown.
    /// </summary>
    private int _previewRequest;

    private const string NotSignedIn =
        "Zaloguj się do evvador (profil na dole menu po lewej), żeby zobaczyć pliki, które to wykonanie zostawiło na platformie.";

    public ExecutionFilesPanel()
    {
        Dock = DockStyle.Fill;

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        _list.Columns.Add("Plik", 300);
        _list.Columns.Add("Rozmiar", 80, HorizontalAlignment.Right);
        // The name column takes the remaining width minus the size column and 4 pixels, with a
        // floor of 150. For example, a client width of 600 gives 600 - 80 - 4 = 516.
        _list.Resize += (_, _) => _list.Columns[0].Width = Math.Max(150, _list.ClientSize.Width - _list.Columns[1].Width - 4);

        _status = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 4, 0, 4),
            UseMnemonic = false,
            ForeColor = Theme.Muted
        };

        _reload = new Button { Text = "Odśwież", AutoSize = true };
        _open = new Button { Text = "Otwórz", AutoSize = true, Enabled = false };
        _openWith = new Button { Text = "Otwórz za pomocą...", AutoSize = true, Enabled = false };
        _save = new Button { Text = "Zapisz zaznaczone...", AutoSize = true, Enabled = false };
        _saveAll = new Button { Text = "Zapisz wszystkie...", AutoSize = true, Enabled = false };

        _textPreview = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9F),
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Visible = false
        };
        _imagePreview = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Theme.Surface,
            Visible = false
        };
        _previewNote = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted,
            UseMnemonic = false,
            Text = "Zaznacz plik, żeby zobaczyć jego zawartość."
        };

        // This can fire several times for one click, once per item that changes. Each firing
        // starts a preview, and _previewRequest lets only the last one reach the screen.
        _list.SelectedIndexChanged += async (_, _) =>
        {
            UpdateButtons();
            await PreviewSelectedAsync();
        };
        _list.DoubleClick += async (_, _) => await OpenSelectedAsync(withChooser: false);
        // Enter opens with the default program, and Shift+Enter opens the program chooser.
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                await OpenSelectedAsync(withChooser: e.Shift);
            }
        };

        var context = new ContextMenuStrip();
        context.Items.Add("Otwórz", null, async (_, _) => await OpenSelectedAsync(withChooser: false));
        context.Items.Add("Otwórz za pomocą...", null, async (_, _) => await OpenSelectedAsync(withChooser: true));
        context.Items.Add("Otwórz w Notatniku", null, async (_, _) => await OpenInNotepadAsync());
        context.Items.Add(new ToolStripSeparator());
        context.Items.Add("Zapisz zaznaczone...", null, async (_, _) => await SaveAsync(SelectedFiles()));
        // The menu does not open while busy or with nothing selected. The Notepad entry relies on
        // this check, since OpenInNotepadAsync does not test _busy itself.
        context.Opening += (_, e) => e.Cancel = _busy || _list.SelectedItems.Count == 0;
        _list.ContextMenuStrip = context;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange(new Control[] { _reload, _open, _openWith, _save, _saveAll });
        _reload.Click += async (_, _) => await LoadFilesAsync(force: true);
        _open.Click += async (_, _) => await OpenSelectedAsync(withChooser: false);
        _openWith.Click += async (_, _) => await OpenSelectedAsync(withChooser: true);
        _save.Click += async (_, _) => await SaveAsync(SelectedFiles());
        _saveAll.Click += async (_, _) => await SaveAsync(AllFiles());

        // The file list on top, the preview below it.
        var preview = new Panel { Dock = DockStyle.Fill };
        // All three preview controls fill the same panel. ShowPreview keeps exactly one of them
        // visible.
        preview.Controls.Add(_textPreview);
        preview.Controls.Add(_imagePreview);
        preview.Controls.Add(_previewNote);
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = Theme.ContentBack
        };
        // Runs once the handle exists so the size is known. The splitter is set to two fifths of
        // split.Width, at least 200; for example, a width of 1000 gives 400.
        split.HandleCreated += (_, _) => split.SplitterDistance = Math.Max(200, split.Width * 2 / 5);
        split.Panel1.Controls.Add(_list);
        split.Panel2.Controls.Add(preview);

        // Docking is laid out starting from the last added control, so _status sits at the very
        // top, the buttons below it, and split fills what is left.
        Controls.Add(split);
        Controls.Add(buttons);
        Controls.Add(_status);
        Theme.StyleButtons(this);

        _client = EvvadorClient.Current;
        _cancellation = new CancellationTokenSource();
        // The event is static, so the handler is removed on Disposed. Otherwise the event would
        // keep the panel alive and call into a disposed control.
        EvvadorClient.SessionChanged += OnSessionChanged;
        Disposed += (_, _) => EvvadorClient.SessionChanged -= OnSessionChanged;
    }

    // When the session changes the listing, preview and cache follow it - never the previous user's files.
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle. Without one there is nothing on screen to update yet.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // Moves the work onto the UI thread, because the event may be raised on another thread and
        // the list and labels must only be touched there.
        BeginInvoke(async () =>
        {
            _cancellation.Cancel();                              // stop any download of the previous user
            _cancellation = new CancellationTokenSource();
            _list.Items.Clear();
            // Clearing this means the next time the tab is shown, OnVisibleChanged loads the
            // listing again.
            _loadedFor = null;
            ShowNote("Zaznacz plik, żeby zobaczyć jego zawartość.");
            if (!_client.IsSignedIn)
            {
                DeleteCache();                                   // "Open" offers the cache without asking
                SetBusy(false, NotSignedIn);
            }
            else if (Visible)
            {
                // A hidden panel waits: _loadedFor is null, so OnVisibleChanged will load the
                // listing when the tab appears.
                await LoadFilesAsync(force: true);
            }
        });
    }

    // Downloaded files stay in %TEMP%\EvvaDor\execution-files\<execution_id>\... - they must not outlive a log-out.
    private static void DeleteCache()
    {
        try
        {
            var root = Path.Combine(Path.GetTempPath(), "EvvaDor", "execution-files");
            if (Directory.Exists(root))
            {
                // Removes the cached files of every execution, not only the current record's.
                Directory.Delete(root, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // still in use - the cache is overwritten file by file anyway
        }
    }

    public void SetRecord(RunRecord? record)
    {
        // Two records with the same Folder count as the same, and so do two nulls. Only a
        // different Folder clears the list and starts a new load.
        if (record?.Folder == _record?.Folder)
        {
            return; // the same record again - don't reload
        }
        _record = record;
        _cancellation.Cancel();                               // stop a download of the previous record's files
        _cancellation = new CancellationTokenSource();
        _list.Items.Clear();
        _loadedFor = null;
        ShowNote("Zaznacz plik, żeby zobaczyć jego zawartość.");
        _status.Text = "";
        if (Visible)
        {
            // The task is not awaited. LoadFilesAsync reports EvvadorException on the status line
            // itself.
            _ = LoadFilesAsync(force: false);
        }
        UpdateButtons();
    }

    protected override async void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            // Reloads only when _loadedFor differs from the record's Folder, so switching tabs
            // back and forth does not query the platform again.
            await LoadFilesAsync(force: false);
        }
    }

    private async Task LoadFilesAsync(bool force)
    {
        if (_record == null)
        {
            SetStatus("Zaznacz zadanie na liście powyżej.");
            return;
        }
        if (_record.ExecutionId == null)
        {
            SetStatus("To zadanie nie ma identyfikatora wykonania (execution_id) - nie da się go odszukać w evvador.");
            return;
        }
        // Only the Reload button and a session change pass force: true, which bypasses this check.
        if (!force && _loadedFor == _record.Folder)
        {
            return;
        }
        if (!_client.IsSignedIn)
        {
            SetStatus(NotSignedIn);
            return;
        }

        // Captured so the check after the await can tell whether SetRecord replaced the record in
        // the meantime.
        var record = _record;
        SetBusy(true, "Wczytywanie listy plików z evvador...");
        _list.Items.Clear();
        try
        {
            var files = await _client.GetExecutionFilesAsync(record.ExecutionId!);
            // If the record changed or the user signed out during the await, the listing belongs
            // to a state no longer on screen and is dropped.
            if (!ReferenceEquals(record, _record) || !_client.IsSignedIn)
            {
                return; // the selection changed or the user signed out while we were waiting - don't overwrite
            }
            _list.BeginUpdate();
            foreach (var file in files)
            {
                // The Tag holds the file object that SelectedFiles and AllFiles cast back. An
                // unknown size leaves the size column blank.
                _list.Items.Add(new ListViewItem(new[] { DisplayPath(record, file), file.Size is { } size ? FormatSize(size) : "" }) { Tag = file });
            }
            _list.EndUpdate();
            _loadedFor = record.Folder;
            if (files.Count == 0)
            {
                SetBusy(false, "To wykonanie nie ma w evvador żadnych plików (agent mógł ich jeszcze nie wysłać albo przebieg przerwano przed wysyłką).");
            }
            else
            {
                // Unknown sizes count as 0 in this total.
                SetBusy(false, $"Plików w evvador: {files.Count}, razem {FormatSize(files.Sum(f => f.Size ?? 0))}. Zaznacz plik, żeby zobaczyć podgląd; " +
                    "prawy przycisk - otwieranie w wybranym programie.");
            }
        }
        catch (EvvadorException ex)
        {
            SetBusy(false, "Nie udało się wczytać plików z evvador: " + ex.Message, error: true);
        }
    }

    // ------------------------------------------------------------------ selection helpers

    /// <summary>The path shown to the user: relative to the execution's output folder, forward slashes.</summary>
    private static string DisplayPath(RunRecord record, EvvadorOutputFile file)
    {
        // For ExecutionId E1 and ProcessId P7, "E1\P7\output\A\x.txt" becomes "A/x.txt",
        // "E1/other/y.log" becomes "other/y.log", and any other path is returned unchanged. Both
        // prefixes are compared case-insensitively.
        var path = file.Path.Replace('\\', '/');
        // The upload target is "<execution_id>/<process_id>/output/<name>".
        var prefix = $"{record.ExecutionId}/{record.ProcessId}/output/";
        if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return path[prefix.Length..];
        }
        var executionPrefix = $"{record.ExecutionId}/";
        return path.StartsWith(executionPrefix, StringComparison.OrdinalIgnoreCase) ? path[executionPrefix.Length..] : path;
    }

    private List<EvvadorOutputFile> SelectedFiles() =>
        _list.SelectedItems.Cast<ListViewItem>().Select(i => (EvvadorOutputFile)i.Tag!).ToList();

    private List<EvvadorOutputFile> AllFiles() =>
        _list.Items.Cast<ListViewItem>().Select(i => (EvvadorOutputFile)i.Tag!).ToList();

    // ------------------------------------------------------------------ preview

    private async Task PreviewSelectedAsync()
    {
        var request = ++_previewRequest;
        var selected = SelectedFiles();
        // DownloadToCacheAsync and CacheRoot dereference _record, so a preview is only attempted
        // when a record is set.
        if (selected.Count != 1 || _record == null)
        {
            ShowNote(selected.Count > 1 ? $"Zaznaczono {selected.Count} pliki." : "Zaznacz plik, żeby zobaczyć jego zawartość.");
            return;
        }
        var file = selected[0];
        var extension = Path.GetExtension(file.Name).ToLowerInvariant();
        var isText = TextExtensions.Contains(extension);
        var isImage = ImageExtensions.Contains(extension);
        if (!isText && !isImage)
        {
            ShowNote($"Podglądu {extension} nie ma w aplikacji.\n\nUżyj „Otwórz” albo „Otwórz za pomocą...”, żeby wybrać program.");
            return;
        }
        // A null Size does not match this pattern, so a file of unknown size is downloaded and
        // measured afterwards.
        if (file.Size is > MaxPreviewBytes)
        {
            ShowNote($"Plik ma {FormatSize(file.Size.Value)} - za dużo na podgląd.\n\nUżyj „Otwórz” albo „Otwórz za pomocą...”.");
            return;
        }

        ShowNote("Pobieranie " + file.Name + "...");
        var path = await DownloadToCacheAsync(file);
        // The counter check drops this result if the user selected something else while it was
        // downloading.
        if (path == null || request != _previewRequest || !_client.IsSignedIn)
        {
            return; // selection changed, signed out, or failed (the status line already says what happened)
        }
        // A file whose size the listing did not give is measured once it is here.
        if (new FileInfo(path).Length is var size and > MaxPreviewBytes)
        {
            ShowNote($"Plik ma {FormatSize(size)} - za dużo na podgląd.\n\nUżyj „Otwórz” albo „Otwórz za pomocą...”.");
            return;
        }
        try
        {
            if (isImage)
            {
                // The bytes are read into memory first, so the cache file is not held open while
                // the image is shown.
                using var stream = new MemoryStream(await File.ReadAllBytesAsync(path));
                using var image = Image.FromStream(stream);
                // Frees the previous bitmap before it is replaced.
                _imagePreview.Image?.Dispose();
                _imagePreview.Image = new Bitmap(image); // the image must outlive the stream
                ShowPreview(_imagePreview);
            }
            else
            {
                // The whole file is read before cutting, which is acceptable only because of the
                // byte limit checked above.
                var text = await File.ReadAllTextAsync(path, Encoding.UTF8);
                if (text.Length > MaxPreviewChars)
                {
                    text = text[..MaxPreviewChars] + "\r\n... (dalsza część pominięta - otwórz plik, żeby zobaczyć całość)";
                }
                // Turning CRLF into LF and then every LF into CRLF keeps existing pairs from
                // doubling. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
                _textPreview.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"); // one convention for the control
                _textPreview.SelectionStart = 0;
                ShowPreview(_textPreview);
            }
        }
        catch (Exception ex)
        {
            ShowNote("Nie udało się pokazać " + file.Name + ": " + ex.Message);
        }
    }

    private void ShowNote(string text)
    {
        _previewNote.Text = text;
        ShowPreview(_previewNote);
    }

    private void ShowPreview(Control visible)
    {
        _textPreview.Visible = visible == _textPreview;
        _imagePreview.Visible = visible == _imagePreview;
        _previewNote.Visible = visible == _previewNote;
        // A hidden image is disposed and hidden text is cleared, so a large preview does not stay
        // in memory behind the note.
        if (visible != _imagePreview && _imagePreview.Image != null)
        {
            _imagePreview.Image.Dispose();
            _imagePreview.Image = null;
        }
        if (visible != _textPreview)
        {
            _textPreview.Text = "";
        }
    }

    // ------------------------------------------------------------------ download / save / open

    private string CacheRoot() => Path.Combine(Path.GetTempPath(), "EvvaDor", "execution-files", _record!.ExecutionId!);

    /// <summary>Downloads one file into the per-user cache. An already downloaded copy of the
    /// same size is reused - the previews and the "Open" button can be used on the same files without a second download.</summary>
    private async Task<string?> DownloadToCacheAsync(EvvadorOutputFile file)
    {
        var record = _record!;
        var target = EvvadorClient.SafeTarget(CacheRoot(), DisplayPath(record, file));
        // The cached copy is reused only when the listing gave a size and the file on disk matches
        // it. A file of unknown size is downloaded every time.
        if (File.Exists(target) && file.Size is { } size && new FileInfo(target).Length == size)
        {
            return target;
        }
        // quiet: true keeps the current status line. This download uses the shared cancellation
        // source, so changing the record or session stops it.
        var paths = await DownloadAsync(new List<EvvadorOutputFile> { file }, CacheRoot(), quiet: true);
        // If the record changed during the download, the path belongs to another execution's cache
        // and is not returned.
        return ReferenceEquals(record, _record) ? paths?.FirstOrDefault() : null;
    }

    /// <summary>Opens the selected files with the program Windows associates with their type (.html - the browser,
    /// .log - the text editor, ...). Files without an association open the "Open with" dialog.</summary>
    private async Task OpenSelectedAsync(bool withChooser)
    {
        var files = SelectedFiles();
        if (_busy || files.Count == 0)
        {
            return;
        }
        // At most five files are opened at once, and only one with the program chooser.
        foreach (var file in files.Take(withChooser ? 1 : 5))
        {
            // Files are downloaded one at a time, and the first failure or cancellation stops the
            // loop, so the remaining files stay unopened.
            var path = await DownloadToCacheAsync(file);
            if (path == null)
            {
                return;
            }
            if (withChooser)
            {
                OpenWith(path);
            }
            else
            {
                OpenDefault(path);
            }
        }
    }

    /// <summary>Always in the text editor (Notepad): the Windows text viewer, present on every Windows installation.</summary>
    private async Task OpenInNotepadAsync()
    {
        foreach (var file in SelectedFiles().Take(5))
        {
            var path = await DownloadToCacheAsync(file);
            if (path == null)
            {
                return;
            }
            // Starts notepad.exe directly rather than through a file association. ArgumentList
            // passes the path as a single argument even when it contains spaces.
            Process.Start(new ProcessStartInfo("notepad.exe")
            {
                ArgumentList = { path },
                UseShellExecute = false
            });
        }
    }

    private void OpenDefault(string path)
    {
        try
        {
            // Shell execution opens the path with its associated program. Win32Exception is the
            // case with no association.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            OpenWith(path); // no program associated with this file type
        }
    }

    // ------------------------------------------------------------------ "Open with" - the Windows dialog

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        /// <summary>
        /// The field order is the layout the shell call reads: the file path, a class name (left
        /// null here) and the flags.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string File;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Class;

        public int Flags;
    }

    private const int OpenAsExec = 0x00000004; // launch the file with the chosen program

    /// <summary>
    /// Returns an HRESULT, where a negative value means failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint parent, ref OpenAsInfo info);

    private void OpenWith(string path)
    {
        var info = new OpenAsInfo { File = path, Flags = OpenAsExec };
        // Uses the owning form as the dialog's parent, or no parent when the panel is not on a
        // form.
        var result = SHOpenWithDialog(FindForm()?.Handle ?? nint.Zero, ref info);
        if (result < 0 && result != unchecked((int)0x800704C7)) // not "canceled by the user"
        {
            // Fall back to the shell's own "Open with" entry point.
            Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path)
            {
                UseShellExecute = false
            });
        }
    }

    private async Task SaveAsync(List<EvvadorOutputFile> files)
    {
        if (_busy || files.Count == 0 || _record == null)
        {
            return;
        }
        using var dialog = new FolderBrowserDialog
        {
            Description = "Folder, do którego zapisać pliki wykonania",
            UseDescriptionForTitle = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }
        var record = _record;
        // Files go into a subfolder named from the run's local start time in yyyyMMdd-HHmmss form
        // plus the ProcessId. Saving the same run again reuses that folder.
        var root = Path.Combine(dialog.SelectedPath, $"evvador-{record.StartedAt.LocalDateTime:yyyyMMdd-HHmmss}-{record.ProcessId}");
        var paths = await DownloadAsync(files, root, quiet: false);
        if (paths is { Count: > 0 })
        {
            // Opens Explorer with the first downloaded file selected.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + paths[0] + "\"") { UseShellExecute = true });
        }
    }

    /// <summary>Downloads <paramref name="files"/> into <paramref name="root"/>, keeping their subfolders (output\A\x.txt stays output\A\x.txt).
    /// Sequential and cancellable; <paramref name="quiet"/> keeps the previous status line (preview/open on demand).</summary>
    private async Task<List<string>?> DownloadAsync(List<EvvadorOutputFile> files, string root, bool quiet)
    {
        var record = _record!;
        // Kept so that a quiet or cancelled download puts the earlier status line back.
        var previous = _status.Text;
        // Read once, so a source swapped during the loop does not affect this download.
        var cancellation = _cancellation.Token;
        var paths = new List<string>();
        try
        {
            // Marks the panel busy, which disables the buttons, while leaving the status text as
            // it was.
            SetBusy(true, previous);
            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                // Shows progress such as "(2/5)" with the file name and, when known, its size.
                _status.Text = $"Pobieranie ({i + 1}/{files.Count}): {file.Name}" + (file.Size is { } size ? " (" + FormatSize(size) + ")" : "");
                var target = EvvadorClient.SafeTarget(root, DisplayPath(record, file));
                await _client.DownloadExecutionFileAsync(record.ExecutionId!, file, target, cancellation);
                paths.Add(target);
            }
            SetBusy(false, quiet ? previous : $"Pobrano {paths.Count} plik(ów) do {root}");
            return paths;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is silent: the old status returns and callers get null.
            SetBusy(false, previous);
            return null;
        }
        catch (Exception ex) when (ex is EvvadorException or IOException or UnauthorizedAccessException)
        {
            SetBusy(false, "Nie udało się pobrać pliku: " + ex.Message, error: true);
            return null;
        }
    }

    // ------------------------------------------------------------------ shared state

    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.ForeColor = error ? Theme.Danger : Theme.Muted;
        UpdateButtons();
    }

    private void SetBusy(bool busy, string status, bool error = false)
    {
        // A download can finish after the panel is disposed, and touching its controls then would
        // throw.
        if (IsDisposed)
        {
            return; // the panel went away while a download was finishing
        }
        _busy = busy;
        _reload.Enabled = !busy;
        UseWaitCursor = busy;
        SetStatus(status, error);
    }

    private void UpdateButtons()
    {
        // Every action stays disabled while _busy is set. The chooser needs exactly one selected
        // file.
        var anySelected = !_busy && _list.SelectedItems.Count > 0;
        _open.Enabled = _save.Enabled = anySelected;
        _openWith.Enabled = !_busy && _list.SelectedItems.Count == 1;
        _saveAll.Enabled = !_busy && _list.Items.Count > 0;
        // This runs after SetBusy sets _reload.Enabled, through SetStatus, so this line decides
        // the final state: Reload also needs an ExecutionId.
        _reload.Enabled = !_busy && _record?.ExecutionId != null;
    }

    private static string FormatSize(long bytes)
    {
        // Each step divides by its threshold. For example, 3000 bytes gives 2.93, shown as "3 KB",
        // 5,242,880 bytes gives "5.0 MB", and 1023 bytes stays "1023 B".
        const double KB = 1024, MB = 1024 * 1024, GB = 1024 * 1024 * 1024;
        return bytes >= GB ? $"{bytes / GB:0.0} GB"
            : bytes >= MB ? $"{bytes / MB:0.0} MB"
            : bytes >= KB ? $"{bytes / KB:0} KB"
            : $"{bytes} B";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first stops any running download before the source is disposed, and the
            // preview bitmap is freed with the panel.
            _cancellation.Cancel();
            _cancellation.Dispose();
            _imagePreview.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
