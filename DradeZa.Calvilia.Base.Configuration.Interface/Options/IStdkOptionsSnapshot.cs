namespace DradeZa.Calvilia.Base.Configuration.Interface.Options;

using Microsoft.Extensions.Options;

/// <summary>
/// IStdkOptionsSnapshot interface.
/// </summary>
/// <typeparam name="TOptions">TOptions.</typeparam>
public interface IStdkOptionsSnapshot<out TOptions> : IOptionsSnapshot<TOptions>
    where TOptions : class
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
