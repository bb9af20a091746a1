/*
 * Holds the separate logging handler that LoggingWrapper.LogRecording writes recording messages
 * to.
 */
using DradeZa.Calvilia.Base.Logging.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Logging;

public class AdditionalLogging : IAdditionalLogging
{
    public ILoggingApplicationHandler Recording { get; set; }

    public AdditionalLogging(ILoggingApplicationHandler handler)
    {
        Recording = handler;
    }
}
