using System.Text.Json;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Logging;
using Pelrinor.Sphere.Api.RabbitMq;
using RabbitMQ.Client;

namespace Pelrinor.Sphere.Api.Logging.RabbitMq;

/// <summary>
/// Where log entries go on the broker, bound from the "RabbitMqLogging" section. Nothing is sent
/// while <see cref="Enabled"/> is false.
/// </summary>
public class RabbitMqLogConfig
{
    public bool Enabled { get; set; }
    public string ExchangeName { get; set; }
    /// <summary>
    /// Routing key of the logs that the web client sends.
    /// </summary>
    public string ClientRoutingKey { get; set; }
    /// <summary>
    /// Routing key of the logs that the desktop client sends.
    /// </summary>
    public string DesktopRoutingKey { get; set; }
}

/// <summary>
/// Publishes each entry to <see cref="RabbitMqLogConfig.ExchangeName"/> as a camel-case JSON
/// <see cref="LogMessage"/>, with the entry's category as routing key. Publishing runs off the
/// caller's thread, and an entry that can't be sent is dropped. The exchange (direct, durable) is
/// declared when the provider is made, so that the client logs of the web and desktop clients can be
/// published to it by their routing keys.
/// </summary>
public class RabbitMqLoggerProvider : ILoggerProvider
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly IRabbitMqPool _pool;
    private readonly RabbitMqLogConfig _logConfig;

    public RabbitMqLoggerProvider(IRabbitMqPool pool, RabbitMqLogConfig logConfig)
    {
        _pool = pool;
        _logConfig = logConfig;
        // Where the broker is out of reach the program starts all the same, and its entries are lost.
        UseChannel(model => model.ExchangeDeclare(_logConfig.ExchangeName, ExchangeType.Direct, durable: true));
    }

    public ILogger CreateLogger(string categoryName) => new RabbitMqLogger(this, categoryName);

    public void Dispose() => (_pool as IDisposable)?.Dispose();

    private void Publish(string routingKey, LogMessage message) => UseChannel(model =>
    {
        var properties = model.CreateBasicProperties();
        properties.Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        model.BasicPublish(_logConfig.ExchangeName, routingKey, false, properties,
            JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions));
    });

    private void UseChannel(Action<IModel> action)
    {
        IModel model = null;
        try
        {
            using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            model = _pool.Rent(tokenSource.Token);
            action(model);
        }
        catch (Exception)
        {
            // The broker is out of reach: the entry is lost, and logging it would loop.
        }
        finally
        {
            _pool.Return(model);
        }
    }

    private class RabbitMqLogger : ILogger
    {
        private readonly RabbitMqLoggerProvider _provider;
        private readonly string _categoryName;

        public RabbitMqLogger(RabbitMqLoggerProvider provider, string categoryName)
        {
            _provider = provider;
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var message = new LogMessage
            {
                LogLevel = (int)logLevel, Message = formatter(state, exception), StackTrace = exception?.ToString()
            };
            Task.Run(() => _provider.Publish(_categoryName, message));
        }
    }
}

public static class RabbitMqLoggingExtensions
{
    /// <summary>
    /// Forwards log entries to the broker of <paramref name="config"/> while
    /// <paramref name="logConfig"/> is enabled; otherwise adds nothing.
    /// </summary>
    public static ILoggingBuilder AddRabbitMqLogging(this ILoggingBuilder logging, RabbitMqConfig config,
        RabbitMqLogConfig logConfig)
    {
        if (logConfig is { Enabled: true })
            logging.AddProvider(new RabbitMqLoggerProvider(new RabbitMqPool(config ?? new RabbitMqConfig()), logConfig));
        return logging;
    }
}
