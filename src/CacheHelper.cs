/*
 * Wraps the process-wide MemoryCache so expensive lookups can be stored with an absolute expiry
 * and read back cast to the caller's type. Insert always replaces any existing entry for the key.
 * When dependency keys are given, the new entry is tied to them, so removing or replacing any of
 * those entries also evicts it.
 */
using System;
using Episerver.Marketing.Automation.Forms.Implementation.Interfaces;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System.Runtime.Caching;
using System.Diagnostics.CodeAnalysis;

namespace Episerver.Marketing.Automation.Forms.Implementation
{
    /// <summary>
    /// A helper class used to cache data that is expensive to retrieve
    /// </summary>
    [ExcludeFromCodeCoverage] 
    [ServiceConfiguration(typeof(ICacheHelper), Lifecycle = ServiceInstanceScope.Singleton)]
    public class CacheHelper : ICacheHelper
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Every instance shares MemoryCache.Default, so keys must be unique across the
        /// application; callers build them from a feature prefix plus the cleaned provider name.
        /// </summary>
        private ObjectCache cache = MemoryCache.Default;

        /// <summary>
        /// Insert an item into the cache
        /// </summary>
        /// <param name="key">Cache key</param>
        /// <param name="value">Cache value</param>
        /// <param name="absoluteCacheMinutes">The amount of minutes to cache the data for</param>
        /// <param name="dependencies">An array of cache keys that will be used to invalidate the cache</param>
        public virtual void Insert(string key, object value, double absoluteCacheMinutes, string[] dependencies)
        {
            _logger.Debug("Insert into cache, cache key: {0}", key);

            // MemoryCache.Add leaves an existing entry in place and does not store the new value,
            // so the old entry is removed first to make Insert act as a replace.
            cache.Remove(key);

            CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
            // Expiry is absolute from the time of insert: 10 minutes evicts the entry ten minutes
            // later, however often it is read.
            cacheItemPolicy.AbsoluteExpiration = DateTime.Now.AddMinutes(absoluteCacheMinutes);

            // Insert key dependencies if any exist
            if(dependencies != null && dependencies.Length > 0)
            {
                // The monitor watches the listed keys, so removing or updating any of those
                // entries evicts this one as well.
                cacheItemPolicy.ChangeMonitors.Add(MemoryCache.Default.CreateCacheEntryChangeMonitor(dependencies));
            }

            // Insert it into the cache
            cache.Add(key, value, cacheItemPolicy);
        }

        /// <summary>
        /// Get an item from the cache
        /// </summary>
        /// <typeparam name="T">The type of the item</typeparam>
        /// <param name="key">The cache key</param>
        /// <returns>The item</returns>
        public virtual T Get<T>(string key)
        {
            _logger.Debug("Get item from cache, cache key: {0}", key);

            // A missing or expired key gives null, which callers of reference types test for to
            // decide whether to reload.
            return (T)cache.Get(key);
        }
    }
}
