using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace DradeZa.Calvilia.Base.Utility.Attributes
{
    [ExcludeFromCodeCoverage]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Utility", "1.0")]
    [AttributeUsage(AttributeTargets.Parameter)]
    sealed class NotNullAttribute : Attribute
    {
    }
}
