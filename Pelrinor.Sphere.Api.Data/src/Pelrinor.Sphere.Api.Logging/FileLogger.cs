using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Logging;

/// <summary>
/// Writes the entries of every category at or above the given level to one text file a day,
/// "yyyy-MM-dd.log" in the given folder.
/// </summary>
public class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dirPath;
    private readonly LogLevel _logLevel;
    private readonly object _lock = new();

    public FileLoggerProvider(string dirPath, LogLevel logLevel)
    {
        _dirPath = dirPath;
        _logLevel = logLevel;
        Directory.CreateDirectory(dirPath);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _categoryName;

        public FileLogger(FileLoggerProvider provider, string categoryName)
        {
            _provider = provider;
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _provider._logLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {_categoryName}: {formatter(state, exception)}" +
                       (exception == null ? "" : Environment.NewLine + exception) + Environment.NewLine;
            lock (_provider._lock)
            {
                File.AppendAllText(Path.Combine(_provider._dirPath, $"{DateTime.Now:yyyy-MM-dd}.log"), line);
            }
        }
    }
}

public static class FileLoggerExtensions
{
    /// <summary>
    /// Logs to files under <paramref name="dirPath"/>; <paramref name="logLevel"/> is the lowest
    /// <see cref="LogLevel"/> written, as a number (2 is Information).
    /// </summary>
    public static ILoggingBuilder AddFiles(this ILoggingBuilder logging, string dirPath, int logLevel)
    {
        logging.AddProvider(new FileLoggerProvider(dirPath, (LogLevel)logLevel));
        return logging;
    }
}
