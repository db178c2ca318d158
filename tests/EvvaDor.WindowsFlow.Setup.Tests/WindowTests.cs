/*
 * Exercises the main window and the tray against install folders made on disk. AgentWithRuns lays
 * out two finished runs under the destination folder, one successful and one timed out. The
 * history page, its files panel and the tray popup are checked to show them. Other tests start an
 * attended run from a robot folder, open the window on the inspection with a broken Settings.json,
 * and step through every tab by title. UI results are awaited with Setup.Until, which pumps
 * messages on the test thread.
 */
using System.Text.Json;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Licensing;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.Setup.Tests;

/// <summary>The main window and the tray under Xvfb, as Program.cs starts them.</summary>
public class WindowTests
{
    /// <summary>An install folder whose destination holds two runs the robot runner wrote.</summary>
    private static (string Install, string Destination) AgentWithRuns()
    {
        // Runs are laid out as destination/roboty/<account>/<folder>. The history reads the
        // account from the parent folder name and the process from the folder name without its
        // robot_ prefix, as the assertions on robot2, ok1 and late2 show.
        var destination = Setup.TempFolder();
        var succeeded = Directory.CreateDirectory(Path.Combine(destination, "roboty", "robot1", "robot_ok1")).FullName;
        // The accepted marker holds a round-trip (o) timestamp seven minutes in the past.
        File.WriteAllText(Path.Combine(succeeded, "accepted.marker"), DateTimeOffset.Now.AddMinutes(-7).ToString("o"));
        RunResultFile.TryWrite(succeeded, TaskObjectStatus.Success, null, null!, "robot runner", null);
        var timedOut = Directory.CreateDirectory(Path.Combine(destination, "roboty", "robot2", "robot_late2")).FullName;
        // process.json supplies the execution id exec-2, which the files panel must later hold.
        File.WriteAllText(Path.Combine(timedOut, "process.json"), """{ "id": "exec-2" }""");
        // The timed-out run records the stage it stopped in, RobotRunning, and the detail limit.
        RunResultFile.TryWrite(timedOut, TaskObjectStatus.Timeout, ProcessStage.RobotRunning, "limit", "robot runner", null);
        var install = Setup.InstallFolder($$"""{ "destinationFolder": "{{destination}}" }""");
        return (install, destination);
    }

    [Fact]
    public void The_attended_run_page_starts_the_job_which_stops_at_the_licence_gate()
    {
        // The install has an empty Settings.json. The last argument picks the page to open first;
        // the history test passes 1 and waits for CurrentPage to be 1.
        using var form = new MainForm(Setup.InstallFolder("{}"), false, 0);
        form.Show();
        var panel = Setup.All<AttendedPanel>(form).Single();
        // The page remembers the last source chosen; this run is from a folder.
        Setup.Field<RadioButton>(panel, "_fromFolder").Checked = true;
        Setup.Field<ComboBox>(panel, "_folder").Text = Setup.RobotFolder();

        Setup.Field<Button>(panel, "_run").PerformClick();

        var status = Setup.Field<Label>(panel, "_status");
        // The job counts as over only when the panel stops running and the open-logs button is
        // enabled; 30 seconds are allowed.
        Setup.Until(() => !panel.IsRunning && Setup.Field<Button>(panel, "_openLogs").Enabled, 30, "the end of the job");
        // The status must equal the licence guard's own reason for the current time, so the job
        // ended at the licence gate.
        Assert.Equal(LicenseGuard.ReasonNotToRun(DateTimeOffset.UtcNow), status.Text);
    }

    [Fact]
    public void The_history_page_lists_the_agents_runs_and_hands_the_chosen_one_to_the_files_panel()
    {
        var (install, _) = AgentWithRuns();
        using var form = new MainForm(install, false, 1);
        form.Show();
        Setup.Until(() => form.CurrentPage == 1, 5, "the history page");

        var grid = Setup.Field<DataGridView>(form, "_runs");
        // Exactly the two runs from AgentWithRuns, keyed by their Process cell.
        Assert.Equal(2, grid.Rows.Count);
        var rows = grid.Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells["Process"].Value);
        Assert.Equal(RunOutcome.Success, rows["ok1"].Cells["Outcome"].Value);
        Assert.Equal("robot2", rows["late2"].Cells["Account"].Value);
        Assert.Equal("RobotRunning", rows["late2"].Cells["Stage"].Value);

        // Selecting a row is enough to pass its record to the files panel; no button is clicked.
        rows["late2"].Selected = true;
        var files = Setup.All<ExecutionFilesPanel>(form).Single();
        Assert.Equal("exec-2", Setup.Field<RunRecord>(files, "_record").ExecutionId);
    }

    [Fact]
    public void The_first_run_opens_on_the_inspection_which_shows_why_settings_json_does_not_parse_and_every_page_opens()
    {
        // Cut off after the first key, so parsing fails.
        const string broken = """{ "brokerconsoleurl": """;
        // The second argument true marks a first run, which opens on the inspection tab.
        using var form = new MainForm(Setup.InstallFolder(broken), true, null);
        form.Show();
        var pages = Setup.All<TabControl>(form).First();
        Assert.Equal("Inspekcja", pages.SelectedTab.Text);
        var grid = Setup.All<DataGridView>(Setup.Field<InspectionPage>(form, "_inspection")).Single();
        // The inspection fills its grid asynchronously; up to 30 seconds are allowed.
        Setup.Until(() => grid.Rows.Count > 0, 30, "the inspection");
        var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == "Tools\\Settings.json");
        // The detail must be the exact message System.Text.Json gives for the same text, so the
        // page shows the parser's message unchanged.
        Assert.Equal((CheckState.Error, Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(broken)).Message),
            (row.Cells["State"].Value, row.Cells["Detail"].Value));

        foreach (var title in new[] { "Uruchom automatyzację", "Historia uruchomień", "Inspekcja", "Broker", "Konta robotów", "Java / EBS" })
        {
            form.ShowPage(title);
            // DoEvents lets the tab switch be processed before the selected tab is read.
            Application.DoEvents();
            Assert.Equal(title, pages.SelectedTab.Text);
        }
    }

    [Fact]
    public void The_tray_shows_its_popup_of_latest_runs_when_signalled_from_another_thread()
    {
        var (install, _) = AgentWithRuns();
        var tray = new TrayApp(install);
        try
        {
            // ShowPopup runs on a new thread while Until keeps pumping messages on the test
            // thread; the popup must become visible within 15 seconds.
            new Thread(tray.ShowPopup).Start();

            Setup.Until(() => tray.Popup is { Visible: true }, 15, "the popup");
            var lines = Setup.All<Label>(tray.Popup!).Select(l => l.Text).ToList();
            Assert.Contains(lines, l => l.Contains("ok1") && l.Contains("Success"));
            Assert.Contains(lines, l => l.Contains("late2") && l.Contains("Timeout"));
            var menu = Setup.Field<NotifyIcon>(tray, "_icon").ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text);
            Assert.Equal(new[] { "Otwórz Evvador Agent", "Zakończ" }, menu);
        }
        finally
        {
            // Closing the popup and ending the tray's message loop in finally means a failed
            // assertion does not leave them open.
            tray.Popup?.Close();
            tray.ExitThread();
        }
    }
}
