using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Services;

/// <summary>
/// IStatusHubService.
/// </summary>
public interface IStatusHubService
{
    /// <summary>
    /// Initializes new client.
    /// </summary>
    /// <param name="connectionId"></param>
    void InitNewClient(string connectionId);

    /// <summary>
    /// Updates connection status.
    /// </summary>
    /// <param name="state"></param>
    void UpdateConnectionStatusAll(ConnectionStateDto state);
}
