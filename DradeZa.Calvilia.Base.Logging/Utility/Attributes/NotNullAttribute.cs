using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Attributes
{
	/// <summary>
	///     Attribute to declare a parameter as must not be null.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter), ExcludeFromCodeCoverage, GeneratedCode("Utility", "1.0")]
	internal sealed class NotNullAttribute : Attribute
	{
	}
}
