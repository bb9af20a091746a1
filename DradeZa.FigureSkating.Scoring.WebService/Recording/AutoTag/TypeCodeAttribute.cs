namespace DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;

/// <summary>
/// Custom attribute to mark enum values with their corresponding ISU type code.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class TypeCodeAttribute : Attribute
{
    /// <summary>
    /// Gets the ISU type code for this element type.
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TypeCodeAttribute"/> class.
    /// </summary>
    /// <param name="type">The ISU type code.</param>
    public TypeCodeAttribute(string type)
    {
        // A null code fails at attribute construction, so every marked field always has a non-null
        // Value. An empty string is still accepted.
        Value = type ?? throw new ArgumentNullException(nameof(type));
    }
}
