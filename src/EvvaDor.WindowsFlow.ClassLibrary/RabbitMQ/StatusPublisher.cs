using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Telemetry;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ
{
    /// <summary>
    /// Publishes the machine's task events to the platform's status routing key: acceptance, stages, system errors and the final outcome of a task.
    /// </summary>
    /// <remarks>
    /// The payload is the TaskObjectResult model.
    /// </remarks>
    public class StatusPublisher
    {
        private IChannel? _channel;
        private readonly Func<Task<IChannel?>>? _reopen;
        /// <summary>
        /// MinValue lets the first closed-channel publish try to reopen at once.
        /// </summary>
        private DateTime _nextReopen = DateTime.MinValue;

        /// <summary>How often to try to open a replacement channel when the current one is closed.</summary>
        private static readonly TimeSpan ReopenInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The log this publisher reports its own sends and failures to. Without a path from the caller it goes next to the executable.
        /// </summary>
        private readonly string _logPath;

        /// <summary>
        /// Serialises publishing, so concurrent callers never use the channel or reopen it at the same time.
        /// </summary>
        private readonly SemaphoreSlim _publishLock = new SemaphoreSlim(1, 1);

        public StatusPublisher(IChannel channel, string? logPath = null)
        {
            _channel = channel;
            _logPath = logPath ?? Path.Combine(AppContext.BaseDirectory, "EvvaDor_StatusLog.txt");
        }

        /// <summary>
        /// Publishes through a connection: the publisher opens a new channel whenever the one it was using is closed.
        /// </summary>
        public StatusPublisher(RabbitMqObject rabbitMq, string? logPath = null)
            : this(() => rabbitMq.CreateChannel(reestablish: true), logPath) { }

        /// <summary>
        /// A publisher built this way without a channel opens one on its first publish.
        /// </summary>
        public StatusPublisher(Func<Task<IChannel?>> reopen, string? logPath = null, IChannel? channel = null)
            : this(channel, logPath)
        {
            _reopen = reopen;
        }

        /// <summary>Publishes until the broker accepts it or the attempts run out.</summary>
        public async Task<bool> SendWithRetry(TaskObjectResult result, string what, int attempts, TimeSpan delay)
        {
            // With attempts of 0 or less nothing is sent and false is returned.
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (await Publish(result, what))
                {
                    return true;
                }

                // No wait follows the last failure, so the method returns as soon as it has given
                // up.
                if (attempt < attempts)
                {
                    LoggingUtils.Log(_logPath, $"Retrying '{what}' for process {result.ProcessId} in {delay.TotalSeconds:0}s (attempt {attempt}/{attempts} failed).", null, LogLevel.Warning);
                    await Task.Delay(delay);

                    // Lets the next attempt reopen a closed channel at once instead of waiting for the reopen interval.
                    _nextReopen = DateTime.MinValue;
                }
            }
            return false;
        }

        /// <summary>
        /// The task has been accepted on this machine.
        /// </summary>
        public Task<bool> Accepted(TaskObject taskObject)
        {
            // ProcessStartTime here is the moment of the report, not when the task started.
            var result = Build(taskObject, TaskObjectStatus.InProgress);
            result.Stage = ProcessStage.Accepted;
            return Publish(result, "task accepted");
        }

        /// <summary>
        /// Where the machine has got with the task, with an optional detail.
        /// </summary>
        public Task<bool> Stage(TaskObject taskObject, ProcessStage stage, string? detail = null)
        {
            var result = Build(taskObject, TaskObjectStatus.InProgress);
            result.Stage = stage;
            result.StageDetail = Trim(detail);
            return Publish(result, $"stage: {ProcessStageConverter.ToWireName(stage)}");
        }

        /// <summary>
        /// The task cannot run because of something on this machine, and it ended at once.
        /// </summary>
        public Task<bool> SystemError(TaskObject taskObject, string reason)
        {
            var result = Build(taskObject, TaskObjectStatus.SystemError);
            // Start and end time are both now, since the task ended as soon as it was accepted.
            result.ProcessEndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            result.Description = Trim(reason);
            return Publish(result, $"system error: {reason}");
        }

        /// <summary>
        /// The task is done, with its final status.
        /// <paramref name="description"/> is passed on with the report.
        /// </summary>
        public Task<bool> Finished(TaskObject taskObject, TaskObjectStatus status, long? startedAt = null, string? description = null)
        {
            var result = Build(taskObject, status);
            if (startedAt != null)
            {
                // Without startedAt the start time equals the report time, so the duration looks
                // near zero.
                result.ProcessStartTime = startedAt;
            }
            result.ProcessEndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            result.Description = Trim(description);
            return Publish(result, $"task finished: {status}");
        }

        /// <summary>
        /// Publishes a result the caller built itself.
        /// </summary>
        public Task<bool> Send(TaskObjectResult result, string what = "status") => Publish(result, what);

        private static TaskObjectResult Build(TaskObject? taskObject, TaskObjectStatus status) => new TaskObjectResult
        {
            Status = status,
            ProcessId = taskObject?.ProcessId,
            ExecutionId = taskObject?.ExecutionId,
            ScenarioId = taskObject?.ScenarioId,
            ProcessStartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            OperatorId = OperatorName(),
        };

        /// <summary>
        /// Who this machine reports as, read from the installation settings; null when it cannot be resolved.
        /// </summary>
        private static string? OperatorName()
        {
            try
            {
                // A failure here must not stop the report; it goes out with no operator id.
                return OperatorIdentity.ResolveId(Utils.InstallationSettings);
            }
            catch
            {
                return null;
            }
        }

        private static string? Trim(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Texts are capped at 256 characters.
            return text.Length <= 256 ? text : text.Substring(0, 256);
        }

        private async Task<bool> Publish(TaskObjectResult result, string what)
        {
            // Only a warning; the report still goes out without the id.
            if (string.IsNullOrEmpty(result.ExecutionId))
            {
                LoggingUtils.Log(_logPath, $"Reporting '{what}' for process {result.ProcessId} without execution_id. The task message did not carry one; correlation depends on the platform resolving it by process_id.", null, LogLevel.Warning);
            }

            await _publishLock.WaitAsync();
            try
            {
                if (_channel is null || !_channel.IsOpen)
                {
                    // At most one reopen attempt per 30 seconds, so a broker that is down is not
                    // asked for a channel on every publish.
                    if (_reopen != null && DateTime.UtcNow >= _nextReopen)
                    {
                        // Set before trying, so a failing attempt also waits the full interval.
                        _nextReopen = DateTime.UtcNow + ReopenInterval;
                        try
                        {
                            _channel = await _reopen();
                            if (_channel != null)
                            {
                                LoggingUtils.Log(_logPath, "Status channel was closed - opened a new one.", null, LogLevel.Information);
                            }
                        }
                        catch (Exception e)
                        {
                            LoggingUtils.Log(_logPath, $"Could not reopen the status channel: {e.Message}", null, LogLevel.Warning);
                        }
                    }
                }
                if (_channel is null || !_channel.IsOpen)
                {
                    LoggingUtils.Log(_logPath, $"Cannot report '{what}' for process {result.ProcessId}: RabbitMQ channel is not open.", null, LogLevel.Warning);
                    return false;
                }

                var body = Utils.SerializeToJson(result);
                var bodyArray = Encoding.UTF8.GetBytes(body);

                // Publish takes no confirmation, so true means the send did not throw, not that
                // the broker stored it.
                await _channel.BasicPublishAsync(
                    exchange: RabbitMqConstants.exchangeName,
                    routingKey: RabbitMqConstants.statusRoutingKey,
                    body: bodyArray);

                LoggingUtils.Log(_logPath, $"Reported '{what}' for process {result.ProcessId} (status={TaskObjectStatusConverter.ToWireName(result.Status)}).", null, LogLevel.Information);
                return true;
            }
            catch (Exception e)
            {
                LoggingUtils.Log(_logPath, $"Failed to report '{what}' for process {result.ProcessId}: {e.Message}", null, LogLevel.Error);
                return false;
            }
            finally
            {
                // Released in finally so a failed publish never blocks later ones.
                _publishLock.Release();
            }
        }
    }
}
