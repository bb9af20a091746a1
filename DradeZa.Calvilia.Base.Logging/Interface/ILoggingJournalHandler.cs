/*
 * Declares the journal log, which records two kinds of entries: user actions and remote command
 * actions. Each handler has a name, its own output configurations and a lazily created NLog
 * logger. Unlike the application handler, it has no exception overloads and no minimum subtype.
 */
using System;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Interface
{
    /// <summary>
    /// Journal logging: user actions and remote command actions.
    /// </summary>
    public interface ILoggingJournalHandler : IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        bool IsDisposed { get; }
        string Name { get; }
        IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations { get; }
        string LogType { get; set; }
        Lazy<global::NLog.Logger> NLogger { get; }

        /// <summary>
        /// Each kind has four overloads: a message or a composite format with arguments, each with
        /// or without name/value custom properties.
        /// </summary>
        void RemoteCommandAction(string message);
        void RemoteCommandAction(string messageFormat, params object[] formatArguments);
        void RemoteCommandAction(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void RemoteCommandAction(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        void UserAction(string message);
        void UserAction(string messageFormat, params object[] formatArguments);
        void UserAction(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void UserAction(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        /// <summary>
        /// Output configurations are managed the same way as in the other log handlers.
        /// </summary>
        void AddOutputConfiguration(LoggingOutputConfiguration configuration);
        void ClearOutputConfigurations();
        void RemoveOutputConfiguration(LoggingOutputConfiguration configuration);
    }
}
