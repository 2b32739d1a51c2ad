/*
 * Carries a log entry's numeric level, message text and stack trace.
 */
namespace Pelrinor.Sphere.Api.Data.Logging;

public class LogMessage
{
    public int LogLevel { get; set; }
    public string Message { get; set; }
    public string StackTrace { get; set; }
}
