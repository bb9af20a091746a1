namespace DradeZa.FigureSkating.Scoring.WebService.Startups;

/// <summary>
/// Task to execute at startup.
/// </summary>
public interface IStartupTask
{
    /// <summary>
    /// Executes task.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task ExecuteAsync(CancellationToken cancellationToken);
}
