using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Attributes
{
	/// <summary>
	/// Marks a parameter of a validation method, telling code analysis that the argument is not null after the call.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter), ExcludeFromCodeCoverage, GeneratedCode("Utility", "1.0")]
	internal sealed class ValidatedNotNullAttribute : Attribute
	{
	}
}
