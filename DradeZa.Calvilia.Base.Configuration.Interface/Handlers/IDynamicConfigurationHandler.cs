namespace DradeZa.Calvilia.Base.Configuration.Interface.Handlers;

/// <summary>
/// Defines the interface for dynamic configuration handlers.
/// </summary>
/// <typeparam name="TOptions">The type of the configuration options.</typeparam>
public interface IDynamicConfigurationHandler<in TOptions> : IConfigurationHandler<TOptions>, IConfigurationHandler
    where TOptions : class
{
    /// <summary>
    /// Creates a new profile.
    /// </summary>
    /// <param name="profile">The profile name.</param>
    void Create(string profile);
}
