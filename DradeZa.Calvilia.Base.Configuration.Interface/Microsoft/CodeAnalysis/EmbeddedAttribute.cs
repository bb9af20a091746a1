#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace Microsoft.CodeAnalysis;
#pragma warning restore IDE0130 // Namespace does not match folder structure

using System;

/// <summary>
/// Marks a type as embedded in this assembly.
/// </summary>
internal sealed class EmbeddedAttribute : Attribute
{
}
