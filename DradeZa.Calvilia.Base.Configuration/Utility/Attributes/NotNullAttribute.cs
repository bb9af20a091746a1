using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Attributes
{
    /// <remarks>
    /// Sadly, the .NET Framework doesn't have a Contracts.NotNull annotation
    /// at its disposal (and only Nullable is available). So we have to declare
    /// our own here. The name is the same as JetBrains.Annotations.NotNullAttribute,
    /// so if you're targeting a .NET 4.x framework without Contracts support you
    /// can enable the JetBrains annotations for [NotNull([Reason])] support.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter)]
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility","1.0")]
    sealed class NotNullAttribute : Attribute { }
}
