using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Licensing;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;

public sealed class TaskIntake
{
    /// <summary>
    /// Both delays apply only when a poll takes nothing; after a taken task the loop polls again at
    /// once, so a full queue drains without waiting.
    /// </summary>
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OperatorQueueRecheck = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LicenseRecheck = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Shorter than LicenseRecheck so a licence pushed after startup is picked up within about ten
    /// seconds instead of a minute.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckWhileMissing = TimeSpan.FromSeconds(10);

    private readonly ILogger? _logger;
    private readonly IConnection _connection;
    private readonly int _rdsLicences;
    private readonly string _operatorQueue;
    private readonly string _licenseQueue;
    private readonly string _logPath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_RabbitMQLog.txt");

    private IChannel? _channel;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string? _lastWaitReason;
    /// <summary>
    /// MinValue makes the first RefreshOperatorQueue probe immediately; after that, probes are
    /// spaced by OperatorQueueRecheck until one succeeds.
    /// </summary>
    private DateTime _nextOperatorQueueCheck = DateTime.MinValue;
    private bool _operatorQueueReady;
    /// <summary>
    /// Keeps the "not created yet" message to one line per outage; reset when the queue is found so
    /// a later disappearance is logged again.
    /// </summary>
    private bool _operatorQueueMissingLogged;
    /// <summary>
    /// MinValue forces a licence read on the first loop pass.
    /// </summary>
    private DateTime _nextLicenseCheck = DateTime.MinValue;

    public TaskIntake(ILogger? logger, IConnection connection, int rdsLicences, string operatorId)
    {
        _logger = logger;
        _connection = connection;
        // Zero seats configured means "not configured", not "take nothing" -
        // an unconfigured agent would otherwise sit idle forever.
        _rdsLicences = Math.Max(1, rdsLicences);
        _operatorQueue = RabbitMqConstants.OperatorQueue(operatorId);
        _licenseQueue = RabbitMqConstants.LicenseQueue(operatorId);
    }

    public async Task StartAsync()
    {
        _channel = await _connection.CreateChannelAsync();
        // Queue.Declare is per channel: declaring on the connection would close this
        // whole connection (taking the platform link down with it), so use one we own.
        await RefreshOperatorQueue(CancellationToken.None);
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
        LoggingUtils.Log(_logPath,
            $"Task intake started: queue {_operatorQueue} ({(_operatorQueueReady ? "ready" : "not created yet")}), " +
            $"RDS licences {_rdsLicences}, polling every {IdleDelay.TotalSeconds}s when idle",
            _logger, LogLevel.Information);
    }

    public async Task StopAsync()
    {
        // Cancelling before awaiting the loop lets Task.Delay and the broker calls end with
        // OperationCanceledException, which is swallowed below.
        _cts?.Cancel();
        if (_loop != null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
        }
        // The channel is closed only after the loop has ended, so no get or ack can still be
        // running on it.
        if (_channel != null)
        {
            if (_channel.IsOpen) await _channel.CloseAsync();
            await _channel.DisposeAsync();
        }
        LoggingUtils.Log(_logPath, "Task intake stopped", _logger, LogLevel.Information);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var took = false;
            try
            {
                await RefreshLicense(ct);
                took = await TryTakeOne(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(_logPath, "Task intake error: " + ex.GetType().Name + ": " + ex.Message, _logger, LogLevel.Error);
            }
            // The delay uses the same token, so Stop interrupts the wait at once; its cancellation
            // exception ends the loop through Task.Run.
            if (!took) await Task.Delay(IdleDelay, ct);
        }
    }

    /// <summary>Returns true when a task was taken so the loop does not wait.</summary>
    private async Task<bool> TryTakeOne(CancellationToken ct)
    {
        // The licence is checked first: a task taken while the licence cannot be
        // verified is work this computer would have to run without permission.
        var licenseBlock = LicenseGuard.ReasonNotToRun(DateTimeOffset.UtcNow);
        if (licenseBlock != null)
        {
            LogWaiting(licenseBlock);
            return false;
        }

        // Read before the gate so the same snapshot drives the seat count, the duplicate check and
        // the slot number in the log.
        var inFlight = ReadTasksInFlight();
        // The platform's licence count is advisory: it may be out of date, so the
        // RDS licences configured on this computer are the legally binding limit.
        var gateReason = IntakeGate.ReasonNotToPull(
            inFlight.Count, _rdsLicences,
            Utils.CountActiveUsers(), Utils.InstallationSettings.NumberOfLicensesRDS);
        if (gateReason != null)
        {
            LogWaiting(gateReason);
            return false;
        }

        if (!RobotAccounts.RobotAccountPool.HasFreeAccount(out var poolSize))
        {
            LogWaiting($"no free robot account ({poolSize} configured, all busy or with an open session)");
            return false;
        }

        // Every local gate is checked before the get, so a message is only taken off the broker
        // when this computer could run it.
        var delivery = await NextDelivery(ct);
        if (delivery is null)
        {
            LogWaiting(null);
            return false;
        }

        var json = Encoding.UTF8.GetString(delivery.Body.ToArray());
        var task = TryParse(json);
        if (task is null || string.IsNullOrEmpty(task.ProcessId) || task.Credentials?.Rdp is null)
        {
            // Unreadable body: there is nothing to run, re-delivering it cannot help.
            // ProcessMessage is the shared reader that already logs why.
            await Utils.ProcessMessage(_logger, json);
            // Acknowledged rather than rejected: the body is unreadable, so sending it back would
            // only return it to the queue again.
            await _channel!.BasicAckAsync(delivery.DeliveryTag, false, ct);
            LoggingUtils.Log(_logPath, "Dropped a task message that could not be read (see EvvaDor_UtilsLog.txt)",
                _logger, LogLevel.Warning);
            return true;
        }

        // A delivery whose task is already running here would start a second parallel
        // run of the same task: acknowledge and drop it, the live copy reports status.
        if (inFlight.Any(t => t.ProcessId == task.ProcessId))
        {
            await _channel!.BasicAckAsync(delivery.DeliveryTag, false, ct);
            LoggingUtils.Log(_logPath, "Task " + task.ProcessId + " is already running here - dropped the duplicate delivery",
                _logger, LogLevel.Warning);
            return true;
        }

        // poolSize comes from HasFreeAccount above; with one or more accounts the task runs under
        // the pool and this return path is skipped.
        if (poolSize == 0)
        {
            // No robot accounts on this computer at all. An older platform does not
            // answer when a task reaches the end of its queue, so the task is put back
            // for another computer instead of being dropped or run here as whatever
            // account the executors happen to log in as.
            var returnReason = LegacyReturnReason(task, inFlight);
            if (returnReason != null)
            {
                // requeue false hands the message to the broker's dead-letter handling instead of
                // back to this queue, where this computer would take it again on the next poll.
                await _channel!.BasicNackAsync(delivery.DeliveryTag, false, requeue: false, ct);
                LogWaiting("task " + task.ProcessId + " returned to the platform: " + returnReason);
                // Returns false so the loop waits before polling again rather than cycling through
                // returned tasks.
                return false;
            }
        }

        // Same format ListenerHandlerEvvaDor writes after a task was received over
        // STOMP, so the order reader, the dashboard and the reply path do not notice
        // which transport delivered it.
        var tempTaskPath = Utils.TempTaskObjectPath(task.ProcessId);
        Directory.CreateDirectory(Path.GetDirectoryName(tempTaskPath)!);
        // The local copy is written before the ack: if the save throws, the message stays
        // unacknowledged and can be delivered again instead of being lost.
        Utils.SaveToJson(task, tempTaskPath);
        await _channel!.BasicAckAsync(delivery.DeliveryTag, false, ct);

        _lastWaitReason = null;
        LoggingUtils.Log(_logPath,
            $"Took task {task.ProcessId} (execution {task.ExecutionId}); {inFlight.Count + 1}/{_rdsLicences} slot(s) in use",
            _logger, LogLevel.Information);

        // Started without awaiting, so a long ProcessMessage does not hold up the next poll; its
        // exceptions are not observed here.
        _ = Task.Run(() => Utils.ProcessMessage(_logger, json));
        return true;
    }

    /// <summary>
    /// Basic.Get, not a consumer: a consumer would leave Queue.Consume on this
    /// agent's channel, and the platform dispatches one-way orders (the licence
    /// request among them) on their own queue determined by that channel - with
    /// a consumer on it, everything but task replies would be dropped. A channel
    /// used for gets stays unconsumed, so the platform keeps routing to it.
    /// </summary>
    private async Task<BasicGetResult?> NextDelivery(CancellationToken ct)
    {
        await RefreshOperatorQueue(ct);
        // No get is attempted while the queue is unconfirmed; the null result just counts as an
        // idle poll.
        if (!_operatorQueueReady) return null;
        try
        {
            return await _channel!.BasicGetAsync(_operatorQueue, autoAck: false, ct);
        }
        catch (OperationInterruptedException ex)
        {
            // A passive declare cannot catch a queue removed between
            // the check and the get (e.g. after a platform restart
            // that recreates it) - both land here, and what the broker
            // did to the channel must be undone by reopening it. Keeping
            // the old flag kept the whole agent dead after one 404.
            _operatorQueueReady = false;
            LoggingUtils.Log(_logPath, $"Queue {_operatorQueue} is gone ({ex.Message}); waiting for the platform to recreate it",
                _logger, LogLevel.Warning);
            await ReopenChannel();
            return null;
        }
    }

    /// <summary>A passive declare either finds the queue or say so; declaring here would let the agent create it on a platform of their own.</summary>
    private async Task RefreshOperatorQueue(CancellationToken ct)
    {
        // Once the queue is ready no further probes run; only the failure path in NextDelivery
        // clears the flag.
        if (_operatorQueueReady || DateTime.UtcNow < _nextOperatorQueueCheck) return;
        // Set before probing, so a failed probe also waits the full OperatorQueueRecheck before
        // the next try.
        _nextOperatorQueueCheck = DateTime.UtcNow + OperatorQueueRecheck;
        // A failed passive declare closes the channel it probed - a throwaway one
        // keeps it off the channel the queue is consumed on.
        var probe = await _connection.CreateChannelAsync(cancellationToken: ct);
        try
        {
            await probe.QueueDeclarePassiveAsync(_operatorQueue, ct);
            _operatorQueueReady = true;
            _operatorQueueMissingLogged = false;
            LoggingUtils.Log(_logPath, $"Queue {_operatorQueue} is ready - tasks assigned to this agent will be taken from it first",
                _logger, LogLevel.Information);
        }
        catch (OperationInterruptedException)
        {
            if (!_operatorQueueMissingLogged)
            {
                _operatorQueueMissingLogged = true;
                LoggingUtils.Log(_logPath, $"Queue {_operatorQueue} not created by the platform yet - it appears after the first heartbeat reaches the platform",
                    _logger, LogLevel.Information);
            }
            // Channel closed by the failed declare; the next probe replaces it.
        }
        finally
        {
            await probe.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads the licence the platform sent at startup - no request needed, the
    /// platform pushes it whenever it starts or a licence is registered. Until one
    /// is stored the agent takes no tasks: a platform that sends none means no
    /// valid licence, same as an expired one.
    /// </summary>
    private async Task RefreshLicense(CancellationToken ct)
    {
        if (DateTime.UtcNow < _nextLicenseCheck) return;
        var now = DateTimeOffset.UtcNow;
        // The interval is chosen from the status before this read, so a newly stored licence
        // switches to the longer interval only on the following check.
        _nextLicenseCheck = DateTime.UtcNow + (LicenseGuard.Check(now).Status == LicenseStatus.Valid
            ? LicenseRecheck
            : LicenseRecheckWhileMissing);

        try
        {
            // A separate channel per read keeps a failed get on a missing licence queue from
            // closing the intake channel.
            var channel = await _connection.CreateChannelAsync(cancellationToken: ct);
            try
            {
                var delivery = await channel.BasicGetAsync(_licenseQueue, autoAck: false, ct);
                if (delivery is null) return; // platform has not sent one yet - loop retry
                var json = Encoding.UTF8.GetString(delivery.Body.ToArray());
                // Acknowledged before parsing, so even an unparsable licence message is consumed
                // once and recorded below rather than read again every pass.
                await channel.BasicAckAsync(delivery.DeliveryTag, false, ct);

                var license = EvvaDor.WindowsFlow.ClassLibrary.Licensing.EvvadorLicense.Parse(json);
                if (license is not null)
                {
                    var status = LicenseGuard.Store(license, now);
                    LoggingUtils.Log(_logPath, $"Evvador license received: {status}, valid until {license.ExpiresAt:yyyy-MM-dd}",
                        _logger, status == LicenseStatus.Valid ? LogLevel.Information : LogLevel.Warning);
                }
                else
                {
                    var status = ReadStatus(json);
                    LicenseGuard.StoreNoLicense(status, now);
                    LoggingUtils.Log(_logPath, $"The platform reports no valid Evvador license ({status}) - tasks will not be taken",
                        _logger, LogLevel.Warning);
                }
            }
            finally
            {
                await channel.DisposeAsync();
            }
        }
        catch (OperationInterruptedException)
        {
            // Platform does not support this queue yet: tasks are blocked until one
            // arrives, which is the point - the agent cannot be allowed to run without it.
            LicenseGuard.RecordError("Platforma Evvador nie przysłała jeszcze licencji.", now);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LicenseGuard.RecordError("Nie udało się odebrać licencji: " + ex.Message, now);
            LoggingUtils.Log(_logPath, "Could not read the Evvador license: " + ex.GetType().Name + ": " + ex.Message,
                _logger, LogLevel.Warning);
        }
    }

    /// <summary>The reason the task goes back to the platform, or null when it can run on this computer.</summary>
    private static string? LegacyReturnReason(TaskObject task, List<TaskObject> inFlight)
    {
        var login = SessionLogin(task);
        if (login is null)
            return "no robot accounts with a password on this machine - add them in the Evvador Agent configurator";
        // Only in-flight tasks whose login decrypts to a value are compared; tasks without one are
        // skipped by OfType.
        return IntakeGate.ReasonToReturn(login, inFlight.Select(SessionLogin).OfType<string>(),
            Utils.IsUserActive(login));
    }

    private static string? SessionLogin(TaskObject task)
    {
        var encrypted = task.Credentials?.Rdp?.Login;
        return string.IsNullOrEmpty(encrypted) ? null : CryptoUtils.Decypher(encrypted);
    }

    /// <summary>
    /// Tasks running on this computer (the local copy ends with the task), read
    /// here so the intake neither declares its own queue nor depends on the
    /// internals of the task reader.
    /// </summary>
    private List<TaskObject> ReadTasksInFlight()
    {
        var tasks = new List<TaskObject>();
        foreach (var file in Utils.GetTempTaskObjects())
        {
            try
            {
                var task = Utils.ReadFromJson<TaskObject>(File.ReadAllText(file));
                // An unreadable copy is a leftover of a task already gone, not a slot in use.
                if (task?.Credentials?.Rdp != null) tasks.Add(task);
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(_logPath, "Could not read local task copy " + Path.GetFileName(file) + ": " + ex.Message,
                    _logger, LogLevel.Warning);
            }
        }
        return tasks;
    }

    private static TaskObject? TryParse(string json)
    {
        // Maintenance orders share the queue (shutdown, logoff); never deserialised
        // with task defaults - ProcessMessage is the only reader of those.
        if (json.Contains("Heartbeat")) return null;
        try { return Utils.ReadFromJson<TaskObject>(json); }
        catch { return null; }
    }

    /// <summary>Written once per change of the reason, not every poll - an idle second computer would otherwise repeat it every few seconds.</summary>
    private void LogWaiting(string? reason)
    {
        // A null reason (nothing to take) resets the remembered reason without logging, so the
        // same wait reason is written again after a poll that found the queue empty.
        if (reason == _lastWaitReason) return;
        _lastWaitReason = reason;
        if (reason != null)
            LoggingUtils.Log(_logPath, "Task intake waiting: " + reason, _logger, LogLevel.Information);
    }

    /// <summary>
    /// The status word the platform sends instead of a licence; the log keeps just that word for diagnosis.
    /// </summary>
    private static string ReadStatus(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Anything but a string "status" yields UNKNOWN; unparsable JSON yields UNREADABLE, so
            // the result is never null.
            return document.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String
                ? status.GetString() ?? "UNKNOWN"
                : "UNKNOWN";
        }
        catch (JsonException)
        {
            return "UNREADABLE";
        }
    }

    /// <summary>
    /// Dispose removes the channel from the connection, so reconnecting does not
    /// need an explicit close - and closing here can race the dispose and throw.
    /// </summary>
    private async Task ReopenChannel()
    {
        try
        {
            if (_channel != null)
                await _channel.DisposeAsync();
        }
        catch
        {
            // Old channel is gone either way.
        }
        // Created on the connection without a token so a cancellation in progress cannot leave the
        // intake without a channel.
        _channel = await _connection.CreateChannelAsync();
    }
}
