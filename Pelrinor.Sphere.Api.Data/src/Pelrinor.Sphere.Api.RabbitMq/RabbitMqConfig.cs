namespace Pelrinor.Sphere.Api.RabbitMq;

/// <summary>
/// Connection to the broker, bound from the "RabbitMq" section; a missing value keeps the
/// broker's default.
/// </summary>
public class RabbitMqConfig
{
    public string HostName { get; set; } = "localhost";
    public int Port { get; set; } = 5672;
    public string VirtualHost { get; set; } = "/";
    public string UserName { get; set; } = "guest";
    public string Password { get; set; } = "guest";
}
