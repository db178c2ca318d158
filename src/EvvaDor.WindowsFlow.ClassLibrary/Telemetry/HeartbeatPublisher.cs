/*
 * Builds a heartbeat from a fixed operator identity plus the sessions read from the task queue
 * folder, and publishes it through a channel kept open on the shared RabbitMQ connection.
 * PublishAsync asks EnsureChannelAsync for a channel, which reuses the open one, returns null
 * while the connection is down, or opens a new one. A missing channel is reported as false and
 * warned about once per outage. Any failure while building or sending is logged and turned into
 * false rather than thrown.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using EvvaDor.WindowsFlow.ClassLibrary.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Model.Telemetry;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ.Producers;

namespace EvvaDor.WindowsFlow.ClassLibrary.Telemetry;

/// <summary>
/// Sends one <see cref="Model.Telemetry.OperatorHeartbeat"/> per call into the telemetry exchange.
/// </summary>
public class HeartbeatPublisher
{
    private readonly RabbitMqObject _rabbitMq;
    private readonly OperatorIdentity _identity;
    private readonly TelemetrySessionProvider _sessionProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Kept across calls and only replaced by EnsureChannelAsync; it stays null until the first
    /// publish that finds an open connection.
    /// </summary>
    private IChannel? _channel;
    /// <summary>
    /// Set when the no-channel warning is written and cleared after the next successful send, so
    /// each outage produces one warning instead of one per heartbeat.
    /// </summary>
    private bool _channelWarningLogged;

    public HeartbeatPublisher(RabbitMqObject rabbitMq, InstallationSettings settings, ILogger logger)
    {
        _rabbitMq = rabbitMq;
        _logger = logger;
        // The identity computes its values once here and logs them to the static LogPath, which is
        // usable before any instance field is set.
        _identity = new OperatorIdentity(settings, logger, LogPath);
        _sessionProvider = new TelemetrySessionProvider(settings.DestinationFolder);
    }

    public OperatorIdentity Identity => _identity;

    public static string LogPath => Path.Combine(AppContext.BaseDirectory, "EvvaDor_TelemetryLog.txt");

    public async Task<bool> PublishAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var channel = await EnsureChannelAsync();

            if (channel is null)
            {
                // Not an error by itself: the worker reconnects on its own, so log only once until it does.
                if (!_channelWarningLogged)
                {
                    LoggingUtils.Log(LogPath,
                        "Skipping heartbeats - no open RabbitMQ channel. The worker loop reconnects on its own; " +
                        "this is logged once until they resume.",
                        _logger, LogLevel.Warning);
                    _channelWarningLogged = true;
                }

                return false;
            }

            var heartbeat = BuildHeartbeat();

            await new TelemetryProducer(channel).SendHeartbeat(heartbeat, cancellationToken);

            _channelWarningLogged = false;

            LoggingUtils.Log(LogPath,
                $"Heartbeat published: operatorId={heartbeat.OperatorId}, capacity={heartbeat.Capacity}, " +
                $"activeSessions={heartbeat.Sessions.Count}",
                _logger, LogLevel.Information);

            return true;
        }
        catch (Exception ex)
        {
            LoggingUtils.Log(LogPath,
                $"Failed to publish heartbeat for operator '{_identity.OperatorId}': {ex.Message}",
                _logger, LogLevel.Warning);
            return false;
        }
    }

    public OperatorHeartbeat BuildHeartbeat()
    {
        // Licensee is always null and Projects always empty. SentAt and Sessions are taken at
        // build time, so every call carries a fresh UTC millisecond timestamp and a new scan of
        // the queue folder.
        return new OperatorHeartbeat
        {
            OperatorId = _identity.OperatorId,
            OperatorType = "WINDOWS",
            Version = _identity.Version,
            Hostname = _identity.Hostname,
            RealmName = _identity.RealmName,
            Licensee = null,
            Capacity = _identity.Capacity,
            Projects = new List<string>(),
            SentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Sessions = _sessionProvider.GetActiveSessions(_logger, LogPath)
        };
    }

    /// <summary>Re-opens the channel if it has been closed; null while the connection is down.</summary>
    private async Task<IChannel?> EnsureChannelAsync()
    {
        if (_channel is { IsOpen: true })
        {
            return _channel;
        }

        // No channel can be created without an open connection; the caller treats the null as a
        // skipped heartbeat.
        if (_rabbitMq.Connection is not { IsOpen: true })
        {
            return null;
        }

        // The closed channel is released before it is replaced.
        _channel?.Dispose();
        _channel = await _rabbitMq.CreateChannel(false);
        return _channel;
    }
}
