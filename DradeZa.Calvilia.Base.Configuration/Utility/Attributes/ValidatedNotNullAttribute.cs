using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Attributes
{
    /// <remarks>
    /// This is mostly useful for lambda expressions: The type checker doesn't
    /// understand that you've run an ArgumentNotNull check against
    /// the innards of the lambda. This gives it a tip that the check
    /// has already been done.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter)]
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    sealed class ValidatedNotNullAttribute : Attribute { }
}
