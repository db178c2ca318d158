using Microsoft.Extensions.Configuration;
using RabbitMQ.Client.Exceptions;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Weryfikacja polaczenia z brokerem (przycisk Test, krok Broker).
/// Uzywa tej samej fabryki polaczen co agent i sprawdza istnienie exchange
/// oraz kolejki agenta bez modyfikowania brokera.
/// </summary>
public static class BrokerProbe
{
    public const int DefaultTlsPort = 5671;

    /// <summary>
    /// Uzupelnia adres brokera o schemat amqps i domyslny port TLS.
    /// </summary>
    public static string NormalizeUrl(string input)
    {
        var value = input.Trim();
        if (value.Length == 0)
            throw new FormatException("Podaj adres brokera instancji evvador.");
        if (!value.Contains("://"))
            value = "amqps://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw new FormatException($"'{input}' nie jest poprawnym adresem brokera.");
        // Uri returns -1 for an unknown scheme without a port; the TLS port 5671 is used then.
        // Path, user and query are dropped.
        var port = uri.Port > 0 ? uri.Port : DefaultTlsPort;
        return $"{uri.Scheme}://{uri.Host}:{port}";
    }

    /// <summary>
    /// Zwraca opis wyniku przy powodzeniu. Rzuca wyjatek przy niepowodzeniu
    /// (brak exchange, zle dane logowania, timeout lub blad TLS).
    /// </summary>
    public static async Task<string> TestAsync(string brokerUrl, string login, string password, string operatorName)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["RabbitMQ:Host"] = brokerUrl,
                ["RabbitMQ:User"] = login,
                ["RabbitMQ:Password"] = password
            })
            .Build();
        var factory = new RabbitMqConnectionFactory(config);
        // 10 s limit, so a wrong host fails the Test button quickly.
        factory.ConnectionFactory.RequestedConnectionTimeout = TimeSpan.FromSeconds(10);
        // po nazwie polaczenia widac w brokerze, ktory to klient
        factory.ConnectionFactory.ClientProvidedName = "EvvaDor.WindowsFlow.Setup (connection test)";

        await using var connection = await factory.CreateConnection();
        var connected = $"Połączono z {factory.ConnectionFactory.HostName}:{factory.ConnectionFactory.Port}. ";

        // passive: tylko sprawdza istnienie, niczego nie zmienia na brokerze
        await using (var channel = await connection.CreateChannelAsync())
            await channel.ExchangeDeclarePassiveAsync(RabbitMqConstants.exchangeName);

        // An empty operator name falls back to the machine name, the same default the agent
        // presumably uses.
        var queueName = RabbitMqConstants.OperatorQueue(string.IsNullOrWhiteSpace(operatorName)
            ? Environment.MachineName
            : operatorName.Trim());
        try
        {
            // A new channel, because a failed passive declare closes the channel it ran on.
            await using var channel = await connection.CreateChannelAsync();
            var info = await channel.QueueDeclarePassiveAsync(queueName);
            return connected + $"Kolejka agenta '{queueName}' istnieje, zadań czekających: {info.MessageCount}.";
        }
        catch (OperationInterruptedException)
        {
            // brak kolejki agenta nie swiadczy o zlej konfiguracji
            return connected + $"Kolejki agenta '{queueName}' jeszcze nie ma - platforma założy ją po pierwszym heartbeacie uruchomionej usługi. Zadania trafią tu dopiero, gdy agent zostanie przypisany do projektu w panelu albo projekt nie ma żadnych przypisań.";
        }
    }
}
