using System.CodeDom.Compiler;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [GeneratedCode("Utility", "1.0")]
    internal enum CacheReductionMethod
    {
        KeepLastGet = 0,
        KeepLastSet = 1
    }

    [GeneratedCode("Utility", "1.0")]
    internal interface ICacheHandler<in TKey, TValue> : ICache
    {
        TValue Get(TKey key, bool forceReadFromDatastore);

        void Set(TKey key, TValue value);

        void Remove(TKey key);

        TValue this[TKey key] { get; set; }
    }

    [GeneratedCode("Utility", "1.0")]
    internal interface ICache
    {
        void InvalidateAllCacheEntries();
    }
}
