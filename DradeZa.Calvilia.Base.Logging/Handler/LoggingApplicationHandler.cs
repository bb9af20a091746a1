namespace DradeZa.Calvilia.Base.Logging.Handler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;

    using DradeZa.Calvilia.Base.Logging.Interface;
    using DradeZa.Calvilia.Base.Logging.Model;
    using DradeZa.Calvilia.Base.Utility;

    /// <summary>
    /// This is a convenient class to build simple application logging onto <see cref="NLog">NLog</see> framework.
    /// </summary>
    public class LoggingApplicationHandler : ILoggingApplicationHandler, IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        /// <summary>
        /// This will be the 'LogTypeStrings' for every log messages(default 'Application').
        /// </summary>
        public const string DEFAULT_LOG_TYPE = "Application";

        /// <summary> Constant for Error Log Sub Type. </summary>
        public const string ERROR_LOG_SUB_TYPE = "Error";

        /// <summary> Constant for Fatal Log Sub Type. </summary>
        public const string FATAL_LOG_SUB_TYPE = "Fatal";

        /// <summary> Constant for Info Log Sub Type. </summary>
        public const string INFO_LOG_SUB_TYPE = "Info";

        /// <summary> Constant for Warn Log Sub Type. </summary>
        public const string WARN_LOG_SUB_TYPE = "Warn";

        /// <summary> The log levels allowed as minimum log level (upper case). </summary>
        private readonly string[] _allowedLogLevels = new string[] { INFO_LOG_SUB_TYPE.ToUpperInvariant(), WARN_LOG_SUB_TYPE.ToUpperInvariant(), ERROR_LOG_SUB_TYPE.ToUpperInvariant(), FATAL_LOG_SUB_TYPE.ToUpperInvariant() };

        /// <summary>
        /// The constructor creates this once per instance and nothing replaces it. Output
        /// configuration, the NLog logger and Dispose all go through it.
        /// </summary>
        private readonly NLoggerHandler _loggerHandler;

        /// <summary>
        /// This starts as DEFAULT_LOG_TYPE, and every constructor hands that initial value to the
        /// logger handler. Later values reach each event's properties and the read and export
        /// calls.
        /// </summary>
        private string _logType = DEFAULT_LOG_TYPE;

        /// <summary>
        /// This always holds one of NLog's names Info, Warn, Error or Fatal. The three flags below
        /// are derived from it in the MinLogSubType setter and must change together with it.
        /// </summary>
        private string _minLogSubType = INFO_LOG_SUB_TYPE;

        /// <summary> Is this log level is included.(log level >= the minimum level) </summary>
        private bool _isInfoAllowed = true;

        /// <summary> Is this log level is included.(log level >= the minimum level) </summary>
        private bool _isWarnAllowed = true;

        /// <summary>  Is this log level is included.(log level >= the minimum level) </summary>
        private bool _isErrorAllowed = true;

        /// <summary> value indicating if the current instance has been disposed. </summary>
        private int _disposedFlag = 0;

        /// <summary>
        /// Only the Name setter writes this field, so it is never blank once construction succeeds.
        /// </summary>
        private string _name;

        /// <summary>
        /// Gets a value indicating whether the resource has been released yet.
        /// </summary>
        public bool IsDisposed => this._disposedFlag != 0;

        /// <summary>
        /// Gets the name of the logger.
        /// </summary>
        /// <value>
        /// The name of the logger.
        /// </value>
        /// <exception cref="ArgumentNullException"> - set is called with <c>null</c>.</exception>
        /// <exception cref="ArgumentException"> - set is called with empty/whitespace.</exception>
        public string Name
        {
            get { return this._name; }
            private set
            {
                // Name has a private setter, so only the constructors assign it. While the
                // instance is being built the disposed flag is still 0, so the check cannot fail
                // there.
                Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(Name));
                // Whitespace-only names are rejected here. LogType is checked only for null or
                // empty.
                Guard.ArgumentNotNullOrWhiteSpace(value, nameof(this.Name));
                this._name = value;
            }
        }

        /// <summary> Gets the output configurations defined for the current logger. </summary>
        /// <value> The output configurations. </value>
        public IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations => this._loggerHandler.LoggingOutputConfigurationsSource;

        /// <summary> Gets the type of the log. </summary>
        /// <value> The type of the log. </value>
        public string LogType
        {
            get => this._logType;
            set
            {
                // LogType can change at any time before disposal. The new value applies to later
                // events, reads and exports.
                Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(LogType));
                Guard.ArgumentNotNullOrEmpty(value, nameof(value));
                this._logType = value;
            }
        }

        /// <summary> Gets the NLogger for giving modification opportunities over this instance. </summary>
        /// <value> The NLogger. </value>
        public Lazy<global::NLog.Logger> NLogger => this._loggerHandler.NLogger;

        /// <summary> Gets the minimum log level to log. </summary>
        /// <value> The minimum log level to log. </value>
        /// <exception cref="ArgumentNullException"> - set is called with <c>null</c>.</exception>
        /// <exception cref="ArgumentException"> - set is called with empty/whitespace.</exception>
        /// <exception cref="ArgumentOutOfRangeException"> - set is called with a value not included in the predefined loglevels.</exception>
        public string MinLogSubType
        {
            get => this._minLogSubType;
            set
            {
                Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(MinLogSubType));

                Guard.ArgumentNotNullOrEmpty(value, nameof(value));

                // The check ignores case and surrounding whitespace. The four upper-case names in
                // _allowedLogLevels are the whole accepted range.
                if (!this._allowedLogLevels.Contains(value.Trim().ToUpperInvariant()))
                {
                    throw new ArgumentOutOfRangeException(value, $" \"{value}\" is out of the range of allowed values.");
                }

                // This line runs only for the four names accepted above. Trace, Debug and Off can
                // therefore never become the minimum, even though NLog can parse them.
                var nLoggerLevel = global::NLog.LogLevel.FromString(value.Trim());
                // This stores NLog's own level name, so "warn" or "WARN" is kept as "Warn", the
                // same spelling as the sub type constants.
                this._minLogSubType = nLoggerLevel.Name;
                // Info is the lowest level the check above accepts, so Info passes only when Info
                // itself is the minimum. Setting "Warn" gives Info false, Warn true and Error
                // true. Setting "Fatal" turns all three flags off.
                this._isInfoAllowed = nLoggerLevel == global::NLog.LogLevel.Info;
                // NLog orders its levels Trace < Debug < Info < Warn < Error < Fatal, so Warn
                // passes when the minimum is Info or Warn.
                this._isWarnAllowed = nLoggerLevel <= global::NLog.LogLevel.Warn;
                // Error passes for every allowed minimum except Fatal. Fatal has no flag, so Fatal
                // messages are never filtered by this class.
                this._isErrorAllowed = nLoggerLevel <= global::NLog.LogLevel.Error;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingApplicationHandler"/> class.
        /// </summary>
        public LoggingApplicationHandler(string name)
            : this(name, new DirectoryInfo(LoggingOutputFlatFileConfiguration.DefaultLogFolder))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingApplicationHandler"/> class.
        /// </summary>
        /// <param name="directory">The directory to write messages into.</param>
        public LoggingApplicationHandler(string name, DirectoryInfo directory)
        {
            // The directory is checked before the name, so a null directory is reported first.
            Guard.ArgumentNotNull(directory, nameof(directory));

            // The name is assigned before the logger handler exists, so an invalid name throws
            // before any output is configured.
            this.Name = name;

            // The log type passed here is read once, while _logType still holds DEFAULT_LOG_TYPE.
            // A later assignment to LogType changes the properties on each event and the type used
            // for reading and exporting, but not this argument. Each call of the factory builds a
            // new name: "ApplicationLoggingHandler-" followed by a fresh GUID.
            this._loggerHandler = new NLoggerHandler(this.LogType, () => $"ApplicationLoggingHandler-{Guid.NewGuid()}", Enumerable.Empty<ITargetFactory>(), Enumerable.Empty<LoggingOutputConfiguration>());

            // FullName turns a relative directory into an absolute path against the working
            // directory at construction time. A later change of the working directory does not
            // move the files.
            this._loggerHandler.AddOutputConfiguration(new LoggingOutputRollingFlatFileConfiguration { LogDirectoryPath = directory.FullName });
            // The UDP network output is added with its default settings on every platform.
            this._loggerHandler.AddOutputConfiguration(new LoggingOutputUdpConfiguration());

            // On Windows the event log is the system output and the constructor ends here. Linux
            // gets syslog instead. Any other platform keeps only the rolling file and UDP outputs.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                this._loggerHandler.AddOutputConfiguration(new LoggingOutputWindowsEventLogConfiguration());
                // The early return means a Windows process never reaches the Linux check.
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                this._loggerHandler.AddOutputConfiguration(new LoggingOutputSyslogConfiguration());
            }
        }

        /// <summary> Initializes a new instance of the <see cref="LoggingApplicationHandler"/> class. </summary>
        /// <param name="name"> The name of the logger. </param>
        /// <param name="additionalTargetFactories"> A list of additional target factories to inject. This allows to write logging on external targets. </param>
        /// <param name="loggingConfiguration"> The logging configuration. </param>
        /// <exception cref="ArgumentException">
        /// Invalid logging configuration object.
        /// or
        /// Passed configuration is not valid.
        /// </exception>
        /// <exception cref="ArgumentException">Passed configuration is not valid.</exception>
        /// <exception cref="ArgumentNullException"> - set is called with <c>null</c>.</exception>
        /// <exception cref="ArgumentException"> - set is called with empty/whitespace.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The specified LogType is not valid!.</exception>
        public LoggingApplicationHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingHandlerConfiguration loggingConfiguration)
        {
            Guard.ArgumentNotNull(loggingConfiguration, nameof(loggingConfiguration));

            // Validation runs before Name or the handler are set, so an invalid configuration
            // throws before any logger is built.
            if (!loggingConfiguration.IsValid())
            {
                // If there is no usable message (a null list or only blank entries), a plain
                // ArgumentException is thrown. Otherwise the messages travel as an inner
                // exception.
                if (loggingConfiguration.validationErrorMessages == null || !loggingConfiguration.validationErrorMessages.Any(m => !string.IsNullOrWhiteSpace(m)))
                {
                    throw new ArgumentException("Passed configuration is not valid", nameof(loggingConfiguration));
                }

                // Non-empty messages are joined one per line, so two errors "a" and "b" become
                // "a\nb".
                var exception = new ArgumentException(string.Join("\n", loggingConfiguration.validationErrorMessages.Where(m => !string.IsNullOrEmpty(m))));
                throw new ArgumentException("Passed configuration is not valid", nameof(loggingConfiguration), exception);
            }

            this.Name = name;

            this._loggerHandler = new NLoggerHandler(this.LogType, () => $"ApplicationLoggingHandler-{Guid.NewGuid()}", additionalTargetFactories, Enumerable.Empty<LoggingOutputConfiguration>());

            // A null OutputConfigurations list counts as no outputs. Each configuration is added
            // one at a time after the handler is built.
            foreach (var configuration in loggingConfiguration.OutputConfigurations ?? Enumerable.Empty<LoggingOutputConfiguration>())
            {
                this._loggerHandler.AddOutputConfiguration(configuration);
            }

            // The minimum level is applied last, through the property setter, so its range check
            // runs after the outputs are added. A blank value keeps the Info default.
            if (!string.IsNullOrWhiteSpace(loggingConfiguration.MinLogSubType))
            {
                this.MinLogSubType = loggingConfiguration.MinLogSubType;
            }
        }

        /// <summary> Initializes a new instance of the <see cref="LoggingApplicationHandler"/> class. </summary>
        /// <param name="name"> The name of the logger. </param>
        /// <param name="additionalTargetFactories"> A list of additional target factories to inject. This allows to write logging on external targets. </param>
        /// <param name="loggingOutputConfigurations"> The logging output configrations array. </param>
        /// <exception cref="ArgumentException">
        /// Provided output configurations are not valid.
        /// or
        /// Provided output configurations are not valid.
        /// </exception>
        /// <exception cref="ArgumentNullException"> - set is called with <c>null</c>.</exception>
        /// <exception cref="ArgumentException"> - set is called with empty/whitespace.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The specified LogType is not valid!.</exception>
        public LoggingApplicationHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingOutputConfiguration[] loggingOutputConfigurations)
        {
            // A null or zero-length array is rejected before any element is examined.
            Guard.ArgumentNotNullOrEmpty(loggingOutputConfigurations, nameof(loggingOutputConfigurations));

            // Every element is validated, and all invalid ones are collected so their messages can
            // be reported together rather than stopping at the first.
            var invalidOutputConfigurations = Array.FindAll(loggingOutputConfigurations, (oneConfig) => !oneConfig.IsValid());
            if (invalidOutputConfigurations != null && invalidOutputConfigurations.Any())
            {
                // The messages of all invalid configurations are flattened into one text, one per
                // line, skipping null and empty entries.
                var errorMessage = string.Join("\n", invalidOutputConfigurations.SelectMany(c => c.validationErrorMessages).Where(m => !string.IsNullOrEmpty(m)));
                // If none of the invalid configurations supplied a message, a plain exception
                // without an inner exception is thrown.
                if (string.IsNullOrWhiteSpace(errorMessage.Trim()))
                {
                    throw new ArgumentException("Provided output configurations are not valid", nameof(loggingOutputConfigurations));
                }

                var exception = new ArgumentException(errorMessage);
                throw new ArgumentException("Provided output configurations are not valid", nameof(loggingOutputConfigurations), exception);
            }

            this.Name = name;

            // Here the array goes straight into the handler's constructor instead of through
            // AddOutputConfiguration. The minimum level stays at Info.
            this._loggerHandler = new NLoggerHandler(this.LogType, () => $"ApplicationLoggingHandler-{Guid.NewGuid()}", additionalTargetFactories, loggingOutputConfigurations);
        }

        /// <summary> Initializes a new instance of the <see cref="LoggingApplicationHandler"/> class. </summary>
        /// <param name="name"> The name of the logger. </param>
        /// <param name="loggingConfiguration"> The logging configuration. </param>
        /// <exception cref="ArgumentException">
        /// Invalid logging configuration object.
        /// or
        /// Passed configuration is not valid.
        /// </exception>
        /// <exception cref="ArgumentException">Passed configuration is not valid.</exception>
        /// <exception cref="ArgumentNullException"> - set is called with <c>null</c>.</exception>
        /// <exception cref="ArgumentException"> - set is called with empty/whitespace.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The specified LogType is not valid!.</exception>
        public LoggingApplicationHandler(string name, LoggingHandlerConfiguration loggingConfiguration)
            : this(name, Enumerable.Empty<ITargetFactory>(), loggingConfiguration)
        {
        }

        /// <summary> Initializes a new instance of the <see cref="LoggingApplicationHandler"/> class. </summary>
        /// <param name="name"> The name of the logger. </param>
        /// <param name="loggingOutputConfigurations"> The logging output configrations array. </param>
        /// <exception cref="ArgumentException">
        /// Provided output configurations are not valid.
        /// or
        /// Provided output configurations are not valid.
        /// </exception>
        /// <exception cref="ArgumentNullException"> - set is called with <c>null</c>.</exception>
        /// <exception cref="ArgumentException"> - set is called with empty/whitespace.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The specified LogType is not valid!.</exception>
        public LoggingApplicationHandler(string name, LoggingOutputConfiguration[] loggingOutputConfigurations)
            : this(name, Enumerable.Empty<ITargetFactory>(), loggingOutputConfigurations)
        {
        }

        /// <summary>
        /// Returns a <see cref="Stream"/> containing the log files configured in each configured output target.
        /// </summary>
        /// <returns>A <see cref="Stream"/> containing the log output of the associated logger.</returns>
        /// <exception cref="ObjectDisposedException">
        /// The current instance has already been disposed.
        /// </exception>
        public Stream ExportLogs()
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(this.ExportLogs));

            // Export passes the output configurations and the current LogType. Name is not passed.
            return LogReaderHandler.ExportLogs(this.LoggingOutputConfigurations, this.LogType);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="message"> The error message. </param>
        public void Error(string message)
        {
            // A call with a single string argument binds to this overload rather than the params
            // one, because C# prefers the unexpanded form. The message is not checked for null or
            // empty here, unlike in the format overloads.
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            // The disposed check runs before the level filter, so a disposed instance throws even
            // for a message that would be filtered out.
            if (!this._isErrorAllowed)
            {
                return;
            }

            // Reading NLogger.Value creates the logger on first use. The event's LoggerName is set
            // explicitly to the name of the logger that writes it.
            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = message, LoggerName = this.NLogger.Value.Name };
            // The sub type property must match the event's level. Keep the constant and the NLog
            // level paired in every overload.
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Error(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            // Arguments are guarded before the level filter, so an empty format throws even when
            // Error is filtered out.
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isErrorAllowed)
            {
                return;
            }

            // Parameters carries the format arguments, and NLog renders them into the message when
            // it formats the event.
            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="exception"> The exception to log. </param>
        public void Error(Exception exception)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            // The exception is required here because its Message becomes the event text.
            Guard.ArgumentNotNull(exception, nameof(exception));

            if (!this._isErrorAllowed)
            {
                return;
            }

            // The exception's own message is the log text, and the exception itself is attached so
            // outputs can render its details.
            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = exception.Message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="message"> The error message. </param>
        public void Error(Exception exception, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);

            if (!this._isErrorAllowed)
            {
                return;
            }

            // The exception is attached as given, without a null check, and the text comes from
            // the message argument.
            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Error(Exception exception, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isErrorAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = messageFormat, Parameters = formatArguments, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The error message. </param>
        public void Error(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);

            if (!this._isErrorAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);
            // Custom properties are added after the mandatory name, log type and sub type
            // properties.
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Error(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isErrorAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        public void Error(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            Guard.ArgumentNotNull(exception, nameof(exception));

            if (!this._isErrorAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = exception.Message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The error message. </param>
        public void Error(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);

            if (!this._isErrorAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Error(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), ERROR_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isErrorAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Error, Message = messageFormat, Parameters = formatArguments, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, ERROR_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="message"> The error message. </param>
        public void Fatal(string message)
        {
            // Fatal overloads have no level check. Every Fatal call on an instance that is not
            // disposed reaches NLog, whatever MinLogSubType holds.
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Fatal(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);
            // Only the format overloads reject a null or empty text. The plain message overloads
            // pass it through.
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="exception"> The exception to log. </param>
        public void Fatal(Exception exception)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);
            Guard.ArgumentNotNull(exception, nameof(exception));

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = exception.Message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="message"> The error message. </param>
        public void Fatal(Exception exception, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Fatal(Exception exception, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = messageFormat, Parameters = formatArguments, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The error message. </param>
        public void Fatal(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Fatal(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        public void Fatal(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);
            Guard.ArgumentNotNull(exception, nameof(exception));

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = exception.Message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The error message. </param>
        public void Fatal(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs a fatal error. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Fatal(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), FATAL_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Fatal, Message = messageFormat, Parameters = formatArguments, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, FATAL_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an info. </summary>
        /// <param name="message"> The info message. </param>
        public void Info(string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), INFO_LOG_SUB_TYPE);

            // Info passes only while MinLogSubType is Info.
            if (!this._isInfoAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Info, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, INFO_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an info. </summary>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Info(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), INFO_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isInfoAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Info, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, INFO_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an info. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The info message. </param>
        public void Info(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), INFO_LOG_SUB_TYPE);

            if (!this._isInfoAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Info, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, INFO_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an info. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Info(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), INFO_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isInfoAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Info, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, INFO_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="message"> The warning message. </param>
        public void Warn(string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            // Warn passes while MinLogSubType is Info or Warn.
            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Warn(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="exception"> The exception to log. </param>
        public void Warn(Exception exception)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            Guard.ArgumentNotNull(exception, nameof(exception));

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = exception.Message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="message"> The warning message. </param>
        public void Warn(Exception exception, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Warn(Exception exception, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = messageFormat, Parameters = formatArguments, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The warning message. </param>
        public void Warn(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = message, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Warn(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = messageFormat, Parameters = formatArguments, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        public void Warn(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            Guard.ArgumentNotNull(exception, nameof(exception));

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = exception.Message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="message"> The warning message. </param>
        public void Warn(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = message, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary> Logs an warning. </summary>
        /// <param name="exception"> The exception to log. </param>
        /// <param name="customProperties"> A set of custom properties to populate the logging output. </param>
        /// <param name="messageFormat"> A message format to log. </param>
        /// <param name="formatArguments"> Optional format arguments. </param>
        public void Warn(Exception exception, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), WARN_LOG_SUB_TYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            if (!this._isWarnAllowed)
            {
                return;
            }

            var eventInfo = new global::NLog.LogEventInfo { Level = global::NLog.LogLevel.Warn, Message = messageFormat, Parameters = formatArguments, Exception = exception, LoggerName = this.NLogger.Value.Name };
            eventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, WARN_LOG_SUB_TYPE);
            eventInfo.AddAllCustomProperties(customProperties);

            this.NLogger.Value.Log(eventInfo);
        }

        /// <summary>
        /// Gets a specific number of the latest log messages, oldest first.
        /// </summary>
        /// <param name="maxCount">
        /// The maximum number of log messages allowed to be returned.
        /// </param>
        /// <returns>An <see cref="IEnumerable{LoggingMessage}"/> containing the resulting log messages going from the oldest to the latest message.</returns>
        public IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount)
        {
            // The current Name and LogType are passed on each call, so the reader is asked for
            // entries under the values held at read time.
            Guard.ArgumentNotNegativeValue(maxCount, nameof(maxCount));

            return LogReaderHandler.FindLatestLogs(this.LoggingOutputConfigurations, this.Name, this.LogType, maxCount);
        }

        /// <summary>
        /// Gets all messages in the current logger between the specified <paramref name="fromExclusive"/> and <paramref name="toInclusive"/>.
        /// </summary>
        /// <param name="fromExclusive">
        /// The low end of the timestamps of the log messages to return. The log messages cutoff value will be excluded from the returned messages.
        /// </param>
        /// <param name="toInclusive">
        /// The high end of the timestamps of the log messages to return. The log messages cutoff value will be included in the returned messages.
        /// </param>
        /// <returns>An <see cref="IEnumerable{LoggingMessage}"/> containing the resulting log messages going from the oldest to the latest message.</returns>
        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(this.FindLogEntriesByTimeStamp));

            // Equal bounds are accepted. Only a start after the end is rejected, and the error is
            // reported against toInclusive.
            if (fromExclusive > toInclusive)
            {
                throw new ArgumentException("End date for the log period may not be anterior to the period start date.", nameof(toInclusive));
            }

            return LogReaderHandler.ReadLogsByTimeStamp(this.LoggingOutputConfigurations, this.Name, this.LogType, fromExclusive, toInclusive);
        }

        /// <summary>
        /// Gets all log entries for the current logger.
        /// From the oldest to the latest.
        /// </summary>
        /// <returns>An <see cref="IEnumerable{LoggingMessage}"/> containing the resulting log messages going from the oldest to the latest message.</returns>
        public IEnumerable<LoggingMessage> GetAllLogEntries()
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(this.GetAllLogEntries));

            // The current Name and LogType are passed on each call. Changing LogType between
            // writing and reading changes what is asked for.
            return LogReaderHandler.ReadAllLogs(this.LoggingOutputConfigurations, this.Name, this.LogType);
        }

        /// <summary> Adds a logging output configuration. </summary>
        /// <param name="configuration"> The configuration to add. </param>
        /// <exception cref="ObjectDisposedException">The current instance has already been disposed.</exception>
        /// <exception cref="ArgumentNullException"> The configuration is <c>null</c> </exception>
        public void AddOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(this.AddOutputConfiguration));
            // A null configuration is rejected here before the handler sees it.
            Guard.ArgumentNotNull(configuration, nameof(configuration));

            this._loggerHandler.AddOutputConfiguration(configuration);
        }

        /// <summary> Clears the existing Logging Output Configurations. </summary>
        /// <exception cref="ObjectDisposedException">The current instance has already been disposed.</exception>
        public void ClearOutputConfigurations()
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(this.ClearOutputConfigurations));

            // Clearing leaves this instance usable. Later log calls still pass the level filter,
            // but the outputs they reach are whatever the handler then holds.
            this._loggerHandler.ClearOutputConfigurations();
        }

        /// <summary> Removes a logging output configuration. </summary>
        /// <param name="configuration"> The configuration to remove. </param>
        /// <exception cref="ObjectDisposedException">The current instance has already been disposed.</exception>
        /// <exception cref="ArgumentNullException"> The configuration is <c>null</c> </exception>
        public void RemoveOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingApplicationHandler), nameof(this.RemoveOutputConfiguration));
            // A null configuration is rejected here before the handler sees it.
            Guard.ArgumentNotNull(configuration, nameof(configuration));

            this._loggerHandler.RemoveOutputConfiguration(configuration);
        }

        /// <summary>
        /// Releases the resources used by the <see cref="LoggingApplicationHandler"/>.
        /// </summary>
        public void Dispose()
        {
            // The class has no finalizer of its own. Suppressing finalization matters only for a
            // derived type that adds one.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="LoggingApplicationHandler" /> and optionally releases
        /// the managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> if both managed and unmanaged resources should be released;
        /// <c>false</c> if only unmanaged resources should be released.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag moves from 0 to 1 atomically, so only the first of several calls, even
            // concurrent ones, goes on to release anything. Later calls return with no effect.
            // From here on IsDisposed is true, and every Fence check in this class throws.
            if (Interlocked.CompareExchange(ref this._disposedFlag, 1, 0) != 0)
            {
                return;
            }

            // Only an explicit Dispose removes the NLog configuration. With disposing false
            // nothing is released.
            if (disposing)
            {
                this._loggerHandler.RemoveConfiguration();
            }
        }
    }
}
