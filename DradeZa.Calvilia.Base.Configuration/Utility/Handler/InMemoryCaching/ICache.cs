using System.CodeDom.Compiler;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [GeneratedCode("Utility", "1.0")]
    interface ICache
    {
        void InvalidateAllCacheEntries();
    }

    [GeneratedCode("Utility", "1.0")]
    interface ICacheHandler<in TKey, TValue> : ICache
    {
        TValue Get(TKey key, bool forceReadFromDatastore = false);

        void Set(TKey key, TValue value);

        void Remove(TKey key);


        TValue this[TKey key] { get; set; }
    }
}
