namespace DradeZa.Calvilia.Base.Logging.Handler {
    #region
    using Interface;
    using global::NLog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using Model;
    using Utility;
    #endregion

    /// <summary>
    /// Logging Handler for journal logging
    /// </summary>
    public class LoggingJournalHandler : ILoggingJournalHandler {
        #region Constant Fields
        /// <summary>
        /// The string that defines a default log type for a <see cref="LoggingJournalHandler" />.
        /// </summary>
        public const string DEFAULT_LOG_TYPE = "Journal";

        /// <summary>
        /// The string that defines a remote command action.
        /// </summary>
        public const string REMOTE_COMMAND_ACTION_LOG_SUBTYPE = "RemoteCommandAction";

        /// <summary>
        /// The string that defines a user action.
        /// </summary>
        public const string USER_ACTION_LOG_SUBTYPE = "UserAction";
        #endregion

        #region Instance Fields
        /// <summary>
        /// Handler for NLog <see cref="Logger" />.
        /// </summary>
        private readonly NLoggerHandler _loggerHandler;

        /// <summary>
        /// The disposed flag.
        /// </summary>
        private int _disposedFlag;

        /// <summary>
        /// The name of the journal managed by this <see cref="LoggingJournalHandler" />.
        /// </summary>
        private string _name;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingJournalHandler" /> class.
        /// </summary>
        /// <param name="name"><see cref="string" /> that defines the name of the journal logger.</param>
        public LoggingJournalHandler(String name)
            : this(name, new DirectoryInfo(LoggingOutputFlatFileConfiguration.DefaultLogFolder)) {
        }

        /// <summary>
        /// The _ log type
        /// </summary>
        private string _logType = DEFAULT_LOG_TYPE;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingJournalHandler"/> class.
        /// </summary>
        /// <param name="name"><see cref="string"/> that specified the name of the current sub journal managed by the NLog logger.</param>
        /// <param name="directory"><see cref="DirectoryInfo"/> that specifies the directory of where the journal logs are stored.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="directory" /> is <c>null</c>.</exception>
        public LoggingJournalHandler(String name, DirectoryInfo directory) {
            Guard.ArgumentNotNull(directory, nameof(directory));

            // Assigning through the private setter applies its checks, so a null, empty or
            // white-space name makes construction throw. The disposed check always passes here
            // because the flag starts at 0.
            Name = name;

            // The field initializer of _logType runs before this body, so LogType here is always
            // DEFAULT_LOG_TYPE. The logger handler receives that string once. Setting LogType
            // later changes only the properties stamped on new events and the type used by the
            // readers. The name factory builds a fresh GUID-based name on every call.
            _loggerHandler = new NLoggerHandler(LogType, () => FormattableString.Invariant($"JournalLoggingHandler-{Guid.NewGuid()}"), Enumerable.Empty<ITargetFactory>(), Enumerable.Empty<LoggingOutputConfiguration>());
            _loggerHandler.AddOutputConfiguration(new LoggingOutputRollingFlatFileConfiguration {
                LogDirectoryPath = directory.FullName
            });
            _loggerHandler.AddOutputConfiguration(new LoggingOutputUdpConfiguration());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingJournalHandler"/> class.
        /// </summary>
        /// <param name="name"><see cref="string"/> that specified the name of the current sub journal managed by the NLog logger.</param>
        /// <param name="additionalTargetFactories">Additional target factories to be use.</param>
        /// <param name="loggingConfiguration">The most fundamental output configurations.</param>
        public LoggingJournalHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingHandlerConfiguration loggingConfiguration) {
            Guard.ArgumentNotNull(loggingConfiguration, nameof(loggingConfiguration));

            if (!loggingConfiguration.IsValid()) {
                // When every validation message is null, empty or white space, or there are none,
                // the exception carries no inner exception. Otherwise the messages are joined into
                // an inner one.
                if (loggingConfiguration.validationErrorMessages?.Any(m => !string.IsNullOrWhiteSpace(m)) != true) {
                    throw new ArgumentException(@"Passed configuration is not valid", nameof(loggingConfiguration));
                }

                // Messages are joined with "\n" after dropping null and empty ones. For example, {
                // "A", null, "B" } gives "A\nB".
                var innerException = new ArgumentException(string.Join("\n", loggingConfiguration.validationErrorMessages.Where(m => !string.IsNullOrEmpty(m))));

                throw new ArgumentException(@"Passed configuration is not valid", nameof(loggingConfiguration), innerException);
            }

            Name = name;

            // Same construction as the directory-based constructor, except the caller's target
            // factories are used. Outputs are added one by one below rather than passed here.
            _loggerHandler = new NLoggerHandler(LogType, () => FormattableString.Invariant($"JournalLoggingHandler-{Guid.NewGuid()}"), additionalTargetFactories, Enumerable.Empty<LoggingOutputConfiguration>());
            // A configuration whose OutputConfigurations is null leaves the handler with no
            // outputs rather than failing.
            foreach (var oneConfig in loggingConfiguration.OutputConfigurations ?? Enumerable.Empty<LoggingOutputConfiguration>()) {
                _loggerHandler.AddOutputConfiguration(oneConfig);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingJournalHandler"/> class.
        /// </summary>
        /// <param name="name"><see cref="string" /> that specified the name of the current journal managed by the <see cref="T:NLog.Logger" />.</param>
        /// <param name="additionalTargetFactories">Additional target factories to be use.</param>
        /// <param name="loggingOutputConfigurations">Output configurations.</param>
        public LoggingJournalHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingOutputConfiguration[] loggingOutputConfigurations) {
            // The array must be non-null and hold at least one configuration. An empty array is
            // rejected here rather than producing a handler with no outputs.
            Guard.ArgumentNotNullOrEmpty(loggingOutputConfigurations, nameof(loggingOutputConfigurations));

            var nonValidConfigurations = Array.FindAll(loggingOutputConfigurations, oneConfig => !oneConfig.IsValid());
            if (nonValidConfigurations != null && nonValidConfigurations.Any()) {
                // Messages from all invalid configurations are merged into one text, so a single
                // exception reports every failing output.
                var errorMessage = string.Join("\n", nonValidConfigurations.SelectMany(c => c.validationErrorMessages).Where(m => !string.IsNullOrEmpty(m)));
                // If no invalid configuration supplied a usable message, the exception is thrown
                // without an inner exception.
                if (string.IsNullOrWhiteSpace(errorMessage.Trim())) {
                    throw new ArgumentException(@"Provided output configurations are not valid", nameof(loggingOutputConfigurations));
                }

                var innerException = new ArgumentException(errorMessage);

                throw new ArgumentException(@"Provided output configurations are not valid", nameof(loggingOutputConfigurations), innerException);
            }

            Name = name;

            // The validated array is handed over as the initial outputs; nothing is added
            // afterwards.
            _loggerHandler = new NLoggerHandler(LogType, () => FormattableString.Invariant($"JournalLoggingHandler-{Guid.NewGuid()}"), additionalTargetFactories, loggingOutputConfigurations);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingJournalHandler"/> class.
        /// </summary>
        /// <param name="name"><see cref="string"/> that specified the name of the current journal managed by the <see cref="T:NLog.Logger"/>.</param>
        /// <param name="loggingConfiguration">The most fundamental output configurations.</param>
        public LoggingJournalHandler(String name, LoggingHandlerConfiguration loggingConfiguration)
            : this(name, Enumerable.Empty<ITargetFactory>(), loggingConfiguration) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingJournalHandler"/> class.
        /// </summary>
        /// <param name="name"><see cref="string" /> that specified the name of the current journal managed by the <see cref="T:NLog.Logger" />.</param>
        /// <param name="loggingOutputConfigurations">Output configurations.</param>
        public LoggingJournalHandler(string name, LoggingOutputConfiguration[] loggingOutputConfigurations)
            : this(name, Enumerable.Empty<ITargetFactory>(), loggingOutputConfigurations) {
        }
        #endregion

        #region ILoggingJournalHandler Members

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        public bool IsDisposed => _disposedFlag != 0;

        /// <summary>
        /// Gets the name that specified the name of the current journal managed
        /// by the <see cref="T:NLog.Logger" />.
        /// </summary>
        /// <value>The name of the journal.</value>
        /// <exception cref="System.ObjectDisposedException">The instance is disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="value" /> is <c>null</c>.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="value" /> is empty or contains only white space characters.</exception>
        public string Name {
            get => _name;
            private set {
                // The getter has no disposed check, so Name stays readable after disposal; only
                // assignment is blocked.
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(Name));
                Guard.ArgumentNotNullOrWhiteSpace(value, nameof(Name));

                _name = value;
            }
        }

        /// <summary>
        /// Gets all <see cref="LoggingOutputConfiguration"/>s defined for current logging handler.
        /// </summary>
        public IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations => _loggerHandler.LoggingOutputConfigurationsSource;

        /// <summary>
        /// Gets or sets the log type 
        /// Default log type is 'Journal'.
        /// </summary>
        /// <value>The type of the log.</value>
        /// <exception cref="ArgumentNullException"><paramref name="value" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException"><paramref name="value" /> is <see cref="string.Empty" />.</exception>
        public string LogType {
            // Readable after disposal; only the setter checks the disposed flag.
            get => _logType;
            set {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(LogType));
                // Unlike Name, a white-space-only log type is accepted; only null and empty are
                // rejected. Entries already written keep the type they were logged with, so
                // readers stop seeing them after a change.
                Guard.ArgumentNotNullOrEmpty(value, nameof(value));

                _logType = value;
            }
        }

        /// <summary>
        /// Gets the instance of <see cref="Logger" />.
        /// </summary>
        public Lazy<Logger> NLogger => _loggerHandler.NLogger;

        /// <summary>
        /// Logs the remote command action.
        /// </summary>
        /// <param name="message">The <see cref="String" /> that specifies the message that should be logged.</param>
        public void RemoteCommandAction(String message) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), REMOTE_COMMAND_ACTION_LOG_SUBTYPE);

            // No Parameters are set, so NLog keeps the message text as is and braces in it are not
            // read as placeholders. The message itself is not validated in this overload.
            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = message,
                LoggerName = NLogger.Value.Name
            };
            // Every entry is tagged with the journal name, log type and subtype. The readers later
            // filter by the name and log type.
            logEvent.AddMandatoryCustomProperties(Name, LogType, REMOTE_COMMAND_ACTION_LOG_SUBTYPE);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the remote command action.
        /// </summary>
        /// <param name="messageFormat">The <see cref="String" /> that specifies the formatted message should be logged.</param>
        /// <param name="formatArguments">The format arguments.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="messageFormat" /> is not specified.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="messageFormat" /> is empty.</exception>
        public void RemoteCommandAction(String messageFormat, params Object[] formatArguments) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), REMOTE_COMMAND_ACTION_LOG_SUBTYPE);
            // The disposed check runs before argument validation, so a disposed instance reports
            // ObjectDisposedException even for an invalid format.
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            // With Parameters set, NLog formats messageFormat with formatArguments when the
            // message is rendered.
            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = messageFormat,
                Parameters = formatArguments,
                LoggerName = NLogger.Value.Name
            };

            logEvent.AddMandatoryCustomProperties(Name, LogType, REMOTE_COMMAND_ACTION_LOG_SUBTYPE);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the remote command action.
        /// </summary>
        /// <param name="customProperties">The custom properties.</param>
        /// <param name="message">The <see cref="String" /> that specifies the message that should be logged.</param>
        public void RemoteCommandAction(IEnumerable<KeyValuePair<String, String>> customProperties, String message) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), REMOTE_COMMAND_ACTION_LOG_SUBTYPE);

            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = message,
                LoggerName = NLogger.Value.Name
            };

            logEvent.AddMandatoryCustomProperties(Name, LogType, REMOTE_COMMAND_ACTION_LOG_SUBTYPE);
            // Custom properties are applied after the mandatory ones.
            logEvent.AddAllCustomProperties(customProperties);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the remote command action.
        /// </summary>
        /// <param name="customProperties">The custom properties.</param>
        /// <param name="messageFormat">The <see cref="String" /> that specifies the formatted message should be logged.</param>
        /// <param name="formatArguments">The format arguments.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="messageFormat" /> is not specified.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="messageFormat" /> is empty.</exception>
        public void RemoteCommandAction(IEnumerable<KeyValuePair<String, String>> customProperties, String messageFormat, params Object[] formatArguments) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), REMOTE_COMMAND_ACTION_LOG_SUBTYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = messageFormat,
                Parameters = formatArguments,
                LoggerName = NLogger.Value.Name
            };

            logEvent.AddMandatoryCustomProperties(Name, LogType, REMOTE_COMMAND_ACTION_LOG_SUBTYPE);
            logEvent.AddAllCustomProperties(customProperties);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the <paramref name="message" /> as user action.
        /// </summary>
        /// <param name="message">The <see cref="String" /> that specifies the message that should be logged.</param>
        public void UserAction(String message) {
            // The subtype constant is passed as the member name for the disposed check, matching
            // the property value stamped on the entry.
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), USER_ACTION_LOG_SUBTYPE);

            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = message,
                LoggerName = NLogger.Value.Name
            };
            // The USER_ACTION_LOG_SUBTYPE value is what separates these entries from remote
            // command entries of the same journal.
            logEvent.AddMandatoryCustomProperties(Name, LogType, USER_ACTION_LOG_SUBTYPE);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the <paramref name="messageFormat" /> as user action.
        /// </summary>
        /// <param name="messageFormat">The <see cref="String" /> that specifies the formatted message should be logged.</param>
        /// <param name="formatArguments">The format arguments.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="messageFormat" /> is not specified.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="messageFormat" /> is empty.</exception>
        public void UserAction(String messageFormat, params Object[] formatArguments) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), USER_ACTION_LOG_SUBTYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = messageFormat,
                Parameters = formatArguments,
                LoggerName = NLogger.Value.Name
            };

            logEvent.AddMandatoryCustomProperties(Name, LogType, USER_ACTION_LOG_SUBTYPE);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the <paramref name="message" /> as user action.
        /// </summary>
        /// <param name="customProperties">The custom properties.</param>
        /// <param name="message">The <see cref="String" /> that specifies the message that should be logged.</param>
        public void UserAction(IEnumerable<KeyValuePair<String, String>> customProperties, String message) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), USER_ACTION_LOG_SUBTYPE);

            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = message,
                LoggerName = NLogger.Value.Name
            };

            logEvent.AddMandatoryCustomProperties(Name, LogType, USER_ACTION_LOG_SUBTYPE);
            logEvent.AddAllCustomProperties(customProperties);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Logs the <paramref name="messageFormat" /> as user action.
        /// </summary>
        /// <param name="customProperties">The custom properties.</param>
        /// <param name="messageFormat">The <see cref="String" /> that specifies the formatted message should be logged.</param>
        /// <param name="formatArguments">The format arguments.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="messageFormat" /> is not specified.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="messageFormat" /> is empty.</exception>
        public void UserAction(IEnumerable<KeyValuePair<String, String>> customProperties, String messageFormat, params Object[] formatArguments) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), USER_ACTION_LOG_SUBTYPE);
            Guard.ArgumentNotNullOrEmpty(messageFormat, nameof(messageFormat));

            var logEvent = new LogEventInfo {
                Level = LogLevel.Info,
                Message = messageFormat,
                Parameters = formatArguments,
                LoggerName = NLogger.Value.Name
            };

            logEvent.AddMandatoryCustomProperties(Name, LogType, USER_ACTION_LOG_SUBTYPE);
            logEvent.AddAllCustomProperties(customProperties);

            NLogger.Value.Log(logEvent);
        }

        /// <summary>
        /// Finds <paramref name="maxCount" /> number of latest log messages.
        /// </summary>
        /// <param name="maxCount"><see cref="int" /> that specifies maximum number of log messages that should be returned.</param>
        /// <returns>A non-null collection of <see cref="LoggingMessage" /> instances.</returns>
        /// <exception cref="ObjectDisposedException">The instance is disposed.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="maxCount" /> is negative.</exception>
        public IEnumerable<LoggingMessage> FindLatestLogEntries(Int32 maxCount) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(FindLatestLogEntries));
            // Zero is accepted and asks for no entries; only negative counts throw.
            Guard.ArgumentNotNegativeValue(maxCount, nameof(maxCount));
            return LogReaderHandler.FindLatestLogs(LoggingOutputConfigurations, Name, LogType, maxCount);
        }

        /// <summary>
        /// Finds the log entries within a fixed time period.
        /// </summary>
        /// <param name="fromExclusive">A <see cref="DateTime" /> that specifies the period start time - excluded time.</param>
        /// <param name="toInclusive">A <see cref="DateTime" /> that specifies the period end time - inclusive time.</param>
        /// <returns>A non-null <see cref="IEnumerable{LoggingMessage}" /> instance.</returns>
        /// <exception cref="ArgumentException">End date for the log period may not be anterior to the period start date.</exception>
        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(FindLogEntriesByTimeStamp));
            // Equal bounds are allowed. Because the start is exclusive and the end inclusive, from
            // = to = 10:00 describes a period that no timestamp can fall into.
            if (fromExclusive > toInclusive) {
                throw new ArgumentException("End date for the log period may not be anterior to the period start date.", nameof(toInclusive));
            }
            // The readers receive the current outputs, Name and LogType on each call. Changing any
            // of them changes which entries are found.
            return LogReaderHandler.ReadLogsByTimeStamp(LoggingOutputConfigurations, Name, LogType, fromExclusive, toInclusive);
        }

        /// <summary>
        /// Gets all log messages.
        /// </summary>
        /// <returns>A non-null collection of <see cref="LoggingMessage" /> instances.</returns>
        public IEnumerable<LoggingMessage> GetAllLogEntries() {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(GetAllLogEntries));
            // No count or time bound, so every entry matching Name and LogType in every configured
            // output is returned.
            return LogReaderHandler.ReadAllLogs(LoggingOutputConfigurations, Name, LogType);
        }

        /// <summary>
        /// Exports logs to a single stream.
        /// </summary>
        /// <returns>A exported logs contacted into a single stream.</returns>
        public Stream ExportLogs() {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(ExportLogs));
            // Only LogType is passed, not Name, so the export is not narrowed to this journal's
            // name.
            return LogReaderHandler.ExportLogs(LoggingOutputConfigurations, LogType);
        }

        /// <summary>
        /// Adds the output configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <exception cref="System.ArgumentNullException">param <paramref name="configuration" /> is null.</exception>
        public void AddOutputConfiguration(LoggingOutputConfiguration configuration) {
            // Outputs can still be changed after construction. The readers use the same
            // LoggingOutputConfigurations, so added outputs are also searched.
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(AddOutputConfiguration));
            Guard.ArgumentNotNull(configuration, nameof(configuration));

            _loggerHandler.AddOutputConfiguration(configuration);
        }

        /// <summary>
        /// Clears the output configurations.
        /// </summary>
        public void ClearOutputConfigurations() {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(ClearOutputConfigurations));

            // The readers use LoggingOutputConfigurations, so clearing the outputs also changes
            // where the Find, Get and Export methods look.
            _loggerHandler.ClearOutputConfigurations();
        }

        /// <summary>
        /// Removes the output configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <exception cref="System.ArgumentNullException">param <paramref name="configuration" /> is null.</exception>
        public void RemoveOutputConfiguration(LoggingOutputConfiguration configuration) {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingJournalHandler), nameof(RemoveOutputConfiguration));
            Guard.ArgumentNotNull(configuration, nameof(configuration));

            _loggerHandler.RemoveOutputConfiguration(configuration);
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application defined clean up operations.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // Suppressing finalization keeps a finalizer in a derived type from running after
            // explicit disposal.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Others
        /// <summary>
        /// Perform any free, releasing, resetting operations.
        /// </summary>
        /// <param name="disposing">
        /// If <c>true</c>, indicates that perform any free, releasing, resetting operations should be performed; otherwise, <c>false</c>.
        /// </param>
        protected virtual void Dispose(Boolean disposing) {
            // The flag is swapped from 0 to 1 atomically, so only the first of any concurrent or
            // repeated Dispose calls gets past this point. It is set before the disposing check,
            // so a call with disposing false also marks the instance disposed, and every guarded
            // member rejects callers afterwards.
            if (Interlocked.CompareExchange(ref _disposedFlag, 1, 0) != 0) {
                return;
            }
            // With disposing false, managed objects are left alone; only an explicit Dispose
            // removes the NLog configuration.
            if (!disposing) {
                return;
            }

            // Once this runs, the handler no longer logs to its outputs. The disposed flag set
            // above makes the public members throw instead of reaching this released logger
            // handler.
            _loggerHandler.RemoveConfiguration();
        }
        #endregion
    }
}
