namespace DradeZa.Calvilia.Base.Configuration.Interface.Models;

/// <summary>
/// ConfigurationProfile class.
/// </summary>
public class ConfigurationProfile
{
    /// <summary>
    /// Gets or sets the current profile name.
    /// </summary>
    public string CurrentProfile { get; set; } = string.Empty;
}
