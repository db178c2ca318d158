/*
 * Builds one RabbitMQ.Client ConnectionFactory from configuration in the constructor and opens
 * connections from it on demand. Host, user and password come from the RabbitMQ section of the
 * configuration. TLS is switched on for every connection, with TLS 1.2 or 1.3 allowed and the
 * expected certificate name taken from the configured host.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ
{
    public class RabbitMqConnectionFactory
    {
        public IConfiguration Configuration { get; private set; }
        public ConnectionFactory ConnectionFactory { get; private set; }

        public RabbitMqConnectionFactory(IConfiguration configuration)
        {
            Configuration = configuration;
            // A missing host falls back to localhost, a bare host name takes the amqps scheme.
            var host = configuration["RabbitMQ:Host"] ?? "localhost";
            // Only the host and port are taken from this URI; user and password come from their
            // own keys, so credentials or a path written into the host value are ignored.
            var brokerUri = new Uri(host.Contains("://") ? host : "amqps://" + host);
            ConnectionFactory = new ConnectionFactory
            {
                HostName = brokerUri.Host,
                UserName = configuration["RabbitMQ:User"] ?? "guest",
                Password = configuration["RabbitMQ:Password"] ?? "guest",
                Port = brokerUri.Port,
            };

            ConnectionFactory.Ssl.Enabled = true;
            // The server certificate is checked against the same host name the connection dials.
            ConnectionFactory.Ssl.ServerName = ConnectionFactory.HostName;
            ConnectionFactory.Ssl.Version = SslProtocols.Tls12 | SslProtocols.Tls13;
        }

        /// <summary>
        /// Each call opens a new connection from the shared factory settings, and the caller owns
        /// it.
        /// </summary>
        public async Task<IConnection> CreateConnection()
        {
            return await ConnectionFactory.CreateConnectionAsync();
        }
    }
}
