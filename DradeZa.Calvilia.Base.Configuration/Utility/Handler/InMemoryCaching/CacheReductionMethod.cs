using System.CodeDom.Compiler;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [GeneratedCode("Utility", "1.0")]
    enum CacheReductionMethod
    {
        KeepLastGet,
        KeepLastSet
    }
}
