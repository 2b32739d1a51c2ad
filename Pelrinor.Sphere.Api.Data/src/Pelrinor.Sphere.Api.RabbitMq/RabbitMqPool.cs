using System.Collections.Concurrent;
using RabbitMQ.Client;

namespace Pelrinor.Sphere.Api.RabbitMq;

/// <summary>
/// Channels to the broker, lent out one caller at a time.
/// </summary>
public interface IRabbitMqPool
{
    /// <summary>
    /// An open channel: a returned one, or a new one on the shared connection. Throws
    /// <see cref="OperationCanceledException"/> when <paramref name="ct"/> fires first.
    /// </summary>
    IModel Rent(CancellationToken ct);

    /// <summary>
    /// Takes a rented channel back; a null or closed one is let go.
    /// </summary>
    void Return(IModel model);
}

/// <summary>
/// One connection per pool, opened on the first rent and again after it closes.
/// </summary>
public class RabbitMqPool : IRabbitMqPool, IDisposable
{
    private readonly ConnectionFactory _factory;
    private readonly ConcurrentBag<IModel> _models = new();
    private readonly object _lock = new();
    private IConnection _connection;

    public RabbitMqPool(RabbitMqConfig config)
    {
        _factory = new ConnectionFactory
        {
            HostName = config.HostName, Port = config.Port, VirtualHost = config.VirtualHost,
            UserName = config.UserName, Password = config.Password
        };
    }

    public IModel Rent(CancellationToken ct)
    {
        while (_models.TryTake(out var model))
        {
            if (model.IsOpen)
                return model;
            model.Dispose();
        }

        var task = Task.Run(() =>
        {
            lock (_lock)
            {
                if (_connection is not { IsOpen: true })
                {
                    _connection?.Dispose();
                    _connection = _factory.CreateConnection();
                }

                return _connection.CreateModel();
            }
        }, ct);
        return task.WaitAsync(ct).GetAwaiter().GetResult();
    }

    public void Return(IModel model)
    {
        if (model == null)
            return;
        if (model.IsOpen)
            _models.Add(model);
        else
            model.Dispose();
    }

    public void Dispose()
    {
        while (_models.TryTake(out var model))
            model.Dispose();
        _connection?.Dispose();
    }
}
