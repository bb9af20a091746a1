/*
 * Holds a settable application logging handler named Recording.
 */
using DradeZa.Calvilia.Base.Logging.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Logging;

public interface IAdditionalLogging
{
    ILoggingApplicationHandler Recording { get; set; }
}
