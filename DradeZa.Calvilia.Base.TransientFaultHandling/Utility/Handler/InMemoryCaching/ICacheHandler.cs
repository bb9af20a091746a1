using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    /// <summary>
    /// Interface for Cache Handlers that store entries in memory
    /// </summary>
    [GeneratedCode("Utility", "1.0")]
    internal interface ICacheHandler<in TKey, TValue> : ICache
    {
        /// <summary>
        /// Gets the value associated to the specified key in the cache. If forceReadFromDatastore is true
        /// and the cache handler allows forcing a direct read, the cache mechanism is by-passed to fetch
        /// the real value.
        /// </summary>
        /// <param name="key">The key of the value to get.</param>
        /// <param name="forceReadFromDatastore">True to force the cache handler to read directly from the datastore</param>
        /// <returns>The wanted value, or its default value if the key does not exist</returns>
        TValue Get(TKey key, bool forceReadFromDatastore);

        /// <summary>
        /// Adds the specified key and value to the cache handler.
        /// </summary>
        /// <param name="key">The key of the value to set.</param>
        /// <param name="value">The value to set.</param>
        void Set(TKey key, TValue value);

        /// <summary>
        /// Removes the value with the specified key from the cache handler.
        /// </summary>
        /// <param name="key">The key of the value to remove.</param>
        void Remove(TKey key);

        /// <summary>
        /// Gets or sets the value associated to the specified key in the cache.
        /// </summary>
        /// <param name="key">The key of the value to get or set.</param>
        /// <returns>The value of the key/value pair at the specified key.</returns>
        TValue this[TKey key] { get; set; }
    }

    /// <summary>
    /// Interface for Cache Handlers
    /// </summary>
    [GeneratedCode("Utility", "1.0")]
    internal interface ICache
    {
        /// <summary>
        /// Invalidates all CacheItems. Should only be invoked from a worker thread.
        /// </summary>
        void InvalidateAllCacheEntries();
    }   
}
