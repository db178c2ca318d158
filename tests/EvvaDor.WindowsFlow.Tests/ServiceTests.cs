/*
 * Starts the service program from a copied install folder against a live broker and drives it
 * through queue messages, files left in its queue folder and settings changes. Its behaviour is
 * checked through its log files and the messages it publishes. The main class covers the licence
 * gate, the heartbeat, queued task files, the stage watchdog, and install and uninstall through an
 * sc stub. QueueTask and StatusFile write the task and status files the service finds on start.
 * ServiceConfigurationTests covers waiting for a broker setting, SIGTERM shutdown and host
 * handling in the connection factory, and ServiceReconnectTests breaks and restores the broker
 * login with rabbitmqctl to force a reconnect.
 */
using System.Diagnostics;
using System.Text.Json;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;
using Microsoft.Extensions.Configuration;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>The service (004) as the service manager starts it, against the CI broker.</summary>
public class ServiceTests
{
    internal const string Service = "EvvaDor.WindowsFlow.Service.exe";
    internal const string ServiceLog = "EvvaDor_ServiceLog.txt";
    internal const string RabbitLog = "EvvaDor_RabbitMQLog.txt";

    [Fact]
    public async Task Without_a_valid_licence_the_intake_takes_no_task_while_the_heartbeat_goes_out()
    {
        // A 2-second heartbeat lets two telemetry messages arrive within the waits below.
        using var agent = new Agent(s => s["heartbeatIntervalSeconds"] = 2);
        await using var platform = await Platform.ConnectAsync();
        // The operator's queues are declared before the service starts, so the licence message and
        // the task sent next wait in them.
        await platform.DeclareOperatorQueues(agent.OperatorName);
        var telemetry = await platform.Listen("operatorType.telemetry");
        // The licence message goes to the per-operator .license queue, and the task goes to the
        // plain per-operator queue.
        await platform.Send($"tasks_win.op.{agent.OperatorName}.license", """{"status":"NO_LICENSE"}""");
        await platform.Send($"tasks_win.op.{agent.OperatorName}", TaskMessageTests.Message("t-" + agent.OperatorName));

        agent.Start(Service);

        var first = await platform.Receive(telemetry, agent.OperatorName, 20);
        Assert.NotNull(first);
        Assert.NotNull(await platform.Receive(telemetry, agent.OperatorName, 10));
        using (var heartbeat = JsonDocument.Parse(first!))
        {
            Assert.Equal("WINDOWS", heartbeat.RootElement.GetProperty("operatorType").GetString());
            // The heartbeat must carry operatorType WINDOWS and capacity 1 even while the licence
            // is refused.
            Assert.Equal(1, heartbeat.RootElement.GetProperty("capacity").GetInt32());
        }
        agent.WaitForLog(RabbitLog, "The platform reports no valid Evvador license (NO_LICENSE) - tasks will not be taken");
        agent.WaitForLog(RabbitLog, "Task intake waiting:");
        // The licence message has been consumed (count 0) while the task is still queued (count
        // 1), so no task was taken.
        Assert.Equal(0u, await platform.Count($"tasks_win.op.{agent.OperatorName}.license"));
        Assert.Equal(1u, await platform.Count($"tasks_win.op.{agent.OperatorName}"));
    }

    [Fact]
    public async Task With_the_heartbeat_disabled_no_telemetry_is_sent()
    {
        // With a 1-second interval, telemetry would show up within the 5-second wait if the
        // disabled switch were ignored.
        using var agent = new Agent(s => { s["heartbeatEnabled"] = false; s["heartbeatIntervalSeconds"] = 1; });
        await using var platform = await Platform.ConnectAsync();
        var telemetry = await platform.Listen("operatorType.telemetry");

        agent.Start(Service);

        agent.WaitForLog(ServiceLog, "8. OPERATOR TELEMETRY: disabled");
        Assert.Null(await platform.Receive(telemetry, agent.OperatorName, 5));
    }

    [Fact]
    public async Task Queued_task_files_are_refused_at_the_licence_gate_and_finished_leftovers_dropped()
    {
        using var agent = new Agent();
        await using var platform = await Platform.ConnectAsync();
        var status = await platform.Listen("operatorType.status");
        // The first task file has no status file. The second has one whose overall state is
        // Completed.
        var queued = QueueTask(agent, "q-" + agent.OperatorName);
        var leftover = QueueTask(agent, "done-" + agent.OperatorName, EvvaDorTaskState.Completed);

        agent.Start(Service);

        var refusal = await platform.Receive(status, "q-" + agent.OperatorName, 30);
        Assert.NotNull(refusal);
        Assert.Contains("\"status\": \"SYSTEM_ERROR\"", refusal);
        // The description is the reason the licence gate gave, as the service logged it.
        var description = JsonDocument.Parse(refusal!).RootElement.GetProperty("description").GetString();
        // The reason in the published status must match the one the gate logged.
        agent.WaitForLog("EvvaDor_UtilsLog.txt", $"REFUSING TASK q-{agent.OperatorName}: {description}");
        agent.WaitForLog(ServiceLog, "[TASK PROCESSING] Skipping finished task: " + Path.GetFileName(leftover));
        Eventually.True(() => !File.Exists(queued) && !File.Exists(leftover), 10, () => "queued files were left");
        // The finished leftover must be dropped without any status report. The refusal has already
        // arrived, so a 2-second wait is used.
        Assert.Null(await platform.Receive(status, "done-" + agent.OperatorName, 2));
    }

    [Fact]
    public async Task The_watchdog_ends_a_task_stuck_past_its_stage_limit()
    {
        using var agent = new Agent();
        await using var platform = await Platform.ConnectAsync();
        var status = await platform.Listen("operatorType.status");
        var processId = "w-" + agent.OperatorName;
        // The task allows robot_running 30 s; its status file has been in that stage for 2 minutes.
        var queued = QueueTask(agent, processId, EvvaDorTaskState.Started, ProcessStage.RobotRunning, TimeSpan.FromMinutes(2));

        agent.Start(Service);

        // Within 30 seconds, the watchdog must publish a SYSTEM_ERROR naming the exceeded limit,
        // remove the queued copy and mark the status file Failed.
        var report = await platform.Receive(status, processId, 30);
        Assert.NotNull(report);
        Assert.Contains("\"status\": \"SYSTEM_ERROR\"", report);
        Assert.Contains("stage robot_running exceeded the 30s limit", report);
        Eventually.True(() => !File.Exists(queued), 10, () => "the queued copy was kept");
        var progress = Utils.LoadFromJson<ProcessProgress>(StatusFile(agent, processId))!;
        Assert.Equal(EvvaDorTaskState.Failed, progress.OverallStatus.State);
    }

    [Fact]
    public void Install_writes_the_settings_and_registers_the_service_through_sc_and_uninstall_removes_it()
    {
        // With no broker URL in the settings, install has to take it from its arguments.
        using var agent = new Agent(s => s["brokerconsoleurl"] = "");
        var scFolder = TempFolder.Create();
        // The variable is set on the test process itself, so the programs started afterwards
        // inherit it. The test treats the <name>.service file in this folder as the sign that the
        // service is registered.
        Environment.SetEnvironmentVariable("EVVADOR_SC_DIR", scFolder);
        var record = Path.Combine(scFolder, "EvvaDor WindowsFlow Service.service");

        // Install with only three arguments fails with IndexOutOfRangeException and registers
        // nothing.
        agent.Start(Service, "/Install", "amqps://localhost:5671", Platform.User).WaitForExit();
        Assert.False(File.Exists(record));
        Assert.Contains("IndexOutOfRangeException", agent.Log(Service + ".out"));

        // A registered service that is not running is deleted too.
        Process.Start(Path.Combine(Agent.RepoRoot, "stubs", "sc"), "create \"EvvaDor WindowsFlow Service\" binPath= /bin/true")!.WaitForExit();
        Assert.True(agent.Start(Service, "/Uninstall").WaitForExit(60_000));
        Assert.False(File.Exists(record));

        // Full argument list: broker URL, user, password, destination folder and a count that is
        // written to the settings as numberOfLicensesRDS.
        Assert.True(agent.Start(Service, "/Install", "amqps://localhost:5671", Platform.User, Platform.Password, agent.Destination, "2").WaitForExit(60_000));
        using (var settings = JsonDocument.Parse(File.ReadAllText(agent.SettingsPath)))
        {
            Assert.Equal("amqps://localhost:5671", settings.RootElement.GetProperty("brokerconsoleurl").GetString());
            Assert.Equal(2, settings.RootElement.GetProperty("numberOfLicensesRDS").GetInt32());
        }
        // binPath must name the service program inside the agent's folder.
        Assert.Contains($"binPath=\"{Path.Combine(agent.Folder, Service)}\"", File.ReadAllText(record));
        // Install also starts the service, which must log STARTUP: SUCCESS within 30 seconds.
        Eventually.True(() => File.Exists(Path.Combine(agent.Folder, ServiceLog)) && agent.Log(ServiceLog).Contains("STARTUP: SUCCESS"), 30,
            () => "the service did not start: " + agent.Log(ServiceLog));

        Assert.True(agent.Start(Service, "/Uninstall").WaitForExit(60_000));
        Assert.False(File.Exists(record));
        Assert.Contains("[SHUTDOWN] Service disposed successfully", agent.Log(ServiceLog));
    }

    internal static string StatusFile(Agent agent, string processId)
        => Path.Combine(agent.Destination, "roboty", "robot1", "robot_" + processId, $"status_{processId}.json");

    /// <summary>Leaves a task in the service's queue folder, with a status file when a state is given.</summary>
    internal static string QueueTask(Agent agent, string processId, EvvaDorTaskState? state = null,
        ProcessStage? stage = null, TimeSpan? inStageFor = null)
    {
        // CreateDirectory returns the folder whether or not it already exists, so several tasks
        // can be queued into the same folder.
        var queue = Directory.CreateDirectory(Path.Combine(agent.Destination, "taskObjects_temp")).FullName;
        var path = Path.Combine(queue, $"taskObject_{processId}.json");
        File.WriteAllText(path, TaskMessageTests.Message(processId));
        if (state is { } s)
        {
            // CurrentStageChangedAt is in Unix milliseconds, backdated by inStageFor; for example,
            // 2 minutes gives now minus 120000 ms. inStageFor must be given whenever stage is, or
            // .Value throws.
            var progress = new ProcessProgress { OverallStatus = { State = s }, CurrentStage = stage,
                CurrentStageChangedAt = stage == null ? null : DateTimeOffset.Now.Add(-inStageFor!.Value).ToUnixTimeMilliseconds() };
            // The status file goes into the run folder roboty/robot1/robot_<processId>, not into
            // the queue folder.
            Utils.SaveToJson(progress, StatusFile(agent, processId));
        }
        return path;
    }

    internal static void RabbitMqCtl(params string[] arguments)
    {
        // Both streams are redirected, and stderr is read after exit to explain a non-zero code.
        var info = new ProcessStartInfo("rabbitmqctl") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"rabbitmqctl {string.Join(' ', arguments)}: {process.StandardError.ReadToEnd()}");
    }
}

/// <summary>Apart from <see cref="ServiceTests"/>, so that its waits run beside theirs.</summary>
public class ServiceConfigurationTests
{
    [Fact]
    public void Without_a_broker_it_waits_for_configuration_then_starts_and_stops_on_sigterm()
    {
        // With no broker URL the service waits; the URL written into Settings.json while it runs
        // must be picked up within 45 seconds.
        using var agent = new Agent(s => s["brokerconsoleurl"] = "");
        var service = agent.Start(ServiceTests.Service);

        agent.WaitForLog(ServiceTests.ServiceLog, "WAITING FOR CONFIGURATION");
        agent.WriteSettings(s => s["brokerconsoleurl"] = "amqps://localhost:5671");

        agent.WaitForLog(ServiceTests.ServiceLog, "CONFIGURATION FOUND: broker amqps://localhost:5671", 45);
        agent.WaitForLog(ServiceTests.ServiceLog, "Task intake: STARTED");
        agent.WaitForLog(ServiceTests.ServiceLog, "STARTUP: SUCCESS");

        Agent.Terminate(service);
        Assert.Contains("[SHUTDOWN] RabbitMQ cleanup completed", agent.Log(ServiceTests.ServiceLog));
        Assert.Contains("Task intake stopped", agent.Log(ServiceTests.RabbitLog));
    }

    [Fact]
    public async Task A_bare_host_name_or_none_reaches_the_broker_on_its_tls_port()
    {
        // A null host leaves RabbitMQ:Host empty in the configuration. Both that and a bare
        // 'localhost' must yield an open connection.
        foreach (var host in new[] { "localhost", null })
        {
            var factory = new RabbitMqConnectionFactory(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
                { ["RabbitMQ:Host"] = host, ["RabbitMQ:User"] = Platform.User, ["RabbitMQ:Password"] = Platform.Password }).Build());
            await using var connection = await factory.CreateConnection();
            Assert.True(connection.IsOpen, host);
        }
    }
}

/// <summary>Apart from <see cref="ServiceTests"/>, so that its waits run beside theirs.</summary>
public class ServiceReconnectTests
{
    [Fact]
    public void After_the_connection_drops_the_next_loop_pass_reconnects_and_restarts_the_intake()
    {
        // A throwaway broker user whose password the test can change without touching the shared
        // account; it is deleted in the finally block.
        var user = "svc-" + Guid.NewGuid().ToString("N")[..8];
        ServiceTests.RabbitMqCtl("add_user", user, "right");
        ServiceTests.RabbitMqCtl("set_permissions", "-p", "/", user, ".*", ".*", ".*");
        try
        {
            using var agent = new Agent(s => { s["brokerconsolelogin"] = user; s["brokerconsolepassword"] = "right"; });
            agent.Start(ServiceTests.Service);
            // The heartbeat line shows that the worker loop is running before the connection is
            // cut.
            agent.WaitForLog(ServiceTests.ServiceLog, "[HEARTBEAT] Worker running at:");

            // The broker now refuses the agent's password, so automatic recovery cannot bring the
            // connection back either; the service's own loop pass has to.
            ServiceTests.RabbitMqCtl("change_password", user, "wrong");
            ServiceTests.RabbitMqCtl("close_all_user_connections", user, "test");
            // The failed reconnect must be logged while the password is still wrong. The right
            // password is restored only after that, so the later success comes from another loop
            // pass.
            agent.WaitForLog(ServiceTests.ServiceLog, "[RECONNECT] Failed to reconnect to RabbitMQ", 90);
            ServiceTests.RabbitMqCtl("change_password", user, "right");

            agent.WaitForLog(ServiceTests.ServiceLog, "[RECONNECT] Successfully reconnected to RabbitMQ", 90);
            agent.WaitForLog(ServiceTests.ServiceLog, "[RECONNECT] Task intake restarted");
        }
        finally
        {
            ServiceTests.RabbitMqCtl("delete_user", user);
        }
    }
}
