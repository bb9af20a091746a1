using System.CodeDom.Compiler;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    /// <summary>
    /// Determines what value to keep if there is already an item in the cache for a key when setting a new value.
    /// </summary>
    [GeneratedCode("Utility", "1.0")]
    internal enum CacheReductionMethod
    {
        /// <summary>
        /// In case of cache hit, return last get item and drop new value. Otherwise set new value
        /// </summary>
        KeepLastGet = 0,

        /// <summary>
        /// Override any existing key/value pair
        /// </summary>
        KeepLastSet
    }
}
