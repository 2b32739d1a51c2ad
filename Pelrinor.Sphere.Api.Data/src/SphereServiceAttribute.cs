using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Data
{
    /// <summary>
    /// Класс-сервис, который старт программы регистрирует в контейнере с указанным временем жизни.
    /// Может стоять на нескольких частях partial-класса.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SphereServiceAttribute : Attribute
    {
        public SphereServiceAttribute(ServiceLifetime lifetime = ServiceLifetime.Scoped)
        {
            Lifetime = lifetime;
        }

        public ServiceLifetime Lifetime { get; }
    }
}
