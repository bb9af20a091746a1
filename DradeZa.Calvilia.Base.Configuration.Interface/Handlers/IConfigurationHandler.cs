namespace DradeZa.Calvilia.Base.Configuration.Interface.Handlers;

using System;
using System.Collections.Generic;
using Models;

/// <summary>
/// Defines the interface for configuration handlers.
/// </summary>
public interface IConfigurationHandler
{
    /// <summary>
    /// Gets the configuration type.
    /// </summary>
    Type ConfigurationType { get; }

    /// <summary>
    /// Gets the current profile.
    /// </summary>
    string CurrentProfile { get; }

    /// <summary>
    /// Gets the current profile file path.
    /// </summary>
    string CurrentProfileFilePath { get; }

    /// <summary>
    /// Gets the available profiles.
    /// </summary>
    IEnumerable<string> AvailableProfiles { get; }

    /// <summary>
    /// Checks if a profile exists.
    /// </summary>
    /// <param name="profile">The profile name.</param>
    /// <returns>True if the profile exists, otherwise false.</returns>
    bool ProfileExists(string profile);

    /// <summary>
    /// Occurs when the profile changes.
    /// </summary>
    event EventHandler<ProfileChangedEventArgs> ProfileChanged;

    /// <summary>
    /// Sets the profile.
    /// </summary>
    /// <param name="profile">The profile name.</param>
    void SetProfile(string profile);

    /// <summary>
    /// Gets the files associated with the configuration.
    /// </summary>
    /// <returns>An enumerable of file paths.</returns>
    IEnumerable<string> GetFiles();
}
