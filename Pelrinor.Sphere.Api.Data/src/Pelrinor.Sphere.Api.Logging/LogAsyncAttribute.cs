using System;

namespace Pelrinor.Sphere.Api.Logging;

/// <summary>
/// Режим журналирования вызовов метода
/// </summary>
public enum LogMode
{
    /// <summary>
    /// Вызовы не журналируются
    /// </summary>
    None = 0
}

/// <summary>
/// Marks how the calls of an async method are written to the log. The programs log calls only
/// where the code itself writes to its ILogger, so a method marked LogMode.None is left as it is.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class LogAsyncAttribute : Attribute
{
    public LogAsyncAttribute(LogMode mode)
    {
        Mode = mode;
    }

    public LogMode Mode { get; }
}
