/*
 * Starts the robot runner and the user process runner from a copied install folder through Agent,
 * and judges a run by its result.json, its status_<processId>.json progress file and its logs.
 * RunRobotRunner is the shared step: it waits up to three minutes and requires exit code 0 even
 * when the robot itself fails, so failures show only in the result and progress files. The tests
 * cover the end-to-end path with the screen recorder and platform status reports, argument checks,
 * a non-zero robot exit, a missing CLI, reruns of finished or running tasks, debug switches and
 * the environment cache. RunnerTimeoutTests gives a sleeping robot a 5-second platform stage
 * limit.
 */
using System.Diagnostics;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>The robot runners (002, 005) as the service and UserProcessRunner start them.</summary>
public class RunnerTests
{
    internal const string UserProcessRunner = "EvvaDor.WindowsFlow.UserProcessRunner.exe";
    internal const string RobotRunner = "EvvaDor.WindowsFlow.RobotRunner.exe";

    internal static void RunRobotRunner(Agent agent, Robot robot)
    {
        // Arguments are positional: robot folder, process id, then account name.
        var runner = agent.Start(RobotRunner, robot.Path, robot.ProcessId, Robot.Account);
        Assert.True(runner.WaitForExit(180_000), "the robot runner did not finish");
        Assert.Equal(0, runner.ExitCode);
    }

    /// <summary>
    /// Reads the progress file in the robot folder, which holds each phase's state and return code.
    /// </summary>
    internal static ProcessProgress Progress(Robot robot)
        => Utils.LoadFromJson<ProcessProgress>(robot.File($"status_{robot.ProcessId}.json"))!;

    [Fact]
    public async Task UserProcessRunner_starts_the_recorder_and_the_runner_which_runs_the_robot_end_to_end()
    {
        using var agent = new Agent();
        var robot = new Robot(agent);
        await using var platform = await Platform.ConnectAsync();
        // The status queue is listened to before the starter runs, so reports published during the
        // run can be received afterwards.
        var status = await platform.Listen("operatorType.status");

        // A login with a space reaches the recorder and the runner whole.
        var starter = agent.Start(UserProcessRunner, robot.Path, robot.ProcessId, "600", "800", "robot one");

        // Only the starter is waited for. The recorder and runner it launched keep going, so the
        // result file is polled for next.
        Assert.True(starter.WaitForExit(30_000));
        var log = File.ReadAllText(robot.File("EvvaDor_UserProcessRunnerLog.txt"));
        Assert.Contains("[SCREEN RECORDER] Started with PID", log);
        Assert.Contains("[ROBOT RUNNER] Started with PID", log);
        Eventually.True(() => robot.Result != null, 120, () => "no result.json");
        Assert.Contains("(800x600, user robot one)", File.ReadAllText(robot.File("EvvaDor_ScreenRecorderLog.txt")));
        // Both the recorder log and the runner's crash file must show the login with its space
        // intact, which shows the argument was not split.
        Assert.Contains("Login: robot one\n", File.ReadAllText(robot.File("EvvaDor_RobotRunner_CRASH.txt")));

        Assert.Equal("SUCCESS", robot.Result!.Status);
        var progress = Progress(robot);
        Assert.All(new[] { progress.EvvaDorInitStatus!, progress.EvvaDorEnvStatus!, progress.EvvaDorRunStatus!, progress.OverallStatus },
            phase => Assert.Equal(EvvaDorTaskState.Completed, phase.State));
        Assert.Equal("done " + robot.ProcessId, File.ReadAllText(robot.File("output/result.txt")));
        // The run must have published an IN_PROGRESS report, the env_setup and robot_running
        // stages and a final SUCCESS, each matched by text within 30 seconds.
        foreach (var report in new[] { "\"status\": \"IN_PROGRESS\"", "\"stage\": \"env_setup\"", "\"stage\": \"robot_running\"", "\"status\": \"SUCCESS\"" })
            Assert.NotNull(await platform.Receive(status, report, 30));
        // After the run, the queued task copy and the runner's lock file must both be gone.
        Eventually.True(() => !File.Exists(robot.QueuedCopy) && !File.Exists(Utils.RunnerLockPath(robot.Path)), 30, () => "the run was not cleaned up");
        // Artifacts are keyed <executionId>/<processId>/output/...; Except leaves any required key
        // that is absent from the store, and that list must be empty.
        var prefix = $"{robot.ExecutionId}/{robot.ProcessId}/output/";
        var required = new[]
        {
            prefix + "result.txt", prefix + "logs/logs.txt", prefix + "logs/EvvaDor_UserProcessRunnerLog.txt",
            prefix + "video/Robot_" + robot.ProcessId + ".avi",
        };
        Assert.Empty(required.Except(robot.Artifacts()));
    }

    [Fact]
    public void UserProcessRunner_refuses_to_start_without_all_five_arguments()
    {
        using var agent = new Agent();
        var starter = agent.Start(UserProcessRunner, "/tmp/robot", "42", "600", "800");

        Assert.True(starter.WaitForExit(30_000));
        // The timed WaitForExit can return before the redirected output is fully read. The
        // parameterless overload also waits for the asynchronous output handlers, so the .out file
        // is complete.
        starter.WaitForExit(); // and for its output
        Assert.NotEqual(0, starter.ExitCode);
        // Only four arguments are given, so the login is missing. The program must exit non-zero
        // and write an ArgumentException to its console.
        Assert.Contains("System.ArgumentException: Login missing", agent.Log(UserProcessRunner + ".out"));
    }

    [Fact]
    public void A_robot_that_exits_non_zero_fails_its_run()
    {
        using var agent = new Agent();
        var robot = new Robot(agent, "sys.exit(3)");

        RunRobotRunner(agent, robot);

        Assert.Equal("FAILED", robot.Result!.Status);
        // The robot's exit code 3 is kept as the run phase's ReturnCode.
        Assert.Equal((EvvaDorTaskState.Failed, 3), (Progress(robot).EvvaDorRunStatus!.State, Progress(robot).EvvaDorRunStatus!.ReturnCode));
        Assert.Equal(EvvaDorTaskState.Failed, Progress(robot).OverallStatus.State);
    }

    [Fact]
    public void Without_evvador_cli_the_preflight_fails_the_run()
    {
        using var agent = new Agent();
        // The CLI is deleted only from this agent's own copy of the install folder.
        File.Delete(Path.Combine(agent.Folder, "Tools", "evvador-cli.exe"));
        var robot = new Robot(agent);

        RunRobotRunner(agent, robot);

        Assert.Equal(("FAILED", "evvador-cli.exe is missing on the agent machine"), (robot.Result!.Status, robot.Result.Description));
        // The init phase's status stays null, so the failure comes before phase one records
        // anything.
        Assert.Null(Progress(robot).EvvaDorInitStatus);
    }

    [Fact]
    public void Started_again_a_completed_task_is_skipped_and_a_running_one_left_alone()
    {
        using var agent = new Agent(s => s["debugDisableRabbitMQ"] = true);
        var robot = new Robot(agent);
        RunRobotRunner(agent, robot);
        // Recreating the queued copy lets the second start show that it removes the copy even when
        // it skips the task.
        File.WriteAllText(robot.QueuedCopy, "{}");

        RunRobotRunner(agent, robot);
        Assert.False(File.Exists(robot.QueuedCopy));
        Assert.Contains("already completed. Skipping execution.", File.ReadAllText(robot.File("logs.txt")));

        var progress = Progress(robot);
        // Setting the overall state back to Started makes the task look still running, which the
        // third start must leave alone.
        progress.OverallStatus.State = EvvaDorTaskState.Started;
        Utils.SaveToJson(progress, robot.File($"status_{robot.ProcessId}.json"));
        RunRobotRunner(agent, robot);
        Assert.Contains($"Task {robot.ProcessId} already started. Skipping execution.", File.ReadAllText(robot.File("logs.txt")));
    }

    [Fact]
    public void With_the_debug_switches_the_run_needs_no_broker_and_logs_nobody_off()
    {
        using var agent = new Agent(s =>
        {
            s["debugDisableRabbitMQ"] = true;
            s["debugDisableFreeRDP"] = true;
            // The broker URL points at a port where no broker is expected, so a SUCCESS shows the
            // run did not depend on the broker.
            s["brokerconsoleurl"] = "amqps://localhost:1";
        });
        var robot = new Robot(agent);

        RunRobotRunner(agent, robot);

        Assert.Equal("SUCCESS", robot.Result!.Status);
        var log = File.ReadAllText(robot.File("logs.txt"));
        Assert.Contains("[STEP 2] RabbitMQ disabled in debug mode", log);
        // No [STEP 8] line may appear once the FreeRDP switch is set.
        Assert.DoesNotContain("[STEP 8]", log);
    }

    [Fact]
    public void The_environment_cache_without_conda_is_not_used_and_the_cli_builds_the_environment()
    {
        using var agent = new Agent(s =>
        {
            s["envCacheEnabled"] = true;
            s["envCacheMode"] = "clone";
            s["debugDisableRabbitMQ"] = true;
        });
        var robot = new Robot(agent);

        RunRobotRunner(agent, robot);

        Assert.Equal("SUCCESS", robot.Result!.Status);
        // Conda is not found, so clone mode is not used and the CLI builds a .venv inside the
        // robot folder instead.
        Assert.Contains("[PHASE 2] Environment cache: NotUsed (conda not found at", File.ReadAllText(robot.File("logs.txt")));
        Assert.True(Directory.Exists(robot.File(".venv")));
    }

    [Fact]
    public void The_shared_environment_cache_is_built_by_the_first_robot_and_hit_by_the_second_which_runs_on_it()
    {
        using var agent = new Agent(s =>
        {
            s["envCacheEnabled"] = true;
            s["debugDisableRabbitMQ"] = true;
        });
        var first = new Robot(agent);
        // The second robot writes sys.prefix to a file, so the test can see which environment it
        // ran in.
        var second = new Robot(agent, "open('output/prefix.txt', 'w').write(sys.prefix)");

        RunRobotRunner(agent, first);
        RunRobotRunner(agent, second);

        Assert.Contains("[PHASE 2] Environment cache: Used (built into cache, shared", File.ReadAllText(first.File("logs.txt")));
        Assert.Contains("[PHASE 2] Environment cache: Used (cache hit, shared", File.ReadAllText(second.File("logs.txt")));
        Assert.Equal("SUCCESS", second.Result!.Status);
        // sys.prefix must lie under <destination>/envcache, and no per-robot .venv may be created.
        Assert.StartsWith(Path.Combine(agent.Destination, "envcache"), File.ReadAllText(second.File("output/prefix.txt")));
        Assert.False(Directory.Exists(second.File(".venv")));
    }
}

/// <summary>Apart from <see cref="RunnerTests"/>: the shortest stage limit the CLI takes is a minute.</summary>
public class RunnerTimeoutTests
{
    [Fact]
    public void A_run_past_its_platform_stage_limit_is_killed_and_reported_as_timeout()
    {
        using var agent = new Agent(s => s["debugDisableRabbitMQ"] = true);
        // The third argument edits the task JSON to give robot_running a 5-second limit, while the
        // robot sleeps for 600 seconds.
        var robot = new Robot(agent, "time.sleep(600)", task => task["config"]!["stage_timeouts_seconds"]!["robot_running"] = 5);
        var watch = Stopwatch.StartNew();

        RunnerTests.RunRobotRunner(agent, robot);

        // Despite the 5-second limit, the run is expected to take between 55 and 170 seconds, and
        // the run phase must record -1001 as its return code.
        Assert.InRange(watch.Elapsed.TotalSeconds, 55, 170);
        Assert.Equal(-1001, RunnerTests.Progress(robot).EvvaDorRunStatus!.ReturnCode);
        Assert.Equal("TIMEOUT", robot.Result!.Status);
        Assert.Equal("RobotRunning", robot.Result.Stage);
        // Stage holds the enum name RobotRunning, while the description uses the platform's stage
        // key robot_running.
        Assert.Equal("stage robot_running exceeded the 5s limit set by the platform and was killed", robot.Result.Description);
    }
}
