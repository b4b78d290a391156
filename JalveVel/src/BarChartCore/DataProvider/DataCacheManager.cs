using System.Collections.Generic;


namespace JalveVel.BarChartCore.DataProvider
{
    /// <summary>
    /// Plain dictionary with no locking and no eviction; entries live until Clear is called.
    /// </summary>
    public class DataCacheManager<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _cache = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Attempts to retrieve a cached value for the specified key.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="value">The cached value if found.</param>
        /// <returns>True if the key was found; false otherwise.</returns>
        public bool TryGetValue(TKey key, out TValue value)
        {
            return _cache.TryGetValue(key, out value);
        }

        /// <summary>
        /// Adds or updates a cached value for the specified key.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="value">The value to cache.</param>
        public void AddOrUpdate(TKey key, TValue value)
        {
            // Overwrites any existing entry for the key instead of throwing.
            _cache[key] = value;
        }

        /// <summary>
        /// Clears the entire cache.
        /// </summary>
        public void Clear()
        {
            _cache.Clear();
        }
    }
}
