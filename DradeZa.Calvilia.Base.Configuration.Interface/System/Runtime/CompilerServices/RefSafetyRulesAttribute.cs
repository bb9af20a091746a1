#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace System.Runtime.CompilerServices;
#pragma warning restore IDE0130 // Namespace does not match folder structure

/// <summary>
/// RefSafetyRulesAttribute.
/// </summary>
/// <param name="version">int.</param>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute(int version) : Attribute
{
    /// <summary>
    /// The ref safety rules version.
    /// </summary>
    public readonly int Version = version;
}
