using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    internal abstract class InMemoryCacheHandlerBase<TKey, TValue> : InMemoryCache<TKey, TValue>, ICacheHandler<TKey, TValue>
    {
        public abstract TValue Get(TKey key, bool forceReadFromDatastore = false);
        public abstract void Set(TKey key, TValue value);
        public abstract void Remove(TKey key);

        public TValue this[TKey key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        protected InMemoryCacheHandlerBase(
            TimeSpan? cacheMaxEntryLifetime = null,
            CacheReductionMethod cacheReductionMethod = CacheReductionMethod.KeepLastGet,
            int cacheMaxSize = 32,
            int cacheReductionSize = 4)
            : base(cacheMaxEntryLifetime, cacheReductionMethod, cacheMaxSize, cacheReductionSize)
        {

        }
    }
}
