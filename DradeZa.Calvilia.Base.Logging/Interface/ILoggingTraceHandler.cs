/*
 * Declares the trace log, which has three kinds of entries: plain messages, timed spans opened by
 * Start and closed by Stop, and state transitions that name a previous and a new state. Like the
 * spy handler, it has an IsActive switch. ILoggingManager hands out a default trace handler and a
 * framework trace handler.
 */
using System;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Interface
{
    /// <summary>
    /// Trace logging: messages, timed Start/Stop pairs and state transitions, written only while
    /// IsActive.
    /// </summary>
    public interface ILoggingTraceHandler : IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        bool IsDisposed { get; }
        string Name { get; }
        bool IsActive { get; set; }
        IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations { get; }
        string LogType { get; set; }
        Lazy<global::NLog.Logger> NLogger { get; }

        /// <summary>
        /// ConfigurationSettingsProfileHandler uses the properties-and-format overload: pairs for
        /// schemaName and settingsProfileName, the format "{0}.{1}", its log prefix and a method
        /// name such as Save.
        /// </summary>
        void Message(string message);
        void Message(string messageFormat, params object[] formatArguments);
        void Message(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Message(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        /// <summary>
        /// Start returns an ILoggingTraceHandle exposing the format, its arguments, the custom
        /// properties and a Stopwatch. Keep the handle and pass it to Stop.
        /// </summary>
        ILoggingTraceHandle Start(string message);
        ILoggingTraceHandle Start(string messageFormat, params object[] formatArguments);
        ILoggingTraceHandle Start(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        ILoggingTraceHandle Start(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);
        void Stop(ILoggingTraceHandle traceHandle);

        /// <summary>
        /// The previous and new state come as strings ahead of the usual message, format and
        /// property arguments.
        /// </summary>
        void Transition(string previousState, string newState, string message);
        void Transition(string previousState, string newState, string messageFormat, params object[] formatArguments);
        void Transition(string previousState, string newState, IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Transition(string previousState, string newState, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        void AddOutputConfiguration(LoggingOutputConfiguration configuration);
        void ClearOutputConfigurations();
        void RemoveOutputConfiguration(LoggingOutputConfiguration configuration);
    }
}
