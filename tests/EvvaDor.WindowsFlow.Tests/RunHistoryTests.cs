/*
 * Builds three run folders under roboty/robot1 in a temp destination and checks the outcome
 * RunHistory.Load gives each: one has a result file, one has only an ABANDONED task-log line, and
 * one has only a stale log. It also checks that ExportLogs zips a run's logs. A second test walks
 * Utils.MissingRobotSourcesReason through three cases: no manifest, a manifest one folder down,
 * and conda.yaml at the top. TempFolder gives each test its own folder under the system temp path.
 */
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Model;

namespace EvvaDor.WindowsFlow.Tests;

public class RunHistoryTests
{
    [Fact]
    public void Run_folders_are_read_back_from_their_result_or_inferred_without_one()
    {
        var destination = TempFolder.Create();
        var account = Path.Combine(destination, "roboty", "robot1");

        var finished = Directory.CreateDirectory(Path.Combine(account, "robot_1")).FullName;
        File.WriteAllText(Path.Combine(finished, "process.json"), """{ "id": "exec-1", "scenarioId": "sc-1" }""");
        // The result file carries the Timeout status, and process.json supplies the id that is
        // read back as ExecutionId.
        RunResultFile.TryWrite(finished, TaskObjectStatus.Timeout, ProcessStage.RobotRunning, "limit reached", "robot runner", null);

        var abandoned = Directory.CreateDirectory(Path.Combine(account, "robot_2")).FullName;
        // This run has no result file, so the expected SystemError outcome and its description
        // come from the text after the [ABANDONED] tag.
        File.WriteAllText(Path.Combine(abandoned, "EvvaDor_ProcessTaskLog.txt"), "12:00: [ABANDONED] wfreerdp.exe is missing\n");

        var interrupted = Directory.CreateDirectory(Path.Combine(account, "robot_3")).FullName;
        var log = Path.Combine(interrupted, "logs.txt");
        File.WriteAllText(log, "started\n");
        // Both the log and the folder are backdated 30 minutes. With no result file, the test
        // expects this age to yield Interrupted.
        File.SetLastWriteTime(log, DateTime.Now.AddMinutes(-30));
        Directory.SetLastWriteTime(interrupted, DateTime.Now.AddMinutes(-30));

        var runs = RunHistory.Load(destination).ToDictionary(r => r.ProcessId);

        Assert.Equal(RunOutcome.Timeout, runs["1"].Outcome);
        Assert.Equal("exec-1", runs["1"].ExecutionId);
        // RobotAccount is the folder name under roboty, and ProcessId, the dictionary key, is the
        // part after robot_.
        Assert.Equal("robot1", runs["1"].RobotAccount);
        Assert.Equal((RunOutcome.SystemError, "wfreerdp.exe is missing"), (runs["2"].Outcome, runs["2"].Description));
        Assert.Equal(RunOutcome.Interrupted, runs["3"].Outcome);

        var zip = Path.Combine(destination, "logs-3.zip");
        RunHistory.ExportLogs(runs["3"], zip);
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        Assert.Contains(archive.Entries, e => e.Name == "logs.txt");
    }

    [Fact]
    public void A_robot_folder_without_its_manifest_names_the_likely_cause()
    {
        var robot = TempFolder.Create();
        Assert.Contains("evvador.yaml or conda.yaml is missing", Utils.MissingRobotSourcesReason(robot, "/tasks/robot"));

        Directory.CreateDirectory(Path.Combine(robot, "robot"));
        File.WriteAllText(Path.Combine(robot, "robot", "evvador.yaml"), "run: {}\n");
        // A manifest one folder down is reported as one level too deep.
        Assert.Contains("one level too deep", Utils.MissingRobotSourcesReason(robot, "/tasks/robot"));

        File.WriteAllText(Path.Combine(robot, "conda.yaml"), "dependencies: []\n");
        // A conda.yaml at the top level is enough for no reason to be returned, even with the
        // nested evvador.yaml still there.
        Assert.Null(Utils.MissingRobotSourcesReason(robot, "/tasks/robot"));
    }
}

internal static class TempFolder
{
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "evvador-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
