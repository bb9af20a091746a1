/*
 * Logging facade with Error, Fatal, Info and Warn levels. Each level accepts a plain message or a
 * format string with arguments, and every level except Info also accepts an exception with a
 * message. The facade also covers input and output message logging, tracing and recording log
 * lines.
 */
using DradeZa.Calvilia.Base.Logging.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Logging;

public interface ILoggingWrapper
{
    void Error(string message);
    void Error(string messageFormat, params object[] formatArguments);
    void Error(Exception exception, string message);
    void Fatal(string message);
    void Fatal(string messageFormat, params object[] formatArguments);
    void Fatal(Exception exception, string message);
    void Info(string message);
    void Info(string messageFormat, params object[] formatArguments);
    void InputMessage(string message);
    void OutputMessage(string message);
    void TraceMessage(string message);
    void TraceMessage(string message, params object[] formatArguments);
    /// <summary>
    /// The handle returned here is passed to TraceStop to end that trace; IsTraceActive reports
    /// whether tracing is on.
    /// </summary>
    ILoggingTraceHandle TraceStart(string message);
    bool IsTraceActive();
    void TraceStop(ILoggingTraceHandle handle);
    void Warn(string message);
    void Warn(string messageFormat, params object[] formatArguments);
    void Warn(Exception exception, string message);
    void LogRecording(string message);
}
