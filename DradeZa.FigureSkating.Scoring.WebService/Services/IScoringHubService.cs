namespace DradeZa.FigureSkating.Scoring.WebService.Services;

/// <summary>
/// IScoringHubService.
/// </summary>
public interface IScoringHubService
{
    /// <summary>
    /// Initializes new client.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="username"></param>
    void InitNewClient(string connectionId, string username);

    /// <summary>
    /// Reloads screen for all users.
    /// </summary>
    void ReloadScreenAll();

    /// <summary>
    /// Reloads video for all users.
    /// </summary>
    void ReloadVideoAll();

    /// <summary>
    /// Notifies clients that the skater has changed.
    /// </summary>
    void SkaterChanged();
}
