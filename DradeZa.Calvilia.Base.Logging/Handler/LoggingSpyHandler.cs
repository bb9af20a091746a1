/*
 * Records an integration's input and output messages as NLog events and reads them back or exports
 * them through a reader that works over the same output configurations. Each non-chaining
 * constructor validates its arguments, sets Name, then creates one NLoggerHandler that owns the
 * logger and its outputs, and feeds output configurations into it. Every logging overload checks
 * disposal, returns quietly while IsActive is false, and otherwise builds an Info-level
 * LogEventInfo tagged with Name, LogType and an input or output subtype. Queries and export hand
 * LoggingOutputConfigurations and LogType to LogReaderHandler. Dispose flips a shared flag once
 * and removes the NLog configuration.
 */
namespace DradeZa.Calvilia.Base.Logging.Handler
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using global::NLog;
    using DradeZa.Calvilia.Base.Logging.Interface;
    using DradeZa.Calvilia.Base.Logging.Model;
    using DradeZa.Calvilia.Base.Utility;

    /// <summary>
    /// Logging implementation used by spy clients.
    /// </summary>
    public class LoggingSpyHandler : ILoggingSpyHandler, IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        /// <summary>
        /// Default type of the logged messages. Intended to be used when no custom client type is specified.
        /// </summary>
        public const string DEFAULT_LOG_TYPE = "Spy";

        /// <summary>
        /// Log subtype for any input integration message.
        /// </summary>
        /// <remarks>
        /// Input messages are any recorded message received by an integration, whatever is its sender, type or content.
        /// </remarks>
        public const string INPUT_MESSAGE_LOG_SUBTYPE = "InputMessage";

        /// <summary>
        /// Log subtype for any output integration message.
        /// </summary>
        /// <remarks>
        /// Output messages are any recorded message sent by an integration, whatever is its target, type or content.
        /// </remarks>
        public const string OUTPUT_MESSAGE_LOG_SUBTYPE = "OutputMessage";

        /// <summary>
        /// Flag for dispose pattern.
        /// </summary>
        private int _disposedFlag;

        /// <summary>
        /// Assigned once in each constructor that does not chain. Every logging, configuration,
        /// query and disposal path reaches NLog through this object, so it must exist before any
        /// public member is used.
        /// </summary>
        private readonly NLoggerHandler _loggerHandler;

        /// <summary>
        /// Was the instance disposed?
        /// </summary>
        public bool IsDisposed => this._disposedFlag != 0;

        #region ILoggingInformationSource implementation

        /// <summary>
        /// Written only through the private Name setter, which only the constructors call, so it
        /// holds the validated name for the whole lifetime of the instance.
        /// </summary>
        private string _name;

        /// <inheritdoc />
        public string Name
        {
            get => this._name;
            private set
            {
                // The setter runs only during construction, when _disposedFlag is still 0, so this
                // check is reached before any disposal can have happened.
                Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(Name));
                // Whitespace-only names such as "   " are rejected along with null and empty ones,
                // because Name is written into every event and passed to every query.
                Guard.ArgumentNotNullOrWhiteSpace(value, nameof(Name));
                this._name = value;
            }
        }

        /// <summary>
        /// Starts true, so a new handler logs at once. Setting it to false makes every InputMessage
        /// and OutputMessage overload return without logging, while the queries and export keep
        /// working.
        /// </summary>
        private bool _isActive = true;

        /// <inheritdoc />
        public bool IsActive
        {
            get => this._isActive;
            set
            {
                // Only the setter is guarded; reading IsActive after disposal is still allowed.
                Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(IsActive));
                this._isActive = value;
            }
        }

        #endregion

        /// <inheritdoc />
        public IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations => this._loggerHandler.LoggingOutputConfigurationsSource;

        /// <summary>
        /// Starts as DEFAULT_LOG_TYPE. The constructors pass LogType to NLoggerHandler before any
        /// caller can set it, so NLoggerHandler always receives "Spy". A later change only affects
        /// how new events are tagged and which type the queries and export filter on.
        /// </summary>
        private string _logType = DEFAULT_LOG_TYPE;

        /// <inheritdoc />
        public string LogType
        {
            get => this._logType;
            set
            {
                Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(LogType));
                Guard.ArgumentNotNullOrEmpty(value, nameof(value));
                this._logType = value;
            }
        }

        /// <summary>
        /// The internal logger instance for the handler.
        /// </summary>
        /// <remarks>
        /// As per NLog documentation it is recommended to share a single Logger instance for an entire instance, taking support from the lazy loading feature <see cref="Lazy{T}"/>.
        /// </remarks>
        public Lazy<Logger> NLogger => this._loggerHandler.NLogger;

        /// <summary>
        /// Creates a new logging handler instance with default configuration.
        /// </summary>
        /// <param name="name">A unique name for the integration</param>
        public LoggingSpyHandler(string name)
            : this(name, new DirectoryInfo(LoggingOutputFlatFileConfiguration.DefaultLogFolder))
        {
        }

        /// <summary>
        /// Creates a new logging handler instance with default configuration but calling for an alternative output directory.
        /// </summary>
        /// <param name="name">A unique name for the integration</param>
        /// <param name="directory">The directory where the integration shall produce its logs</param>
        public LoggingSpyHandler(string name, DirectoryInfo directory)
        {
            // Null is checked before Name is set, so a null directory fails first even when the
            // name is also invalid.
            Guard.ArgumentNotNull(directory, nameof(directory));

            // Name is set before the logger handler is created, so an invalid name throws before
            // any NLog state is built.
            this.Name = name;
            // Starts with no extra target factories and no outputs; the two outputs are added
            // below. The lambda yields "SpyLoggingHandler-" plus a new Guid with invariant
            // formatting each time it is invoked, so two handlers with the same Name still get
            // distinct logger names.
            this._loggerHandler = new NLoggerHandler(LogType, () => FormattableString.Invariant($"SpyLoggingHandler-{Guid.NewGuid()}"), Enumerable.Empty<ITargetFactory>(), Enumerable.Empty<LoggingOutputConfiguration>());

            // FullName gives an absolute path, so a relative DirectoryInfo is resolved against the
            // current directory at construction time, not when logs are written.
            this._loggerHandler.AddOutputConfiguration(
                new LoggingOutputFlatFileConfiguration
                {
                    LogDirectoryPath = directory.FullName
                });

            // A UDP output with default settings is always added, so this constructor and the
            // name-only one write to both a flat file and UDP.
            this._loggerHandler.AddOutputConfiguration(new LoggingOutputUdpConfiguration());
        }

        /// <summary>
        /// Creates a new logging handler instance with additional log Target factories and some hmi integration specific configuration.
        /// </summary>
        /// <param name="name">A unique name for the integration</param>
        /// <param name="additionalTargetFactories">An optional list of additional <see cref="ITargetFactory" /> instances</param>
        /// <param name="loggingConfiguration">An integration specific configuration <see cref="LoggingHandlerConfiguration" /></param>
        public LoggingSpyHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingHandlerConfiguration loggingConfiguration)
        {
            // A null configuration is rejected before IsValid is called on it.
            Guard.ArgumentNotNull(loggingConfiguration, nameof(loggingConfiguration));

            // An invalid configuration throws at once, before Name is set or any logger is built,
            // so a failed construction leaves no NLog configuration behind.
            if (!loggingConfiguration.IsValid())
            {
                var validationMessages = loggingConfiguration.validationErrorMessages;
                // With no messages, or only blank ones, there is nothing useful to report, so a
                // plain ArgumentException without an inner exception is thrown.
                if (validationMessages is null || !validationMessages.Any(m => !string.IsNullOrWhiteSpace(m)))
                {
                    throw new ArgumentException("Passed configuration is not valid", nameof(loggingConfiguration));
                }

                // The non-empty messages are joined with "\n" into an inner exception. For
                // example, messages "bad path", null and "" give the inner message "bad path".
                var innerException = new ArgumentException(
                    string.Join("\n", loggingConfiguration.validationErrorMessages.Where(m => !string.IsNullOrEmpty(m))));
                throw new ArgumentException("Passed configuration is not valid", nameof(loggingConfiguration), innerException);
            }

            this.Name = name;
            // additionalTargetFactories is passed through unchecked. The outputs are added one by
            // one below instead of being passed here.
            this._loggerHandler = new NLoggerHandler(LogType, () => FormattableString.Invariant($"SpyLoggingHandler-{Guid.NewGuid()}"), additionalTargetFactories, Enumerable.Empty<LoggingOutputConfiguration>());

            // A null OutputConfigurations is treated as empty, so a valid configuration with no
            // outputs yields a handler with no outputs until AddOutputConfiguration is called.
            foreach (var config in loggingConfiguration.OutputConfigurations ?? Enumerable.Empty<LoggingOutputConfiguration>())
            {
                this._loggerHandler.AddOutputConfiguration(config);
            }
        }

        /// <summary>
        /// Creates a new logging handler instance with additional log Target factories and passed set of output configurations.
        /// </summary>
        /// <param name="name">A unique name for the integration</param>
        /// <param name="additionalTargetFactories">An optional list of additional <see cref="ITargetFactory" /> instances</param>
        /// <param name="loggingOutputConfigurations">A list of <see cref="LoggingOutputConfiguration" /> (use the provided out-of-the-box default for flat files <see cref="DefaultFlatFileLoggingConfiguration" /> for example)</param>
        public LoggingSpyHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingOutputConfiguration[] loggingOutputConfigurations)
        {
            // Rejects a null array and an empty one, so at least one output is always supplied
            // here.
            Guard.ArgumentNotNullOrEmpty(loggingOutputConfigurations, nameof(loggingOutputConfigurations));

            // Collects every configuration whose IsValid returns false, so all their messages can
            // be reported together instead of stopping at the first.
            var invalidConfigurations = Array.FindAll(loggingOutputConfigurations, oneConfig => !oneConfig.IsValid());
            if (invalidConfigurations?.Any() == true)
            {
                // Flattens the messages of every invalid configuration, drops null and empty ones,
                // and joins them with newlines. Configurations reporting "a" and then "b" and ""
                // give "a\nb".
                var errorMessage = string.Join("\n", invalidConfigurations.SelectMany(c => c.validationErrorMessages).Where(m => !string.IsNullOrEmpty(m)));

                // When nothing printable remains, a plain exception without an inner one is
                // thrown, as in the LoggingHandlerConfiguration constructor.
                if (string.IsNullOrWhiteSpace(errorMessage.Trim()))
                {
                    throw new ArgumentException("Provided output configurations are not valid", nameof(loggingOutputConfigurations));
                }

                var innerException = new ArgumentException(errorMessage);
                throw new ArgumentException("Provided output configurations are not valid", nameof(loggingOutputConfigurations), innerException);
            }

            this.Name = name;
            // Unlike the LoggingHandlerConfiguration constructor, the validated array is passed
            // straight in as the initial outputs rather than added one at a time.
            this._loggerHandler = new NLoggerHandler(LogType, () => FormattableString.Invariant($"SpyLoggingHandler-{Guid.NewGuid()}"), additionalTargetFactories, loggingOutputConfigurations);
        }

        /// <summary>
        /// Creates a new logging handler instance with integration specific configuration.
        /// </summary>
        /// <param name="name">A unique name for the integration</param>
        /// <param name="loggingConfiguration">An integration specific configuration <see cref="LoggingHandlerConfiguration" /></param>
        public LoggingSpyHandler(string name, LoggingHandlerConfiguration loggingConfiguration)
            : this(name, Enumerable.Empty<ITargetFactory>(), loggingConfiguration)
        {
        }

        /// <summary>
        /// Creates a new logging handler instance with passed set of output configurations.
        /// </summary>
        /// <param name="name">A unique name for the integration</param>
        /// <param name="loggingOutputConfigurations">A list of <see cref="LoggingOutputConfiguration" /> (use the provided out-of-the-box default for flat files <see cref="DefaultFlatFileLoggingConfiguration" /> for example)</param>
        public LoggingSpyHandler(string name, LoggingOutputConfiguration[] loggingOutputConfigurations)
            : this(name, Enumerable.Empty<ITargetFactory>(), loggingOutputConfigurations)
        {
        }

        #region IMessageLoggingSpyHandler

        /// <inheritdoc />
        public void InputMessage(string message)
        {
            // The subtype constant is passed as the member name, so the disposal check names the
            // kind of message being logged.
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // Reading NLogger.Value creates the logger through Lazy on first use, so the first
                // logged message is where that cost is paid.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name
                };

                // Name, the current LogType and the input subtype are attached to every event; the
                // queries pass the same Name and LogType to LogReaderHandler.
                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(DateTimeOffset customTimestamp, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // Same as the plain overload but with a caller-supplied timestamp in place of the
                // time NLog would assign.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // The format is checked only after the IsActive test, so an inactive handler
                // accepts a null or empty format without error.
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                // The format and its arguments are stored separately in Message and Parameters
                // instead of being formatted here.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // As in the other format overloads, this check runs only while the handler is
                // active.
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // Builds the same event as the plain overload; the caller's properties are added
                // after the mandatory ones below.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                // Added after the mandatory properties, so the tags that readers use are always
                // set first, whatever the caller passes.
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                // Same ordering as the other custom-property overloads: mandatory tags first, then
                // the caller's pairs.
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // The format is validated before the event is built, but only while active, as in
                // the other format overloads.
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void InputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), INPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // Combines custom properties, a custom timestamp and deferred formatting; the
                // format check again applies only while active.
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, INPUT_MESSAGE_LOG_SUBTYPE);
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(string message)
        {
            // The output overloads mirror the input ones one for one; only the subtype written to
            // the event and passed to the disposal check differs.
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name
                };

                // The output subtype is what tells these entries apart from input entries with the
                // same Name and LogType.
                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(DateTimeOffset customTimestamp, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // LocalDateTime conversion works the same as in the input overloads.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // A null or empty format is accepted silently while the handler is inactive.
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // The caller's properties are added after the mandatory tags, as in the input
                // overloads.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string message)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // Both the custom timestamp and the custom properties are applied.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = message,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                // Validated only while active, as in every format overload.
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        /// <inheritdoc />
        public void OutputMessage(IEnumerable<KeyValuePair<string, string>> customProperties, DateTimeOffset customTimestamp, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), OUTPUT_MESSAGE_LOG_SUBTYPE);
            if (this.IsActive)
            {
                Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

                // The most complete output form: deferred formatting, a local-time timestamp,
                // mandatory tags, then the caller's properties.
                var logEvent = new LogEventInfo
                {
                    Level = LogLevel.Info,
                    Message = messageFormat,
                    Parameters = formatArguments,
                    LoggerName = this.NLogger.Value.Name,
                    TimeStamp = customTimestamp.LocalDateTime
                };

                logEvent.AddMandatoryCustomProperties(this.Name, LogType, OUTPUT_MESSAGE_LOG_SUBTYPE);
                logEvent.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEvent);
            }
        }

        #endregion

        #region IQueryableLogStorage

        /// <inheritdoc />
        public IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(FindLatestLogEntries));
            // Negative counts are rejected; zero passes this check and goes to the reader
            // unchanged.
            Guard.ArgumentNotNegativeValue(maxCount, nameof(maxCount));

            // The current configurations, Name and LogType are read at call time, so outputs added
            // or removed later, or a changed LogType, affect what is found.
            return LogReaderHandler.FindLatestLogs(LoggingOutputConfigurations, Name, LogType, maxCount);
        }

        /// <inheritdoc />
        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(FindLogEntriesByTimeStamp));

            // Only a start later than the end is rejected; equal dates pass this check and go to
            // the reader.
            if (fromExclusive > toInclusive)
            {
                throw new ArgumentException("End date for the log period may not be anterior to the period start date.", nameof(toInclusive));
            }

            // The bounds go through unchanged, exclusive at the start and inclusive at the end, as
            // the parameter names state.
            return LogReaderHandler.ReadLogsByTimeStamp(LoggingOutputConfigurations, Name, LogType, fromExclusive, toInclusive);
        }

        /// <inheritdoc />
        public IEnumerable<LoggingMessage> GetAllLogEntries()
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(GetAllLogEntries));

            // Reads with the same Name and LogType filter that the other queries use.
            return LogReaderHandler.ReadAllLogs(LoggingOutputConfigurations, Name, LogType);
        }

        #endregion

        #region IExportableLogStorage

        /// <inheritdoc />
        public Stream ExportLogs()
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(ExportLogs));

            // Unlike the queries, export passes only the configurations and LogType, not Name.
            return LogReaderHandler.ExportLogs(this.LoggingOutputConfigurations, this.LogType);
        }

        #endregion

        /// <inheritdoc />
        public void AddOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(AddOutputConfiguration));
            // Null is rejected here before the call is forwarded.
            Guard.ArgumentNotNull(configuration, nameof(configuration));

            // Forwarded as is; messages logged later go through whatever outputs NLoggerHandler
            // then holds, and the queries read the updated LoggingOutputConfigurations.
            this._loggerHandler.AddOutputConfiguration(configuration);
        }

        /// <inheritdoc />
        public void ClearOutputConfigurations()
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(ClearOutputConfigurations));
            // Leaves the handler with no outputs, which also empties the set of configurations the
            // queries and export use.
            this._loggerHandler.ClearOutputConfigurations();
        }

        /// <inheritdoc />
        public void RemoveOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            Fence.CheckCallerNotDisposed(this.IsDisposed, nameof(LoggingSpyHandler), nameof(RemoveOutputConfiguration));
            Guard.ArgumentNotNull(configuration, nameof(configuration));
            // Null is checked here; what happens with a configuration that was never added is up
            // to NLoggerHandler.
            this._loggerHandler.RemoveOutputConfiguration(configuration);
        }

        #region IDisposable Support

        /// <inheritdoc />
        public void Dispose()
        {
            // Calls the disposing path, then stops any finalization, following the standard
            // dispose pattern.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Private disposing method that trigger NLog configuration removal.
        /// </summary>
        /// <param name="disposing">A flag that indicates whether the disposing has been explicitly asked (true) or if it's called by the GC (false)</param>
        protected virtual void Dispose(bool disposing)
        {
            // Atomically changes the flag from 0 to 1. Only the first caller continues; repeated
            // or concurrent calls return here, so the cleanup runs at most once.
            if (Interlocked.CompareExchange(ref this._disposedFlag, 1, 0) != 0)
            {
                return;
            }

            // The flag is set on both paths, but the NLog configuration is removed only when
            // disposal was asked for explicitly.
            if (disposing)
            {
                // Removes the NLog configuration held by the logger handler; after this, members
                // that pass IsDisposed to Fence see true.
                this._loggerHandler.RemoveConfiguration();
            }
        }

        #endregion
    }
}
