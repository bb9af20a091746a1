namespace DradeZa.Calvilia.Base.Configuration.Interface.Handlers;

/// <summary>
/// Defines the interface for configuration handlers of a specific option type.
/// </summary>
/// <typeparam name="TOptions">The type of the configuration options.</typeparam>
public interface IConfigurationHandler<in TOptions> : IConfigurationHandler
    where TOptions : class
{
    /// <summary>
    /// Saves the configuration item for the specified profile.
    /// </summary>
    /// <param name="profile">The profile name.</param>
    /// <param name="configurationItem">The configuration item to save.</param>
    void Save(string profile, TOptions configurationItem);
}
