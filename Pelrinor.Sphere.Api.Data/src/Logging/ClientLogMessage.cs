/*
 * Extends a LogMessage with a date and the client user's name, IP and agent.
 */
namespace Pelrinor.Sphere.Api.Data.Logging;

public class ClientLogMessage : LogMessage
{
    /// <summary>
    /// Copies level, message and stack trace; Date stays default until set.
    /// </summary>
    public ClientLogMessage(LogMessage msg)
    {
        this.LogLevel = msg.LogLevel;
        this.Message = msg.Message;
        this.StackTrace = msg.StackTrace;
    }
    
    public DateTime Date { get; set; }
    public string UserName { get; set; }
    public string UserIp { get; set; }
    public string UserAgent { get; set; }
}
