/*
 * Runs as a hosted worker that connects this machine to a RabbitMQ broker and processes the tasks
 * it receives. At startup it loads installation settings and, if no broker address is saved yet,
 * polls every 30 seconds until one appears. It then connects, opens a channel and starts task
 * intake sized by the RDS license count, in that order. A shared `RabbitMqObject` is used by the
 * main loop, the status publisher, the heartbeat loop and `Dispose`. Once a minute the main loop
 * checks the connection, reconnects if needed, runs the stuck-task watchdog and processes pending
 * temporary task files.
 */
using RabbitMQ.Client;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;
using EvvaDor.WindowsFlow.ClassLibrary.Telemetry;

namespace EvvaDor.WindowsFlow.Service
{
    /// <summary>
    /// Lifetime is driven by the host: `ExecuteAsync` runs the whole session, `StopAsync` cancels
    /// it, and `Dispose` releases the broker connection afterwards.
    /// </summary>
    public sealed class WindowsBackgroundService : BackgroundService
    {
        private ILogger<WindowsBackgroundService> _logger;
        /// <summary>
        /// Created once in `ExecuteAsync` and kept for the life of the service, so reconnects reuse
        /// this object rather than replacing it; `Dispose` cleans it up only if it was ever
        /// assigned.
        /// </summary>
        private RabbitMqObject _rabbitMQ;
        /// <summary>
        /// Replaced on every successful connect or reconnect; it is only checked for being non-null
        /// and open.
        /// </summary>
        private IChannel _channel;
        /// <summary>
        /// Set by `StartHeartbeatLoop`; stays null when telemetry is disabled or when no broker
        /// object exists at that point.
        /// </summary>
        private HeartbeatPublisher _heartbeatPublisher;

        /// <summary>
        /// Only the logger is injected; everything else is built inside `ExecuteAsync` from the
        /// installation settings.
        /// </summary>
        public WindowsBackgroundService(ILogger<WindowsBackgroundService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs once for the whole service lifetime. The steps are: report diagnostics, load
        /// settings, wait for a broker URL, connect, then loop every minute until `stoppingToken`
        /// is cancelled. A settings load failure is rethrown, so the method ends faulted.
        /// Cancellation during the initial wait returns quietly. Cancellation later is caught and
        /// logged, and any other exception logs its message and exits the process with code 1.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The service log sits next to the executable. The three shutdown paths below rebuild
            // this same path rather than sharing the variable.
            string logFilePath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_ServiceLog.txt");
            // This path is used here only to report whether the file exists and to point the user
            // at it on failure; the settings themselves come from `Utils.InstallationSettings`.
            string settingsFilePath = Path.Combine(Utils.ToolsPath, "Settings.json");

            // DIAGNOSTIC LOGGING - Write directly to file to bypass any logging configuration issues
            LoggingUtils.Log(logFilePath, "=============================================================", _logger, LogLevel.Information);
            // Each banner line goes through `LoggingUtils.Log` with the file path and the logger,
            // and is then repeated directly through `_logger`.
            LoggingUtils.Log(logFilePath, "  EVVADOR AGENT SERVICE - STARTUP DIAGNOSTICS", _logger, LogLevel.Information);
            LoggingUtils.Log(logFilePath, "=============================================================", _logger, LogLevel.Information);
            LoggingUtils.Log(logFilePath, "", _logger, LogLevel.Information);
            _logger.LogInformation("=============================================================");
            _logger.LogInformation("  EVVADOR AGENT SERVICE - STARTUP DIAGNOSTICS");
            _logger.LogInformation("=============================================================");
            _logger.LogInformation("");

            _logger.LogInformation("1. CONFIGURATION FILE:");
            _logger.LogInformation("   Path: {ConfigPath}", settingsFilePath);
            _logger.LogInformation("   Exists: {ConfigExists}", File.Exists(settingsFilePath) ? "YES" : "NO");
            _logger.LogInformation("");

            _logger.LogInformation("2. LOG FILES (ABSOLUTE PATHS):");
            _logger.LogInformation("   Main Service Log: {LogPath}", Path.GetFullPath(logFilePath));
            // These two log paths are only printed so an operator can find them; nothing in this
            // class writes to them.
            _logger.LogInformation("   Utils Log: {UtilsLogPath}", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt")));
            _logger.LogInformation("   RabbitMQ Log: {RabbitMQLogPath}", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "EvvaDor_RabbitMQLog.txt")));
            _logger.LogInformation("");

            _logger.LogInformation("   TIP: To monitor logs in real-time, use:");
            // Prints a ready-to-paste PowerShell command with the absolute service log path filled
            // in.
            _logger.LogInformation("        Get-Content \"{LogPath}\" -Wait -Tail 50", Path.GetFullPath(logFilePath));
            _logger.LogInformation("");

            // Read configuration
            InstallationSettings settings;
            IConfigurationRoot configuration;
            try
            {
                // Any exception thrown while reading the settings is caught below, logged with the
                // expected file location, and rethrown.
                settings = Utils.InstallationSettings;
                LoggingUtils.Log(logFilePath, "3. CONFIGURATION LOADED SUCCESSFULLY", _logger, LogLevel.Information);
                LoggingUtils.Log(logFilePath, "   Broker URL: " + settings.BrokerConsoleUrl, _logger, LogLevel.Information);
                LoggingUtils.Log(logFilePath, "   Broker Login: " + settings.BrokerConsoleLogin, _logger, LogLevel.Information);
                LoggingUtils.Log(logFilePath, "   RDS Licenses: " + settings.NumberOfLicensesRDS, _logger, LogLevel.Information);
                LoggingUtils.Log(logFilePath, "   Destination Folder: " + settings.DestinationFolder, _logger, LogLevel.Information);

                _logger.LogInformation("3. CONFIGURATION LOADED:");
                _logger.LogInformation("   Broker URL: {BrokerUrl}", settings.BrokerConsoleUrl);
                _logger.LogInformation("   Broker Login: {BrokerLogin}", settings.BrokerConsoleLogin);
                // Only whether the password is empty is reported; its value never reaches this log
                // line.
                _logger.LogInformation("   Broker Password: {PasswordMask}", string.IsNullOrEmpty(settings.BrokerConsolePassword) ? "(EMPTY)" : "***HIDDEN***");
                _logger.LogInformation("   Destination Folder: {DestFolder}", settings.DestinationFolder);
                _logger.LogInformation("   RDS Licenses: {Licenses}", settings.NumberOfLicensesRDS);
                _logger.LogInformation("   Debug Disable FreeRDP: {DebugFlag}", settings.DebugDisableFreeRDP);
                _logger.LogInformation("");
            }
            catch (Exception ex)
            {
                _logger.LogError("ERROR: Failed to load configuration: {Error}", ex.Message);
                _logger.LogError("Please ensure Settings.json exists at: {Path}", settingsFilePath);
                LoggingUtils.Log(logFilePath, "FATAL: Configuration load failed: " + ex.Message, _logger, LogLevel.Error);
                throw;
            }

            // No instance configured yet. Stay alive and poll the settings file
            // until one is saved - no restart needed.
            if (string.IsNullOrWhiteSpace(settings.BrokerConsoleUrl))
            {
                // A blank or whitespace-only broker URL counts as "not configured". The service
                // stays running instead of failing, so saving the settings later is enough to
                // continue without a restart.
                LoggingUtils.Log(logFilePath, "WAITING FOR CONFIGURATION: no evvador instance (brokerconsoleurl) in Tools\\Settings.json.", _logger, LogLevel.Warning);
                LoggingUtils.Log(logFilePath, "   Open 'Evvador Agent' from the Start menu and save the instance. Checking every 30 s.", _logger, LogLevel.Warning);
                try
                {
                    // Each pass waits 30 seconds, forces a reload, then re-reads the settings. For
                    // example, a URL saved 45 seconds after startup is picked up on the second
                    // check, at about 60 seconds.
                    while (string.IsNullOrWhiteSpace(settings.BrokerConsoleUrl))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                        Utils.ReloadInstallationSettings();
                        settings = Utils.InstallationSettings;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A stop request during the wait ends `ExecuteAsync` before any broker object
                    // exists, so `Dispose` has nothing to clean up.
                    return;
                }
                LoggingUtils.Log(logFilePath, "CONFIGURATION FOUND: broker " + settings.BrokerConsoleUrl, _logger, LogLevel.Information);
            }

            // Maps the settings onto the keys that `RabbitMqObject` reads from `IConfiguration`.
            // The values are captured once here and are not refreshed later.
            var configSettings = new Dictionary<string, string>
            {
                { "RabbitMQ:Host", settings.BrokerConsoleUrl },
                { "RabbitMQ:User", settings.BrokerConsoleLogin },
                { "RabbitMQ:Password", settings.BrokerConsolePassword }
            };
            // The `!` only silences nullable warnings, because login or password may be null in
            // the settings.
            configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(configSettings!)
                .Build();
            try
            {
                _logger.LogInformation("4. RABBITMQ CONNECTION:");
                _logger.LogInformation("   Connecting to: {BrokerUrl}", settings.BrokerConsoleUrl);
                _logger.LogInformation("   User: {User}", settings.BrokerConsoleLogin);

                // The single broker object shared with the reconnect logic, `StatusPublisher`,
                // `HeartbeatPublisher` and `Dispose`.
                _rabbitMQ = new RabbitMqObject(_logger, configuration, null);
                var result = await _rabbitMQ.CreateConnection();

                // When the first connection fails, the channel and intake steps are skipped. The
                // main loop then finds `Connection` not open on its first pass and goes through
                // the reconnect path.
                if (result)
                {
                    _logger.LogInformation("   Status: SUCCESS - Connected to RabbitMQ");
                    LoggingUtils.Log(logFilePath, "4. RABBITMQ CONNECTION: SUCCESS", _logger, LogLevel.Information);
                    LoggingUtils.Log(logFilePath, "   Connected to: " + settings.BrokerConsoleUrl, _logger, LogLevel.Information);
                }
                else
                {
                    _logger.LogError("   Status: FAILED - Could not connect to RabbitMQ");
                    _logger.LogError("   Check: Network connectivity, broker URL, credentials");
                    LoggingUtils.Log(logFilePath, "4. RABBITMQ CONNECTION: FAILED", _logger, LogLevel.Error);
                    LoggingUtils.Log(logFilePath, "   Failed to connect to: " + settings.BrokerConsoleUrl, _logger, LogLevel.Error);
                }
                _logger.LogInformation("");

                if (result)
                {
                    _channel = await _rabbitMQ.CreateChannel();
                    // Channel success needs both a returned channel and an open state; a null
                    // channel counts as failure rather than throwing.
                    result = _channel != null && _channel.IsOpen;

                    if (result)
                    {
                        _logger.LogInformation("   Channel: CREATED and OPEN");
                        LoggingUtils.Log(logFilePath, "5. RABBITMQ CHANNEL: CREATED and OPEN", _logger, LogLevel.Information);
                        LoggingUtils.Log(logFilePath, "   Status publisher: READY (task status will be reported to the platform)", _logger, LogLevel.Information);
                    }
                    else
                    {
                        _logger.LogError("   Channel: FAILED to create or open");
                        LoggingUtils.Log(logFilePath, "5. RABBITMQ CHANNEL: FAILED to create or open", _logger, LogLevel.Error);
                    }
                    _logger.LogInformation("");

                    _logger.LogInformation("5. RABBITMQ QUEUE CONFIGURATION:");
                    _logger.LogInformation("   Exchange: {Exchange}", "tasks");
                    // The queue name comes from the same operator id that task intake receives
                    // below, so the printed name matches what intake is given.
                    _logger.LogInformation("   Queue Name: {Queue}", RabbitMqConstants.OperatorQueue(OperatorIdentity.ResolveId(settings)));
                    _logger.LogInformation("");

                    _logger.LogInformation("6. RABBITMQ TASK INTAKE:");
                    _logger.LogInformation("   Capacity: {Capacity} task(s) at a time", settings.NumberOfLicensesRDS);
                    LoggingUtils.Log(logFilePath, "6. RABBITMQ TASK INTAKE: capacity " + settings.NumberOfLicensesRDS + " task(s) at a time", _logger, LogLevel.Information);

                    // Capacity is the RDS license count. For example, a setting of 3 is reported
                    // as "3 task(s) at a time" and passed unchanged to `StartTaskIntake`.
                    await _rabbitMQ.StartTaskIntake(settings.NumberOfLicensesRDS, OperatorIdentity.ResolveId(settings));
                    _logger.LogInformation("   Task intake: STARTED");
                    LoggingUtils.Log(logFilePath, "   Task intake: STARTED", _logger, LogLevel.Information);
                    _logger.LogInformation("");
                }

                // MinIO/S3 configuration is now dynamic - sent in each TaskObject
                _logger.LogInformation("7. MINIO/S3 OBJECT STORAGE:");
                // Storage has no startup check: its settings arrive with each task, so this block
                // only prints fixed text.
                _logger.LogInformation("   Configuration: DYNAMIC (provided in each TaskObject)");
                _logger.LogInformation("   Credentials: Encrypted (AES-256-CBC) in queue messages");
                _logger.LogInformation("   Purpose: Download robot code, upload artifacts");
                _logger.LogInformation("   MinIO is tested automatically when processing each task");
                _logger.LogInformation("");

                _logger.LogInformation("=============================================================");
                // `result` holds the channel state if the connection succeeded, otherwise the
                // failed connection state. Either way, the loop below still starts.
                if (result)
                {
                    _logger.LogInformation("  STARTUP: SUCCESS - Service is ready to process tasks");
                    LoggingUtils.Log(logFilePath, "=============================================================", _logger, LogLevel.Information);
                    LoggingUtils.Log(logFilePath, "  STARTUP: SUCCESS - Service is ready to process tasks", _logger, LogLevel.Information);
                    LoggingUtils.Log(logFilePath, "=============================================================", _logger, LogLevel.Information);
                }
                else
                {
                    _logger.LogError("  STARTUP: FAILED - Service cannot connect to RabbitMQ");
                    _logger.LogError("  The service will keep trying to reconnect...");
                    LoggingUtils.Log(logFilePath, "=============================================================", _logger, LogLevel.Error);
                    LoggingUtils.Log(logFilePath, "  STARTUP: FAILED - Service cannot connect to RabbitMQ", _logger, LogLevel.Error);
                    LoggingUtils.Log(logFilePath, "  The service will keep trying to reconnect...", _logger, LogLevel.Information);
                    LoggingUtils.Log(logFilePath, "=============================================================", _logger, LogLevel.Error);
                }
                _logger.LogInformation("=============================================================");
                _logger.LogInformation("");

                // Set the static StatusPublisher so Utils can access it for error reporting
                Utils.StatusPublisher = new StatusPublisher(_rabbitMQ);

                // Operator telemetry (heartbeat + capacity report)
                StartHeartbeatLoop(settings, logFilePath, stoppingToken);

                // Keep the service running
                while (!stoppingToken.IsCancellationRequested)
                {
                    // The per-minute "running" line is written only when Information logging is
                    // enabled for this logger, which also controls the file line.
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
                        LoggingUtils.Log(logFilePath, $"[HEARTBEAT] Worker running at: {DateTimeOffset.Now}", _logger, LogLevel.Information);
                    }

                    // A null connection counts the same as a closed one, which is how a failed
                    // first connect leads into the reconnect path.
                    result = _rabbitMQ.Connection?.IsOpen ?? false;
                    
                    // RECONNECTION LOGIC: If connection is lost, attempt to reconnect
                    if (!result)
                    {
                        LoggingUtils.Log(logFilePath, "[RECONNECT] RabbitMQ connection lost. Attempting to reconnect...", _logger, LogLevel.Warning);
                        // reestablish: true tells RabbitMqObject that a connection has existed
                        // before. The settings captured at startup are reused, so broker address
                        // and credentials saved after startup take effect only after a service
                        // restart.
                        result = await _rabbitMQ.CreateConnection(reestablish: true);
                        
                        // After a successful reconnect, the channel is recreated and intake is
                        // restarted with the startup capacity and operator id. Intake is restarted
                        // even if the new channel check fails.
                        if (result)
                        {
                            LoggingUtils.Log(logFilePath, "[RECONNECT] Successfully reconnected to RabbitMQ", _logger, LogLevel.Information);
                            
                            // Re-create channel after reconnection
                            _channel = await _rabbitMQ.CreateChannel();
                            result = _channel != null && _channel.IsOpen;
                            if (result)
                            {
                                LoggingUtils.Log(logFilePath, "[RECONNECT] Channel recreated successfully", _logger, LogLevel.Information);
                            }
                            
                            // Restart task intake with current capacity
                            await _rabbitMQ.StartTaskIntake(settings.NumberOfLicensesRDS, OperatorIdentity.ResolveId(settings));
                            LoggingUtils.Log(logFilePath, "[RECONNECT] Task intake restarted", _logger, LogLevel.Information);
                        }
                        else
                        {
                            // No retry happens inside this pass; the next attempt comes after the
                            // one-minute delay at the bottom of the loop.
                            LoggingUtils.Log(logFilePath, "[RECONNECT] Failed to reconnect to RabbitMQ. Will retry in 1 minute.", _logger, LogLevel.Error);
                        }
                    }
                    
                    // On a normal pass, `result` reflects only the connection state. Right after a
                    // reconnect it also requires an open channel, so the watchdog and file
                    // processing are skipped for that minute if the channel failed.
                    if (result)
                    {
                        // Watchdog for tasks that are stuck in progress
                        await TaskWatchdog.Enforce(_logger);

                        // Read and process temporary TaskObjects
                        string[] tempFiles = Utils.GetTempTaskObjects();
                        // Only a non-empty batch is logged, so quiet minutes add no
                        // task-processing lines.
                        if (tempFiles.Length > 0)
                        {
                            LoggingUtils.Log(logFilePath, $"[TASK PROCESSING] Found {tempFiles.Length} temporary task object(s) to process", _logger, LogLevel.Information);
                        }

                        foreach (var tempTaskObjectPath in tempFiles)
                        {
                            // Files that `TryCleanupFinishedTask` reports as finished are skipped
                            // and never passed to `ProcessMessage` again.
                            if (Utils.TryCleanupFinishedTask(tempTaskObjectPath, _logger))
                            {
                                LoggingUtils.Log(logFilePath, "[TASK PROCESSING] Skipping finished task: " + Path.GetFileName(tempTaskObjectPath), _logger, LogLevel.Information);
                                continue;
                            }
                            try
                            {
                                LoggingUtils.Log(logFilePath, "[TASK PROCESSING] Processing task from: " + Path.GetFileName(tempTaskObjectPath), _logger, LogLevel.Information);

                                // The whole file text is handed to `ProcessMessage` as the
                                // message.
                                string messageText = File.ReadAllText(tempTaskObjectPath);
                                await Utils.ProcessMessage(_logger, messageText);

                                // This line is reached only when `ProcessMessage` returns without
                                // throwing.
                                LoggingUtils.Log(logFilePath, "[TASK PROCESSING] Completed processing: " + Path.GetFileName(tempTaskObjectPath), _logger, LogLevel.Information);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                // One poison/unexpected task must never abort the whole
                                // polling batch.
                                LoggingUtils.Log(logFilePath, $"[TASK PROCESSING] Could not process {Path.GetFileName(tempTaskObjectPath)}: {ex.GetType().Name}: {ex.Message}", _logger, LogLevel.Error);
                            }
                        }
                    }

                    // The one-minute pause sets the pace for reconnect attempts, the watchdog and
                    // file polling alike. Cancellation during it throws and ends the loop.
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // The normal stop path also lands here: `StopAsync` cancels `stoppingToken` during
                // a delay or a cancellable call. It is logged at Error level and the method
                // returns.
                LoggingUtils.Log(Path.Combine(AppContext.BaseDirectory, "EvvaDor_ServiceLog.txt"), "OperationCanceledException", _logger, LogLevel.Error);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its type or stack, before the process
                // exits.
                LoggingUtils.Log(Path.Combine(AppContext.BaseDirectory, "EvvaDor_ServiceLog.txt"), ex.Message, _logger, LogLevel.Error);
                // Terminates this process; the service recovery policy restarts it.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Starts the heartbeat + capacity-report loop (HeartbeatPublisher).
        /// </summary>
        private Task? StartHeartbeatLoop(InstallationSettings settings, string logFilePath, CancellationToken stoppingToken)
        {
            // Telemetry is opt-out through `HeartbeatEnabled`. When it is off, no publisher is
            // created and `null` is returned.
            if (!settings.HeartbeatEnabled)
            {
                LoggingUtils.Log(logFilePath, "8. OPERATOR TELEMETRY: disabled ('heartbeatEnabled': false)", _logger, LogLevel.Information);
                return null;
            }
            // With no broker object there is nothing to publish through, so it returns `null`
            // without logging.
            if (_rabbitMQ == null)
            {
                return null;
            }

            // Intervals of zero or less fall back to 20 seconds. For example, 0 gives 20 s and 45
            // gives 45 s.
            int intervalSeconds = settings.HeartbeatIntervalSeconds > 0 ? settings.HeartbeatIntervalSeconds : 20;
            var publisher = new HeartbeatPublisher(_rabbitMQ, settings, _logger);
            _heartbeatPublisher = publisher;

            LoggingUtils.Log(logFilePath,
                $"8. OPERATOR TELEMETRY: publishing every {intervalSeconds}s as '{publisher.Identity.OperatorId}' " +
                $"(capacity {publisher.Identity.Capacity}, realm {publisher.Identity.RealmName})", _logger, LogLevel.Information);

            // The loop runs on the thread pool alongside the main loop. `ExecuteAsync` does not
            // await the returned task, so publishing continues until `stoppingToken` is cancelled.
            return Task.Run(async () =>
            {
                // The first publish happens immediately. After that, `WaitForNextTickAsync` waits
                // one interval per publish and throws `OperationCanceledException` when
                // `stoppingToken` is cancelled.
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(intervalSeconds));
                try
                {
                    await publisher.PublishAsync(stoppingToken);
                    while (await timer.WaitForNextTickAsync(stoppingToken))
                    {
                        await publisher.PublishAsync(stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // normal shutdown
                }
            }, stoppingToken);
        }

        /// <summary>
        /// `base.StopAsync` signals `stoppingToken` and waits for `ExecuteAsync` to finish or for
        /// `cancellationToken` to fire. The second log line is therefore written only after that
        /// wait ends.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            string logFilePath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_ServiceLog.txt");
            _logger.LogInformation("Background Service is stopping.");
            LoggingUtils.Log(logFilePath, "[SHUTDOWN] Background Service is stopping...", _logger, LogLevel.Information);
            await base.StopAsync(cancellationToken);
            LoggingUtils.Log(logFilePath, "[SHUTDOWN] Service stopped successfully", _logger, LogLevel.Information);
        }

        /// <summary>
        /// Runs after stopping and closes the shared broker connection if one was ever created.
        /// </summary>
        public override void Dispose()
        {
            string logFilePath = Path.Combine(AppContext.BaseDirectory, "EvvaDor_ServiceLog.txt");
            _logger.LogInformation("Background Service is disposing.");
            LoggingUtils.Log(logFilePath, "[SHUTDOWN] Background Service is disposing resources...", _logger, LogLevel.Information);
            if (_rabbitMQ != null)
            {
                LoggingUtils.Log(logFilePath, "[SHUTDOWN] Cleaning up RabbitMQ connection...", _logger, LogLevel.Information);
                // Runs `CleanUp` on the thread pool and blocks until it completes, so the broker
                // connection is released before `base.Dispose` runs.
                Task.Run(_rabbitMQ.CleanUp).Wait();
                LoggingUtils.Log(logFilePath, "[SHUTDOWN] RabbitMQ cleanup completed", _logger, LogLevel.Information);
            }
            base.Dispose();
            LoggingUtils.Log(logFilePath, "[SHUTDOWN] Service disposed successfully", _logger, LogLevel.Information);
        }
    }
}
