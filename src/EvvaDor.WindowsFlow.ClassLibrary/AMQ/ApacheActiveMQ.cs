/*
 * Connects to an ActiveMQ broker over NMS and uses one shared session both to consume task
 * messages and to send status and heartbeat messages. SetConnection must run first: it stores the
 * logger and logging directory, opens and starts the connection and creates the session that the
 * other methods use. SetListeners attaches consumers whose OnMessage callback hands each text body
 * to Utils.ProcessMessage on a pool thread. CleanUp closes consumers, then the session, then the
 * connection. Each log line goes both to the logger and to EvvaDor_ApacheActiveMQLog.txt in the
 * logging directory.
 */
using Apache.NMS;
using Apache.NMS.AMQP;
using Apache.NMS.ActiveMQ;
using Microsoft.Extensions.Logging;
using System;

namespace EvvaDor.WindowsFlow.ClassLibrary.AMQ
{
    public class ApacheActiveMQ
    {
        private IConnection _connection;
        private ISession _session;
        /// <summary>
        /// Collects every consumer created by CreateListener, across all SetListeners calls, so
        /// CleanUp can close them.
        /// </summary>
        private List<IMessageConsumer> _consumers = new List<IMessageConsumer>();
        /// <summary>
        /// Set only by SetConnection; the other methods build their log path from this and log
        /// through _logger, so they depend on SetConnection having run.
        /// </summary>
        private string _loggingDirectory;
        private ILogger _logger;

        /// <summary>
        /// Returns true only when the connection was created and started and a session was
        /// obtained; the acknowledgement mode applies to that one session and so to every consumer
        /// SetListeners later creates on it.
        /// </summary>
        public bool SetConnection(string brokerconsoleurl, ILogger logger, string loggingDirectory, AcknowledgementMode acknowledgementMode = AcknowledgementMode.AutoAcknowledge)
        {
            _logger = logger;
            _loggingDirectory = loggingDirectory;
            try
            {
                // Check URL scheme
                IConnectionFactory factory = !brokerconsoleurl.ToLower()
                    .StartsWith("tcp") 
                    ? new Apache.NMS.AMQP.ConnectionFactory(brokerconsoleurl) 
                    : new Apache.NMS.ActiveMQ.ConnectionFactory(brokerconsoleurl);

                // Create an NMS connection
                _connection = factory.CreateConnection(Utils.InstallationSettings.BrokerConsoleLogin, Utils.InstallationSettings.BrokerConsolePassword);

                if (_connection != null)
                {
                    LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "Connection object created successfully.", logger, LogLevel.Information);
                    // Consumers receive nothing until the connection is started, and IsStarted is
                    // checked straight after so a connection that did not start aborts the setup.
                    _connection.Start();

                    if (_connection.IsStarted)
                    {
                        LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "ActiveMQ connection started successfully.", logger, LogLevel.Information);
                    }
                    else
                    {
                        LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "ActiveMQ connection failed to start.", logger, LogLevel.Error);
                        return false;
                    }
                }
                else
                {
                    LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "Failed to create ActiveMQ connection.", logger, LogLevel.Information);
                    return false;
                }

                // Create a session (used to produce or consume messages)
                _session = _connection.CreateSession(acknowledgementMode);
                if (_session != null)
                {
                    LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "Session created successfully.", logger, LogLevel.Information);
                }
                else
                {
                    LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "Failed to create session.", logger, LogLevel.Error);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(Path.Combine(loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), ex.Message, logger, LogLevel.Error);
                // Closes whatever was opened before the exception so a failed setup does not leave
                // the connection open.
                CleanUp();
                return false;
            }
        }

        /// <summary>
        /// Creates consumerCount consumers on one queue and the shared session; zero or a negative
        /// count creates none. The selector has the broker deliver only messages whose operatorType
        /// property is 'windows', the property SendHeartbeat sets. With no session it only logs and
        /// returns.
        /// </summary>
        public void SetListeners(string queueName, Model.QueueType queueType, int consumerCount)
        {
            try
            {
                if (_session == null)
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "session is null", _logger, LogLevel.Error);
                    return;
                }
                IDestination destination = _session.GetQueue(queueName);
                string selector = "operatorType = 'windows'";
                for (int i = 0; i < consumerCount; i++)
                {
                    CreateListener(_session, destination, queueName, queueType, i, selector);
                }
                // The count is the size of _consumers, so it also includes consumers from earlier
                // calls.
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), $"Listening to queue: {queueName} with {_consumers.Count} consumers.", _logger, LogLevel.Information);

            }
            catch (Exception ex)
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), ex.Message, _logger, LogLevel.Error);
            }
        }

        /// <summary>
        /// Registers OnMessage as the asynchronous listener and keeps the consumer for CleanUp;
        /// returns false, without throwing, when no consumer is returned.
        /// </summary>
        private bool CreateListener(ISession session, IDestination destination, string queueName, Model.QueueType queueType, int listenerId, string selector)
        {
            IMessageConsumer consumer = _session.CreateConsumer(destination, selector);
            if (consumer != null)
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), $"MessageConsumer {listenerId} created successfully for queue: {queueName}", _logger, LogLevel.Information);
                consumer.Listener += OnMessage;
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), $"Message listener attached successfully.", _logger, LogLevel.Information);
                _consumers.Add(consumer);
            }
            else
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), $"Failed to create MessageConsumer with id: {listenerId}.", _logger, LogLevel.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one persistent text message to statusQueue through a producer created and disposed
        /// on each call. A null or empty key sends the content with no property. Without a session
        /// the null access throws and is caught and logged like any other send failure.
        /// </summary>
        public void UploadStatus(string statusQueue, string content, string key, string value)
        {
            try
            {
                // Create the destination queue
                IDestination destination = _session.GetQueue(statusQueue);

                // Create a message producer
                using (IMessageProducer producer = _session.CreateProducer(destination))
                {
                    // Set the delivery mode (persistent or non-persistent)
                    producer.DeliveryMode = MsgDeliveryMode.Persistent;

                    // Create a message
                    ITextMessage message = _session.CreateTextMessage(content);

                    // Optionally, add headers
                    if (!string.IsNullOrEmpty(key))
                    {
                        message.Properties.SetString(key, value);
                    }

                    // Send the message
                    producer.Send(message);
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "Message sent to queue: " + statusQueue, _logger, LogLevel.Information);
                }
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), ex.Message, _logger, LogLevel.Error);
            }

        }

        /// <summary>
        /// Non-text messages are dropped without logging, and only the body length is logged, not
        /// its text. Exceptions from ProcessMessage end up in the discarded task and never reach
        /// this method.
        /// </summary>
        private void OnMessage(IMessage message)
        {
            if (message is ITextMessage textMessage)
            {
                string receivedMessage = textMessage.Text;
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "Received message (" + (receivedMessage?.Length ?? 0) + " chars)", _logger, LogLevel.Information);
                // Fire and forget: intentionally not awaited so the listener callback returns
                // immediately and the next message can be consumed in parallel
                _ = Task.Run(() => Utils.ProcessMessage(_logger, receivedMessage));
            }
        }

        /// <summary>
        /// Sends a non-persistent "Heartbeat" message tagged operatorType = 'windows', which the
        /// SetListeners selector accepts. Returns true once Send returns and false when there is no
        /// session or sending throws; the timestamp goes to the console, not the log file.
        /// </summary>
        public bool SendHeartbeat(string queueName)
        {
            try
            {
                if (_session == null)
                {
                    LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), "session is null", _logger, LogLevel.Error);
                    return false;
                }
                IDestination destination = _session.GetQueue(queueName);
                using (IMessageProducer producer = _session.CreateProducer(destination))
                {
                    producer.DeliveryMode = MsgDeliveryMode.NonPersistent;
                    ITextMessage message = _session.CreateTextMessage("Heartbeat");
                    message.Properties.SetString("operatorType", "windows");

                    producer.Send(message);
                    Console.WriteLine($"Heartbeat sent at: {DateTime.Now}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingUtils.Log(Path.Combine(_loggingDirectory, "EvvaDor_ApacheActiveMQLog.txt"), ex.Message, _logger, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Consumers close before the session, and the session before the connection that created
        /// them. Clearing the list keeps a later call from closing them again, and the null checks
        /// let this run after a partly failed SetConnection.
        /// </summary>
        public void CleanUp()
        {
            foreach (var consumer in _consumers)
            {
                consumer?.Close();
            }
            _consumers.Clear();
            _session?.Close();
            _connection?.Close();
        }
    }
}
