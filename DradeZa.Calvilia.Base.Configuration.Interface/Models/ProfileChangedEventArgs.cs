namespace DradeZa.Calvilia.Base.Configuration.Interface.Models;

using System;

/// <summary>
/// ProfileChangedEventArgs.
/// </summary>
public class ProfileChangedEventArgs(string oldProfile, string newProfile) : EventArgs
{
    /// <summary>
    /// Gets or sets the old profile.
    /// </summary>
    public string OldProfile { get; set; } = oldProfile;

    /// <summary>
    /// Gets or sets the new profile.
    /// </summary>
    public string NewProfile { get; set; } = newProfile;
}
