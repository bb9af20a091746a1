namespace DradeZa.Calvilia.Base.Configuration.Interface.Options;

using Microsoft.Extensions.Options;

/// <summary>
/// IStdkOptionsMonitor interface.
/// </summary>
/// <typeparam name="TOptions">TOptions.</typeparam>
public interface IStdkOptionsMonitor<out TOptions> : IOptionsMonitor<TOptions>
{
    /// <summary>
    /// UpdateProfile method.
    /// </summary>
    /// <param name="profile">profile.</param>
    void UpdateProfile(string profile);

    /// <summary>
    /// SaveChanges method.
    /// </summary>
    void SaveChanges();
}
