/*
 * Starts the web host under the Production environment in the ru-RU culture. It layers the
 * mainsettings JSON files over the default configuration, serves through Kestrel with the Startup
 * class, and sends logs both to files and to RabbitMQ.
 */
using System.Globalization;
using Pelrinor.Sphere.Api.Logging;
using Pelrinor.Sphere.Api.Logging.RabbitMq;
using Pelrinor.Sphere.Api.RabbitMq;

namespace Pelrinor.Sphere.Api.Main;

public class Program
{
    public static void Main(string[] args)
    {
        // Set before the host is built, so later formatting and parsing on this thread follow
        // Russian rules, such as a comma as the decimal separator.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU", false);
        CreateHostBuilder(args, Environments.Production).Build().Run();
    }

    /// <summary>
    /// envName is applied through UseEnvironment, so it decides which
    /// mainsettings.{EnvironmentName}.json file is read.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args, string envName)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostContext, config) =>
            {
                // Building fails if mainsettings.json is missing; the environment file is added
                // after it, so its keys override.
                config.AddJsonFile("mainsettings.json", optional: false, reloadOnChange: true);
                config.AddJsonFile($"mainsettings.{hostContext.HostingEnvironment.EnvironmentName}.json",
                    optional: true, reloadOnChange: true);
            })
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseKestrel();
                webBuilder.UseStartup<Startup>();
            })
            .ConfigureLogging((hostContext, logging) =>
            {
                // Startup stops with an exception when LogsDirPath is missing, while a missing
                // LogLevel reads as 0.
                logging.AddFiles(
                    hostContext.Configuration["FileLogger:LogsDirPath"] ??
                    throw new NullReferenceException("FileLogger:LogsDirPath is null"),
                    hostContext.Configuration.GetValue<int>("FileLogger:LogLevel"));

                RabbitMqConfig rabbitMqConfig = hostContext.Configuration.GetSection("RabbitMq")
                    .Get<RabbitMqConfig>();
                RabbitMqLogConfig rabbitMqLoggingConfig = hostContext.Configuration
                    .GetSection("RabbitMqLogging")
                    .Get<RabbitMqLogConfig>();

                logging.AddRabbitMqLogging(rabbitMqConfig, rabbitMqLoggingConfig);
            }).UseEnvironment(envName);
    }
}
