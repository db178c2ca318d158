/*
 * Holds one broker connection, the channels opened on it and at most one TaskIntake for this
 * process. CreateConnection has to succeed before CreateChannel returns a channel or
 * StartTaskIntake has a connection to use. Failures to connect, to dispose the connection or to
 * stop the intake are written to the log file and the ILogger and are not thrown. CleanUp tears
 * everything down in reverse order: intake, then channels, then connection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ
{

    public class RabbitMqObject
    {
        /// <summary>
        /// Null before the first connect, after a connect attempt that threw, and after
        /// DisposeConnection.
        /// </summary>
        private IConnection? _connection;
        public IConnection? Connection
        {
            get { return _connection; }
        }
        /// <summary>
        /// Every channel that CreateChannel opened, including each one StatusPublisher reopens,
        /// stays here until CleanUpChannels. A ConcurrentBag lets callers on different threads add
        /// channels at the same time.
        /// </summary>
        private ConcurrentBag<IChannel> _channels = new ConcurrentBag<IChannel>();
        private ILogger _logger;
        private IConfiguration _configuration;
        private RabbitMqConnectionFactory _rabbitMqConnectionFactory;
        /// <summary>
        /// The single running intake, or null when none has been started or it has been stopped.
        /// </summary>
        private TaskIntake? _intake;

        /// <summary>Where to report connection failures. The caller may pass its application log so the reason shows up in the log the operator reads.</summary>
        private readonly string _logPath;

        /// <summary>
        /// Only the connection factory is built here; nothing reaches the broker until
        /// CreateConnection is called.
        /// </summary>
        public RabbitMqObject(ILogger logger, IConfiguration configuration, string? logPath = null)
        {
            // Without a path from the caller the log goes next to the executable.
            _logPath = logPath ?? Path.Combine(AppContext.BaseDirectory, "EvvaDor_RabbitMQLog.txt");

            _logger = logger;
            _configuration = configuration;
            _rabbitMqConnectionFactory = new RabbitMqConnectionFactory(_configuration);
        }

        /// <returns>false when the broker is unreachable or refused the connection; true once the connection is open.</returns>
        public async Task<bool> CreateConnection(bool reestablish = false)
        {
            // A reconnect must not leak the connection it replaces.
            await DisposeConnection();
            try
            {
                _connection = await _rabbitMqConnectionFactory.CreateConnection();
            }
            catch (Exception e)
            {
                // RabbitMQ.Client throws when the broker is unreachable; report it and let the caller decide.
                LoggingUtils.Log(_logPath, $"Could not connect to RabbitMQ: {e.GetType().Name}: {e.Message}", _logger, LogLevel.Error);
                _connection = null;
                return false;
            }

            // A connection that comes back already closed still counts as a failure. It stays in
            // _connection until the next CreateConnection or CleanUp disposes it.
            if (_connection.IsOpen)
            {
                // The reestablish flag changes only the wording of the log line, not what is done.
                if (!reestablish)
                {
                    LoggingUtils.Log(_logPath, $"RabbitMQ connection created successfully.", _logger, LogLevel.Information);
                }
                else
                {
                    LoggingUtils.Log(_logPath, $"RabbitMQ connection reestablished successfully.", _logger, LogLevel.Information);
                }
                return true;
            }
            else
            {
                if (!reestablish)
                {
                    LoggingUtils.Log(_logPath, $"Failed to create RabbitMQ connection.", _logger, LogLevel.Error);
                }
                else
                {
                    LoggingUtils.Log(_logPath, $"Failed to reestablish RabbitMQ connection.", _logger, LogLevel.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null without logging when there is no open connection. Only a channel that is
        /// open right after creation is added to _channels.
        /// </summary>
        public async Task<IChannel?> CreateChannel(bool reestablish = false)
        {
            if (_connection is null || !_connection.IsOpen)
            {
                return null;
            }
            var channel = await _connection.CreateChannelAsync();

            if (channel.IsOpen)
            {
                if (!reestablish)
                {
                    LoggingUtils.Log(_logPath, $"RabbitMQ connection channel created successfully.", _logger, LogLevel.Information);
                }
                else
                {
                    LoggingUtils.Log(_logPath, $"RabbitMQ connection channel reestablished successfully.", _logger, LogLevel.Information);
                }
                _channels.Add(channel);
                return channel;
            }
            else
            {
                if (!reestablish)
                {
                    LoggingUtils.Log(_logPath, $"Failed to create RabbitMQ connection channel.", _logger, LogLevel.Error);
                }
                else
                {
                    LoggingUtils.Log(_logPath, $"Failed to reestablish RabbitMQ connection channel.", _logger, LogLevel.Error);
                }
                return null;
            }
        }

        /// <summary>
        /// Starts taking tasks off the broker, keeping at most <paramref name="capacity"/> accepted-but-unfinished tasks in this machine at a time
        /// (see <see cref="TaskIntake"/>). Tasks above that wait on the broker.
        /// </summary>
        public async Task StartTaskIntake(int capacity, string operatorId)
        {
            // Replacing the intake must not leak the previous one.
            await StopTaskIntake();
            // The intake uses whatever connection is current, so CreateConnection should already
            // have returned true.
            _intake = new TaskIntake(_logger, _connection!, capacity, operatorId);
            await _intake.StartAsync();
        }

        /// <summary>
        /// The intake is stopped first so that it no longer uses the channels or the connection
        /// while they are being closed.
        /// </summary>
        public async Task CleanUp()
        {
            await StopTaskIntake();
            await CleanUpChannels();
            await DisposeConnection();
        }

        /// <summary>
        /// Errors on dispose are logged and swallowed, and the field is cleared either way, so a
        /// reconnect always starts from a fresh connection.
        /// </summary>
        private async Task DisposeConnection()
        {
            if (_connection is null)
            {
                return;
            }
            try
            {
                await _connection.DisposeAsync();
            }
            catch (Exception e)
            {
                LoggingUtils.Log(_logPath, $"Could not dispose the previous RabbitMQ connection: {e.Message}", _logger, LogLevel.Warning);
            }
            _connection = null;
        }

        /// <summary>
        /// Does nothing when no intake is running. A failing stop is logged, and the field is still
        /// cleared so a later StartTaskIntake starts a new intake.
        /// </summary>
        public async Task StopTaskIntake()
        {
            if (_intake is null)
            {
                return;
            }
            try
            {
                await _intake.StopAsync();
            }
            catch (Exception e)
            {
                LoggingUtils.Log(_logPath, $"Could not stop task intake cleanly: {e.Message}", _logger, LogLevel.Warning);
            }
            _intake = null;
        }

        public async Task CleanUpChannels()
        {
            // TryTake removes each channel as it goes, so each one is closed only once, and a
            // second call finds the bag empty.
            while (_channels.TryTake(out IChannel? channel))
            {
                try
                {
                    if (channel.IsOpen)
                    {
                        // 200 is the AMQP reply code for a normal close. A channel that is already
                        // closed skips this step and is only disposed.
                        await channel.CloseAsync(200, "Shutting down");
                    }
                    await channel.DisposeAsync();
                }
                catch { }
            }
        }

    }
}
