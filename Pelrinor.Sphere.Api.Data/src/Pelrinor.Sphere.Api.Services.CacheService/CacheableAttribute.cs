namespace Pelrinor.Sphere.Api.Services.CacheService.Attributes;

/// <summary>
/// Помечает метод, результат которого можно держать в кэше указанное число секунд.
/// Только метка: ни одна часть программ не перехватывает такие вызовы, метод выполняется всегда.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class CacheableAttribute : Attribute
{
    public CacheableAttribute(int seconds)
    {
        Seconds = seconds;
    }

    public int Seconds { get; }
}
