using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace obvoVio.ReportingServices.Plugin
{
    public class InMemoryCache : ICache
    {

        readonly IMemoryCache _memoryCache;
        readonly CacheSettings _cacheSettings;
        public InMemoryCache(IMemoryCache memoryCache, IOptions<CacheSettings> cacheSettings)
        {
            _memoryCache = memoryCache;
            _cacheSettings = cacheSettings?.Value ?? throw new ArgumentNullException(nameof(cacheSettings));
        }

        /// <summary>
        /// Sets the specified key.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void Set<T>(string key, T value)
        {
            _memoryCache.Set(key, value, DateTimeOffset.UtcNow.AddMinutes(_cacheSettings.Duration));
        }

        /// <summary>
        /// Tries the get value.
        /// </summary>
        /// <typeparam name="TItem">The type of the item.</typeparam>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public bool TryGetValue<TItem>(string key, out TItem? value)
        {
            if (_memoryCache.TryGetValue(key, out object? cachedValue))
            {
                if (cachedValue == null)
                {
                    // stored null, so return default(TItem)
                    value = default(TItem);
                    return true;
                }
                if (cachedValue is TItem tItem)
                {
                    value = tItem;
                    return true;
                }
            }

            value = default(TItem);
            return false;
        }
    }
}
