/*
 * Fronts several logging handlers: application messages (Error, Fatal, Info, Warn), spy input and
 * output, trace messages and handles, and a separate recording log. Most methods hand the handler
 * call to Task.Run and return at once, so the caller does not wait. TraceStart and IsTraceActive
 * run synchronously because they return a value. Each message is queued separately on the thread
 * pool, so messages written in quick succession may reach a handler out of order. Exceptions
 * thrown by a handler stay in the discarded task and never reach the caller.
 */
using DradeZa.Calvilia.Base.Logging.Interface;

namespace DradeZa.FigureSkating.Scoring.WebService.Logging;

public class LoggingWrapper(
    IAdditionalLogging otherLogging,
    ILoggingApplicationHandler loggingApplicationHandler,
    ILoggingSpyHandler loggingSpyHandler,
    ILoggingTraceHandler loggingTraceHandler)
    : ILoggingWrapper
{
    /// <summary>
    /// Public getters expose each handler; calls made through them do not go through Task.Run.
    /// </summary>
    public ILoggingApplicationHandler LoggingApplicationHandler { get; } = loggingApplicationHandler;
    public ILoggingSpyHandler LoggingSpyHandler { get; } = loggingSpyHandler;
    public ILoggingTraceHandler LoggingTraceHandler { get; } = loggingTraceHandler;
    public IAdditionalLogging OtherLogging { get; } = otherLogging;

    /// <summary>
    /// Each overload queues one handler call. The lambda captures the message and arguments, so a
    /// mutable argument changed after the call may be logged in its new state.
    /// </summary>
    public void Error(string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Error(message);
        });
    }

    public void Error(string messageFormat, params object[] formatArguments)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Error(messageFormat, formatArguments);
        });
    }
    
    public void Error(Exception exception, string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Error(exception, message);
        });
    }
    
    public void Fatal(string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Fatal(message);
        });
    }

    public void Fatal(string messageFormat, params object[] formatArguments)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Fatal(messageFormat, formatArguments);
        });
    }
    
    public void Fatal(Exception exception, string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Fatal(exception, message);
        });
    }

    public void Info(string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Info(message);
        });
    }
    
    public void Info(string messageFormat, params object[] formatArguments)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Info(messageFormat, formatArguments);
        });
    }
    
    public void InputMessage(string message)
    {
        Task.Run(() =>
        {
            LoggingSpyHandler.InputMessage(message);
        });
    }

    public void OutputMessage(string message)
    {
        Task.Run(() =>
        {
            LoggingSpyHandler.OutputMessage(message);
        });
    }

    public void TraceMessage(string message)
    {
        Task.Run(() =>
        {
            LoggingTraceHandler.Message(message);
        });
    }

    public void TraceMessage(string message, params object[] formatArguments)
    {
        Task.Run(() =>
        {
            LoggingTraceHandler.Message(message, formatArguments);
        });
    }

    /// <summary>
    /// Sets IsActive before starting, so IsTraceActive reports true from the first TraceStart on;
    /// nothing in this class resets it, TraceStop included.
    /// </summary>
    public ILoggingTraceHandle TraceStart(string message)
    {
        LoggingTraceHandler.IsActive = true;
        return LoggingTraceHandler.Start(message);
    }

    public bool IsTraceActive()
    {
        return LoggingTraceHandler.IsActive;
    }
    
    public void TraceStop(ILoggingTraceHandle handle)
    {
        // A null handle is reported as a warning instead of being passed to Stop.
        if (handle is null)
        {
            Warn("TraceStop: Handle is null");
            return;
        }
        
        Task.Run(() =>
        {
            LoggingTraceHandler.Stop(handle);
        });
    }

    public void Warn(string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Warn(message);
        });
    }

    public void Warn(string messageFormat, params object[] formatArguments)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Warn(messageFormat, formatArguments);
        });
    }

    public void Warn(Exception exception, string message)
    {
        Task.Run(() =>
        {
            LoggingApplicationHandler.Warn(exception, message);
        });
    }

    /// <summary>
    /// Writes at Info level through the recording handler held by IAdditionalLogging, not through
    /// the application log.
    /// </summary>
    public void LogRecording(string message)
    {
        Task.Run(() =>
        {
            OtherLogging.Recording.Info(message);
        });
    }
}
