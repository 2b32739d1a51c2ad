using System.Reflection;
using Pelrinor.Sphere.Api.Logging.RabbitMq;
using Pelrinor.Sphere.Api.Main.Configuration;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files.Engine;
using Pelrinor.Sphere.Api.RabbitMq;

namespace Pelrinor.Sphere.Api.Main.Services;

public static class ServiceReg
{
    /// <summary>
    /// Registers every class of this program that carries [SphereService], as itself, with the
    /// attribute's lifetime.
    /// </summary>
    public static IServiceCollection AddSphereServices(this IServiceCollection services)
    {
        foreach (var type in typeof(ServiceReg).Assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract))
        {
            var attribute = type.GetCustomAttributes<SphereServiceAttribute>(false).FirstOrDefault();
            if (attribute != null)
                services.Add(new ServiceDescriptor(type, type, attribute.Lifetime));
        }

        // OfficeEngine fills Word templates through this engine
        services.AddSingleton<IWordEngine, WordEngine>();

        return services;
    }

    public static IServiceCollection AddOptionsServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<DocTemplatesConfiguration>(configuration.GetSection("DocTemplates"));
        services.Configure<RabbitMqLogConfig>(configuration.GetSection("RabbitMqLogging"));

        return services;
    }

    /// <summary>
    /// One channel pool to the broker of the "RabbitMq" section; it connects on the first rent.
    /// </summary>
    public static IServiceCollection AddRabbitMqServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<IRabbitMqPool>(_ =>
            new RabbitMqPool(configuration.GetSection("RabbitMq").Get<RabbitMqConfig>() ?? new RabbitMqConfig()));

        return services;
    }
}
