using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    internal class InMemoryCacheHandler<TKey, TValue> : InMemoryCacheHandlerBase<TKey, TValue>
    {
        public delegate TValue BackendGetDelegate(TKey key);
        public delegate void BackendSetDelegate(TKey key, TValue value);
        public delegate void BackendRemoveDelegate(TKey key);

        private BackendGetDelegate _backendGetMethod;
        private BackendSetDelegate _backendSetMethod;
        private BackendRemoveDelegate _backendRemoveMethod;

        public BackendGetDelegate BackendGetMethod
        {
            get { return _backendGetMethod; }
            set
            {
                Guard.ArgumentNotNull(value, "BackendGetMethod");

                lock (Cache)
                {
                    _backendGetMethod = value;
                    Cache.Clear();
                }
            }
        }

        public BackendSetDelegate BackendSetMethod
        {
            get { return _backendSetMethod; }
            set
            {
                lock (Cache)
                {
                    _backendSetMethod = value;
                }
            }
        }

        public BackendRemoveDelegate BackendRemoveMethod
        {
            get { return _backendRemoveMethod; }
            set
            {
                lock (Cache)
                {
                    _backendRemoveMethod = value;
                }
            }
        }

        public InMemoryCacheHandler(
            BackendGetDelegate backendGetMethod,
            BackendSetDelegate backendSetMethod = null,
            BackendRemoveDelegate backendRemoveMethod = null,
            TimeSpan? cacheMaxEntryLifetime = null,
            CacheReductionMethod cacheReductionMethod = CacheReductionMethod.KeepLastGet,
            int cacheMaxSize = 32,
            int cacheReductionSize = 4
        ) : base(cacheMaxEntryLifetime, cacheReductionMethod, cacheMaxSize, cacheReductionSize)
        {
            BackendGetMethod = backendGetMethod;
            BackendSetMethod = backendSetMethod;
            BackendRemoveMethod = backendRemoveMethod;
        }

        public override TValue Get(TKey key, bool forceReadFromBackend = false)
        {
            Guard.ArgumentNotNull(key, "key");

            lock (Cache)
            {
                if (Cache.ContainsKey(key))
                {
                    InMemoryCacheEntry<TKey, TValue> cacheEntry = Cache[key];
                    if (!forceReadFromBackend && !(CacheMaxEntryLifetime != null && cacheEntry.LastSet.Add(CacheMaxEntryLifetime.Value) <= DateTime.UtcNow))
                    {
                        return cacheEntry.Value;
                    }

                    InvalidateCacheEntry(key);
                }

                var freshValue = _backendGetMethod.Invoke(key);
                Cache.Add(key, new InMemoryCacheEntry<TKey, TValue>(key, freshValue));

                CacheSizeReduction();
                return freshValue;
            }
        }

        public override void Set(TKey key, TValue value)
        {
            Guard.ArgumentNotNull(key, "key");
            Guard.ArgumentNotNull(BackendSetMethod, "BackendSetMethod");

            lock (Cache)
            {
                if (Cache.ContainsKey(key))
                {
                    InvalidateCacheEntry(key);
                }

                BackendSetMethod.Invoke(key, value);
                Cache.Add(key, new InMemoryCacheEntry<TKey, TValue>(key, value));

                CacheSizeReduction();
            }
        }

        public override void Remove(TKey key)
        {
            Guard.ArgumentNotNull(key, "key");
            Guard.ArgumentNotNull(BackendRemoveMethod, "BackendRemoveMethod");

            lock (Cache)
            {
                if (Cache.ContainsKey(key))
                {
                    InvalidateCacheEntry(key);
                }

                BackendRemoveMethod.Invoke(key);
            }
        }
    }
}
