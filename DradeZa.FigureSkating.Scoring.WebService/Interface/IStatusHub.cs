using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Interface;

/// <summary>
/// Typed client of StatusHub: the messages the status screens receive.
/// </summary>
public interface IStatusHub
{
    Task StatusUpdate(ScoringServerStateDto data);

    Task ConnectionStatusUpdate(ConnectionStateDto data);
}
