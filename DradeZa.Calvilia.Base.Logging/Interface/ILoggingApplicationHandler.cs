/*
 * Declares the application log. Each handler has a name, its own output configurations, a settable
 * log type and minimum subtype, and a lazily created NLog logger, besides the query and export
 * contracts it inherits. ILoggingManager hands out two such handlers: a default one and one for
 * the framework.
 */
using System;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Interface
{
    /// <summary>
    /// Application logging: Info, Warn, Error and Fatal entries.
    /// </summary>
    public interface ILoggingApplicationHandler : IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        /// <summary>
        /// The handler is IDisposable and may be shared through ILoggingManager, so a holder can
        /// check this before use.
        /// </summary>
        bool IsDisposed { get; }
        string Name { get; }
        IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations { get; }
        string LogType { get; set; }
        /// <summary>
        /// Lazy&lt;T&gt; builds the NLog logger on the first read of Value, so a handler can exist
        /// before any logger does.
        /// </summary>
        Lazy<global::NLog.Logger> NLogger { get; }
        string MinLogSubType { get; set; }

        /// <summary>
        /// Error, Fatal and Warn share one set of ten overloads: a plain message or a composite
        /// format such as "{0}.{1}" with arguments, each optionally preceded by an exception, by
        /// custom properties or by both, plus two forms that log an exception alone or an exception
        /// with properties alone.
        /// </summary>
        void Error(string message);
        void Error(string messageFormat, params object[] formatArguments);
        void Error(Exception exception);
        void Error(Exception exception, string message);
        void Error(Exception exception, string messageFormat, params object[] formatArguments);
        /// <summary>
        /// Custom properties are name/value string pairs; ConfigurationSettingsProfileHandler
        /// builds such a list, holding schemaName and settingsProfileName, for its trace calls.
        /// </summary>
        void Error(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Error(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);
        void Error(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties);
        void Error(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Error(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        /// <summary>
        /// Fatal mirrors Error overload for overload.
        /// </summary>
        void Fatal(string message);
        void Fatal(string messageFormat, params object[] formatArguments);
        void Fatal(Exception exception);
        void Fatal(Exception exception, string message);
        void Fatal(Exception exception, string messageFormat, params object[] formatArguments);
        void Fatal(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Fatal(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);
        void Fatal(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties);
        void Fatal(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Fatal(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        /// <summary>
        /// Info has only four overloads and none takes an exception: a message or a format, each
        /// with or without custom properties.
        /// </summary>
        void Info(string message);
        void Info(string messageFormat, params object[] formatArguments);
        void Info(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Info(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        /// <summary>
        /// Warn mirrors Error, exception overloads included.
        /// </summary>
        void Warn(string message);
        void Warn(string messageFormat, params object[] formatArguments);
        void Warn(Exception exception);
        void Warn(Exception exception, string message);
        void Warn(Exception exception, string messageFormat, params object[] formatArguments);
        void Warn(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Warn(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);
        void Warn(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties);
        void Warn(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void Warn(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);

        /// <summary>
        /// Output configurations can be added, removed one at a time or cleared;
        /// LoggingOutputConfigurations exposes the current set.
        /// </summary>
        void AddOutputConfiguration(LoggingOutputConfiguration configuration);
        void ClearOutputConfigurations();
        void RemoveOutputConfiguration(LoggingOutputConfiguration configuration);
    }
}
