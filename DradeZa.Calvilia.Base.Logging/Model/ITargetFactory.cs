/*
 * Declares a factory that builds NLog targets from an output configuration and reports which
 * configurations it handles.
 */
using global::NLog.Targets;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    public interface ITargetFactory
    {
        Target CreateTarget(LoggingOutputConfiguration configuration, string logType);
        bool CanHandle(LoggingOutputConfiguration configuration);
    }
}
