using System.CodeDom.Compiler;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching {
    #pragma warning disable 1591
    [GeneratedCode("Utility", "1.0")]
    internal enum CacheReductionMethod {
        KeepLastGet,
        KeepLastSet
    }
}
