/*
 * Starts the file API host with the ru-RU culture, layering filesettings.json and an optional
 * per-environment filesettings file over the default configuration sources. The web host runs
 * behind IIS on Windows and on Kestrel elsewhere, with Startup setting up services and the request
 * pipeline. Logging goes both to files and to RabbitMQ, each configured from the same
 * configuration.
 */
using System.Globalization;
using Pelrinor.Sphere.Api.Logging;
using Pelrinor.Sphere.Api.Logging.RabbitMq;
using Pelrinor.Sphere.Api.RabbitMq;

namespace Pelrinor.Sphere.Api.File;

public class Program
{
    public static void Main(string[] args)
    {
        // Setting the culture before the host is built makes formatting on this thread follow
        // ru-RU, and passing false ignores the machine's own regional overrides.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU", false);
        string env = Environments.Development;
        // The value handed on is Production, so UseEnvironment below makes Production the
        // environment name whatever the default builder read.
        env = Environments.Production; 
        CreateHostBuilder(args, env).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args, string envName)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostContext, config) =>
            {
                // Startup fails if filesettings.json is missing; the environment-specific file is
                // added after it, so its keys override the base file.
                config.AddJsonFile("filesettings.json", optional: false, reloadOnChange: true);
                config.AddJsonFile($"filesettings.{hostContext.HostingEnvironment.EnvironmentName}.json",
                    optional: true, reloadOnChange: true);
            })
            .ConfigureWebHostDefaults(webBuilder =>
            {
                if (OperatingSystem.IsWindows())
                {
                    webBuilder.UseIISIntegration();
                }
                else
                {
                    webBuilder.UseKestrel();
                }

                webBuilder.UseStartup<Startup>();
            })
            .ConfigureLogging((hostContext, logging) =>
            {
                // See: https://github.com/aspnet/Logging
                // and https://github.com/aspnet/Docs/tree/master/2.0/aspnetcore/fundamentals/logging
                // for logging configuration instructions.
                logging.AddFiles(
                    hostContext.Configuration["FileLogger:LogsDirPath"] ??
                    throw new NullReferenceException("FileLogger:LogsDirPath is null"),
                    hostContext.Configuration.GetValue<int>("FileLogger:LogLevel"));

                // Get binds each section to its class, and returns null when the section is
                // absent.
                RabbitMqConfig rabbitMqConfig = hostContext.Configuration.GetSection("RabbitMq")
                    .Get<RabbitMqConfig>();
                RabbitMqLogConfig rabbitMqLoggingConfig = hostContext.Configuration
                    .GetSection("RabbitMqLogging")
                    .Get<RabbitMqLogConfig>();
                
                logging.AddRabbitMqLogging(rabbitMqConfig, rabbitMqLoggingConfig);
            }).UseEnvironment(envName);
    }
}
