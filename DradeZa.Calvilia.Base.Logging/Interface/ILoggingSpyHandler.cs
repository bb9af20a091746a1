/*
 * Declares the spy log, which records traffic in two directions as input and output messages. Each
 * handler has a name, a settable IsActive switch, its own output configurations and a lazily
 * created NLog logger. Of the handlers declared here, it is the only one whose entries can carry a
 * caller-given time stamp.
 */
using System;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Interface
{
    /// <summary>
    /// Spy logging: messages going into and out of the program, written only while IsActive.
    /// </summary>
    public interface ILoggingSpyHandler : IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        bool IsDisposed { get; }
        string Name { get; }
        /// <summary>
        /// IsActive has a setter, so callers can switch spy logging on and off while the handler
        /// lives.
        /// </summary>
        bool IsActive { get; set; }
        IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations { get; }
        string LogType { get; set; }
        Lazy<global::NLog.Logger> NLogger { get; }

        /// <summary>
        /// InputMessage and OutputMessage share eight overloads, covering every combination of
        /// three choices: plain message or composite format with arguments, with or without a
        /// DateTimeOffset, and with or without custom properties.
        /// </summary>
        void InputMessage(string message);
        /// <summary>
        /// A DateTimeOffset keeps the offset from UTC along with the time.
        /// </summary>
        void InputMessage(DateTimeOffset customTimestamp, string message);
        void InputMessage(string messageFormat, params object[] formatArguments);
        void InputMessage(DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments);
        void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        /// <summary>
        /// Where both appear, the custom properties come first, then the time stamp, then the
        /// message.
        /// </summary>
        void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string message);
        void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);
        void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments);

        void OutputMessage(string message);
        void OutputMessage(DateTimeOffset customTimestamp, string message);
        void OutputMessage(string messageFormat, params object[] formatArguments);
        void OutputMessage(DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments);
        void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string message);
        void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string message);
        void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments);
        void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments);

        void AddOutputConfiguration(LoggingOutputConfiguration configuration);
        void ClearOutputConfigurations();
        void RemoveOutputConfiguration(LoggingOutputConfiguration configuration);
    }
}
