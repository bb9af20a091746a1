using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    internal class InMemoryCacheHandler<TKey, TValue, TBackendConnectionHandler> : InMemoryCacheHandlerBase<TKey, TValue>
    {
        public delegate TValue BackendGetDelegate(TBackendConnectionHandler storeConnectionHandler, TKey key);
        public delegate void BackendSetDelegate(TBackendConnectionHandler storeConnectionHandler, TKey key, TValue value);
        public delegate void BackendRemoveDelegate(TBackendConnectionHandler storeConnectionHandler, TKey key);

        private TBackendConnectionHandler _storeConnectionHandler;
        private BackendGetDelegate _backendGetMethod;
        private BackendSetDelegate _backendSetMethod;
        private BackendRemoveDelegate _backendRemoveMethod;

        public TBackendConnectionHandler StoreConnectionHandler
        {
            get { return _storeConnectionHandler; }
            set
            {
                lock (Cache)
                {
                    _storeConnectionHandler = value;
                    Cache.Clear();
                }
            }
        }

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
            TBackendConnectionHandler backendConnectionHandler,
            BackendGetDelegate backendGetMethod,
            BackendSetDelegate backendSetMethod = null,
            BackendRemoveDelegate backendRemoveMethod = null,
            TimeSpan? cacheMaxEntryLifetime = null,
            CacheReductionMethod cacheReductionMethod = CacheReductionMethod.KeepLastGet,
            int cacheMaxSize = 32,
            int cacheReductionSize = 4
        ) : base(cacheMaxEntryLifetime, cacheReductionMethod, cacheMaxSize, cacheReductionSize)
        {
            StoreConnectionHandler = backendConnectionHandler;
            BackendGetMethod = backendGetMethod;
            BackendSetMethod = backendSetMethod;
            BackendRemoveMethod = backendRemoveMethod;
        }

        public override TValue Get(TKey key, bool forceReadFromDatastore = false)
        {
            Guard.ArgumentNotNull(key, "key");

            lock (Cache)
            {
                if (Cache.ContainsKey(key))
                {
                    InMemoryCacheEntry<TKey, TValue> cacheEntry = Cache[key];
                    if (!forceReadFromDatastore &&
                        !(CacheMaxEntryLifetime != null && cacheEntry.LastSet.Add(CacheMaxEntryLifetime.Value) <= DateTime.UtcNow))
                    {
                        return cacheEntry.Value;
                    }

                    InvalidateCacheEntry(key);
                }

                var freshValue = _backendGetMethod.Invoke(_storeConnectionHandler, key);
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

                BackendSetMethod.Invoke(_storeConnectionHandler, key, value);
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

                BackendRemoveMethod.Invoke(_storeConnectionHandler, key);
            }
        }
    }
}
