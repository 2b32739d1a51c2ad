using Microsoft.Extensions.Caching.Memory;

namespace Pelrinor.Sphere.Api.Cache;

/// <summary>
/// Cache in this process's memory: a value is made once by its factory and kept for its lifetime.
/// </summary>
public class LocalCache
{
    private readonly MemoryCache _cache = new(new MemoryCacheOptions());

    /// <summary>
    /// The cached value of the key, or the factory's, kept for the lifetime from now, or from the
    /// last read when sliding.
    /// </summary>
    public async Task<T> Get<T>(string key, TimeSpan lifetime, Func<Task<T>> factory, bool sliding)
    {
        if (_cache.TryGetValue(key, out T value))
            return value;

        value = await factory();
        var options = sliding
            ? new MemoryCacheEntryOptions { SlidingExpiration = lifetime }
            : new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = lifetime };
        _cache.Set(key, value, options);
        return value;
    }
}
