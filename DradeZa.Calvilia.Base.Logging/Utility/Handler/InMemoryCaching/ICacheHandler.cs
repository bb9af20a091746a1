using System.CodeDom.Compiler;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching {
    /// <summary>
    ///     Supplies caching functionality on TValue items.
    /// </summary>
    [GeneratedCode("Utility", "1.0")]
    internal interface ICacheHandler<in TKey, TValue> : ICache {
        /// <summary>
        ///     Retrieve an item for the given key, fetch it from the memory or empty the cache
        ///     first, depending on the method parameter.
        /// </summary>
        TValue Get(TKey key, bool forceReadFromDatastore);

        /// <summary>
        ///     Store an item for the given key.
        /// </summary>
        void Set(TKey key, TValue value);

        /// <summary>
        ///     Remove a value for the given key.
        /// </summary>
        void Remove(TKey key);

        /// <summary>
        ///     Retrieve an item for the given key, fetch it from the memory or empty the cache
        ///     first, depending on the method parameter.
        /// </summary>
        TValue this[TKey key] { get; set; }
    }
}
