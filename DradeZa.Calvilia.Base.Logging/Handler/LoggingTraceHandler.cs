/*
 * Writes trace events through an NLog logger and reads them back from the same outputs. Each
 * constructor sets Name and builds one NLoggerHandler that owns the output configurations. The
 * logging methods build an Info-level LogEventInfo, tag it with Name, LogType and a subtype
 * constant, and hand it to the lazily created logger, but only while IsActive is true. Start
 * returns a handle holding the message, arguments, custom properties and a running stopwatch, and
 * Stop reuses them to log the elapsed time. Queries and export pass the current outputs, Name and
 * LogType to LogReaderHandler, and after Dispose the Fence check at the top of the logging, query
 * and configuration methods receives true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Logging.Model;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    public class LoggingTraceHandler : ILoggingTraceHandler, IQueryableLogStorage, IExportableLogStorage, IDisposable
    {
        #region Fields / Properties
        /// <summary>
        /// Kept as an int so Dispose can flip it from 0 to 1 atomically with
        /// Interlocked.CompareExchange; any non-zero value means disposed.
        /// </summary>
        private int _disposedFlag = 0;
        /// <summary>
        /// Starts true, so handlers from the directory and array constructors log immediately; only
        /// the LoggingHandlerConfiguration constructor and the IsActive setter change it.
        /// </summary>
        private bool _isActive = true;
        /// <summary>
        /// Tags each written event and is passed to LogReaderHandler to choose which files are
        /// read; NLoggerHandler receives the value current at construction, which is
        /// DEFAULT_LOG_TYPE because no constructor assigns LogType before creating it.
        /// </summary>
        private string _logType = DEFAULT_LOG_TYPE;
        public const string DEFAULT_LOG_TYPE = "Trace";
        /// <summary>
        /// Subtype strings given to AddMandatoryCustomProperties to tell plain messages, trace
        /// starts, trace stops and state transitions apart in the written output.
        /// </summary>
        public const string TRACE_MESSAGE_LOG_SUBTYPE = "TraceMessage";
        public const string TRACE_START_LOG_SUBTYPE = "TraceStart";
        public const string TRACE_STOP_LOG_SUBTYPE = "TraceStop";
        public const string TRACE_TRANSITION_LOG_SUBTYPE = "TraceTransition";
        /// <summary>
        /// Created in each constructor and never replaced; it holds the output configurations and
        /// the NLog logger, and Dispose asks it to remove its configuration.
        /// </summary>
        private readonly NLoggerHandler _loggerHandler = null;
        private string _name;

        public bool IsDisposed
        {
            get
            {
                return _disposedFlag != 0;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            // Only the constructors assign Name, each before creating _loggerHandler, so a null or
            // whitespace name throws before any logger is set up; the disposed check passes there
            // because the flag is still 0.
            private set
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(Name));
                Guard.ArgumentNotNullOrWhiteSpace(value, nameof(Name));

                _name = value;
            }
        }

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            // This flag gates only the write methods; the query and export methods read the files
            // whatever its value.
            set
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(IsActive));
                _isActive = value;
            }
        }

        public IEnumerable<LoggingOutputConfiguration> LoggingOutputConfigurations
        {
            get
            {
                // Fetched from _loggerHandler on every access, so the reader methods see the
                // configurations present at the time of each call.
                return _loggerHandler.LoggingOutputConfigurationsSource;
            }
        }
        public string LogType
        {
            get
            {
                return _logType;
            }
            set
            {
                // Changing the value affects the tags of later writes and which log type later
                // reads and exports use.
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(LogType));
                Guard.ArgumentNotNullOrEmpty(value, "value");

                _logType = value;
            }
        }

        /// <summary>
        /// The <see cref="NLog.Logger"/> instance; this is a <see cref="Lazy{T}"/> to avoid
        /// instantiation immediately upon object creation.
        /// </summary>
        public Lazy<Logger> NLogger
        {
            get
            {
                // Every write method reads Value to fill LoggerName, so the first logged event is
                // what creates the logger.
                return _loggerHandler.NLogger;
            }
        }

        #endregion

        #region Object Life-Cycle

        /// <summary>
        /// Creates a new instance of <see cref="LoggingTraceHandler"/> writing to a rolling
        /// file in <see cref="LoggingOutputFlatFileConfiguration.DefaultLogFolder"/> and to UDP.
        /// </summary>
        /// <param name="name">The friendly name assigned to this instance.</param>
        public LoggingTraceHandler(string name) : this(name, new DirectoryInfo(LoggingOutputFlatFileConfiguration.DefaultLogFolder))
        {
        }
        /// <summary>
        /// Creates a new instance of <see cref="LoggingTraceHandler"/> writing to a rolling
        /// file in the given directory and to UDP.
        /// </summary>
        /// <param name="name">The friendly name assigned to this instance.</param>
        /// <param name="directory">The directory to which the logging files are written.</param>
        public LoggingTraceHandler(string name, DirectoryInfo directory)
        {
            // The directory is checked before Name, so a null directory is reported before an
            // invalid name.
            Guard.ArgumentNotNull(directory, "directory");

            this.Name = name;

            // The logger-name factory creates a new GUID on each call, so different calls yield
            // different names; no extra target factories and no outputs are supplied at this
            // point.
            this._loggerHandler = new NLoggerHandler(
                this.LogType,
                () => FormattableString.Invariant($"TraceLoggingHandler-{Guid.NewGuid()}"),
                Enumerable.Empty<ITargetFactory>(),
                Enumerable.Empty<LoggingOutputConfiguration>());

            // The rolling file is added before UDP; LogReaderHandler uses the first configuration
            // that can be read back, and here only the rolling file qualifies, so queries and
            // exports read from the given directory.
            this._loggerHandler.AddOutputConfiguration(
                new LoggingOutputRollingFlatFileConfiguration
                {
                    LogDirectoryPath = directory.FullName
                });

            this._loggerHandler.AddOutputConfiguration(
                new LoggingOutputUdpConfiguration());
        }

        /// <summary>
        /// Creates a new instance of <see cref="LoggingTraceHandler"/> using a logging handler configuration.
        /// </summary>
        /// <param name="name">The friendly name assigned to this instance.</param>
        /// <param name="additionalTargetFactories">An <see cref="IEnumerable{T}"/> providing one or more <see cref="ITargetFactory"/> instances that provide custom out putter formatters</param>
        /// <param name="loggingConfiguration">The configuration providing the outputs and the active state.</param>
        public LoggingTraceHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingHandlerConfiguration loggingConfiguration)
        {
            Guard.ArgumentNotNull(loggingConfiguration, "loggingConfiguration");

            // Validation runs before Name is set and before NLoggerHandler is created.
            if (!loggingConfiguration.IsValid())
            {
                var errors = loggingConfiguration.validationErrorMessages;
                // Without any non-whitespace error text, the plain exception is thrown with no
                // inner exception.
                if ((errors == null)
                    || (!errors.Any(m => !string.IsNullOrWhiteSpace(m))))
                {
                    throw new ArgumentException("Passed configuration is not valid", "loggingConfiguration");
                }

                // Otherwise the non-empty messages become the inner exception's text, one per
                // line; messages "A", "" and "B" give "A\nB".
                var exception = new ArgumentException(
                    string.Join("\n", loggingConfiguration.validationErrorMessages.Where(m => !string.IsNullOrEmpty(m))));

                throw new ArgumentException("Passed configuration is not valid", "loggingConfiguration", exception);
            }

            this.Name = name;

            this._loggerHandler = new NLoggerHandler(
                this.LogType,
                () => FormattableString.Invariant($"TraceLoggingHandler-{Guid.NewGuid()}"),
                additionalTargetFactories,
                Enumerable.Empty<LoggingOutputConfiguration>());

            var loggingOutputConfigurations = loggingConfiguration.OutputConfigurations;
            // A null OutputConfigurations list leaves the handler without outputs, and the reader
            // methods then throw InvalidOperationException because no configuration can be read
            // back.
            foreach (var oneConfig in loggingOutputConfigurations ?? Enumerable.Empty<LoggingOutputConfiguration>())
            {
                this._loggerHandler.AddOutputConfiguration(oneConfig);
            }

            // A missing IsActive value becomes false, so such a handler drops every Message,
            // Start, Stop and Transition event until IsActive is set to true.
            this.IsActive = loggingConfiguration.IsActive.GetValueOrDefault();
        }


        /// <summary>
        /// Creates a new instance of <see cref="LoggingTraceHandler"/> using logging configurations passed by parameters.
        /// </summary>
        /// <param name="name">The friendly name assigned to this instance.</param>
        /// <param name="additionalTargetFactories">An <see cref="IEnumerable{T}"/> providing one or more <see cref="ITargetFactory"/> instances that provide custom out putter formatters</param>
        /// <param name="loggingOutputConfigurations">An array providing one or more <see cref="LoggingOutputConfiguration"/> instances that define custom out putter</param>
        public LoggingTraceHandler(string name, IEnumerable<ITargetFactory> additionalTargetFactories, LoggingOutputConfiguration[] loggingOutputConfigurations)
        {
            // Null or empty arrays are rejected before any element's IsValid is called.
            Guard.ArgumentNotNullOrEmpty(loggingOutputConfigurations, "loggingOutputConfigurations");

            // Array.FindAll returns an empty array rather than null when nothing matches, so the
            // Any test alone decides whether to throw.
            var invalidOutputConfigurations = Array.FindAll(loggingOutputConfigurations, oneConfig => !oneConfig.IsValid());
            if ((invalidOutputConfigurations != null)
                && (invalidOutputConfigurations.Any()))
            {
                // Error messages of all invalid configurations are flattened into one
                // newline-separated text, skipping null and empty entries.
                var exceptionMessage =
                    string.Join(
                        "\n",
                        invalidOutputConfigurations
                            .SelectMany(c => c.validationErrorMessages)
                            .Where(m => !string.IsNullOrEmpty(m)));

                // If only whitespace remains, the exception carries no inner exception, as in the
                // LoggingHandlerConfiguration constructor.
                if (string.IsNullOrWhiteSpace(exceptionMessage.Trim()))
                {
                    throw new ArgumentException("Provided output configurations are not valid", "loggingOutputConfigurations");
                }

                var exception = new ArgumentException(exceptionMessage);
               throw new ArgumentException("Provided output configurations are not valid", "loggingOutputConfigurations", exception);
            }

            this.Name = name;

            // Here the outputs go to NLoggerHandler directly instead of through
            // AddOutputConfiguration, and IsActive keeps its default of true.
            this._loggerHandler = new NLoggerHandler(
                this.LogType,
                () => FormattableString.Invariant($"TraceLoggingHandler-{Guid.NewGuid()}"),
                additionalTargetFactories,
                loggingOutputConfigurations);
        }

        /// <summary>
        /// Takes the same path as the three-argument configuration constructor, with no additional
        /// target factories.
        /// </summary>
        public LoggingTraceHandler(string name, LoggingHandlerConfiguration loggingConfiguration) :
            this(name, Enumerable.Empty<ITargetFactory>(), loggingConfiguration)
        {
        }

        /// <summary>
        /// Takes the same path as the three-argument array constructor, with no additional target
        /// factories.
        /// </summary>
        public LoggingTraceHandler(string name, LoggingOutputConfiguration[] loggingOutputConfigurations) :
            this(name, Enumerable.Empty<ITargetFactory>(), loggingOutputConfigurations)
        {
        }

        #endregion

        public void Message(string message)
        {
            // The message itself is not checked, so null or empty text reaches NLog as is; when
            // inactive the call returns after the disposed check without touching the logger.
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Message));

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = message,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_MESSAGE_LOG_SUBTYPE);

                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public void Message(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Message));

            if (IsActive)
            {
                // The format is checked only inside the active branch, so an inactive handler
                // accepts a null or empty format; the arguments go into Parameters for NLog to
                // merge into the final text.
                Guard.ArgumentNotNullOrEmpty(messageFormat, "messageFormat");

                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = messageFormat,
                                       Parameters = formatArguments,
                                       LoggerName = this.NLogger.Value.Name
                };
                // The Name passed here is the same value the query methods hand to
                // LogReaderHandler as the handler-name filter.
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_MESSAGE_LOG_SUBTYPE);
                
                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public void Message(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Message));

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = message,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_MESSAGE_LOG_SUBTYPE);
                // Custom properties are applied after the mandatory ones.
                logEventInfo.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public void Message(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Message));

            if (IsActive)
            {
                Guard.ArgumentNotNullOrEmpty(messageFormat, "messageFormat");

                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = messageFormat,
                                       Parameters = formatArguments,
                                       LoggerName = this.NLogger.Value.Name
                                   };

                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_MESSAGE_LOG_SUBTYPE);
                logEventInfo.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEventInfo);
            }
        }
        
        public ILoggingTraceHandle Start(string message)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Start));

            // The handle is created whether or not the handler is active, so callers always get a
            // handle to pass to Stop; this overload stores no custom properties.
            var traceHandle = new LoggingTraceHandle(new Stopwatch(), null, message);

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = message,
                                       LoggerName = this.NLogger.Value.Name
                };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_START_LOG_SUBTYPE);

                this.NLogger.Value.Log(logEventInfo);
            }

            // The stopwatch starts after the start event is logged, so the time spent writing that
            // event is left out of the measured duration.
            traceHandle.Stopwatch.Start();

            return traceHandle;
        }

        public ILoggingTraceHandle Start(string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Start));

            // The format and arguments are stored so that Stop can log the same text.
            var traceHandle = new LoggingTraceHandle(new Stopwatch(), null, messageFormat, formatArguments);

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = messageFormat,
                                       Parameters = formatArguments,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_START_LOG_SUBTYPE);

                this.NLogger.Value.Log(logEventInfo);
            }

            traceHandle.Stopwatch.Start();

            return traceHandle;
        }

        public ILoggingTraceHandle Start(IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Start));

            // The memoized sequence is both stored in the handle and applied to the start event,
            // so Stop applies the same object that was logged here.
            var customPropertiesMemoized = customProperties.Memoize();
            var traceHandle = new LoggingTraceHandle(new Stopwatch(), customPropertiesMemoized, message);

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = message,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_START_LOG_SUBTYPE);
                logEventInfo.AddAllCustomProperties(customPropertiesMemoized);

                this.NLogger.Value.Log(logEventInfo);
            }

            traceHandle.Stopwatch.Start();

            return traceHandle;
        }

        public ILoggingTraceHandle Start(IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Start));

            var customPropertiesMemoized = customProperties.Memoize();
            var traceHandle = new LoggingTraceHandle(new Stopwatch(), customPropertiesMemoized, messageFormat, formatArguments);

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = messageFormat,
                                       Parameters = formatArguments,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_START_LOG_SUBTYPE);
                logEventInfo.AddAllCustomProperties(customPropertiesMemoized);

                this.NLogger.Value.Log(logEventInfo);
            }

            traceHandle.Stopwatch.Start();

            return traceHandle;
        }

        public void Stop(ILoggingTraceHandle traceHandle)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Stop));

            // The handle is checked and its stopwatch stopped only while active; an inactive
            // handler returns without looking at the handle, even a null one, and the stopwatch
            // keeps running.
            if (IsActive)
            {
                Guard.ArgumentNotNull(traceHandle, "traceHandle");

                traceHandle.Stopwatch.Stop();

                // The stop event repeats the start message and arguments from the handle, so the
                // start and stop entries of one trace share their text.
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = traceHandle.MessageFormat,
                                       Parameters = traceHandle.MessageFormatArguments,
                                       LoggerName = this.NLogger.Value.Name
                };
                logEventInfo.AddMandatoryCustomProperties(this.Name, this.LogType, LoggingTraceHandler.TRACE_STOP_LOG_SUBTYPE);
                logEventInfo.AddAllCustomProperties(traceHandle.CustomProperties);

                // The elapsed time is stored as a long under TraceMilliseconds; a trace stopped
                // 1.5 seconds after Start records 1500.
                logEventInfo.Properties.Add("TraceMilliseconds", traceHandle.Stopwatch.ElapsedMilliseconds);

                this.NLogger.Value.Log(logEventInfo);
            }
        }
        
        public void Transition(string previousState, string newState, string message)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Transition));

            // Neither the state values nor the message are checked, so null values are logged as
            // they are.
            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = message,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_TRANSITION_LOG_SUBTYPE);
                logEventInfo.Properties.Add("PreviousState", previousState);
                logEventInfo.Properties.Add("NewState", newState);

                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public void Transition(string previousState, string newState, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Transition));

            if (IsActive)
            {
                // As in the other format overloads, the format is checked only when active.
                Guard.ArgumentNotNullOrEmpty(messageFormat, "messageFormat");

                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = messageFormat,
                                       Parameters = formatArguments,
                                       LoggerName = this.NLogger.Value.Name
                                   };

                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_TRANSITION_LOG_SUBTYPE);
                logEventInfo.Properties.Add("PreviousState", previousState);
                logEventInfo.Properties.Add("NewState", newState);

                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public void Transition(string previousState, string newState, IEnumerable<KeyValuePair<string, string>> customProperties, string message)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Transition));

            if (IsActive)
            {
                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = message,
                                       LoggerName = this.NLogger.Value.Name
                                   };
                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_TRANSITION_LOG_SUBTYPE);
                logEventInfo.Properties.Add("PreviousState", previousState);
                logEventInfo.Properties.Add("NewState", newState);
                // Custom properties are added after the PreviousState and NewState entries.
                logEventInfo.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public void Transition(string previousState, string newState, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ILoggingTraceHandler.Transition));

            if (IsActive)
            {
                Guard.ArgumentNotNullOrEmpty(messageFormat, "messageFormat");

                var logEventInfo = new LogEventInfo
                                   {
                                       Level = LogLevel.Info,
                                       Message = messageFormat,
                                       Parameters = formatArguments,
                                       LoggerName = this.NLogger.Value.Name
                                   };

                logEventInfo.AddMandatoryCustomProperties(this.Name,
                                                          this.LogType,
                                                          LoggingTraceHandler.TRACE_TRANSITION_LOG_SUBTYPE);
                logEventInfo.Properties.Add("PreviousState", previousState);
                logEventInfo.Properties.Add("NewState", newState);
                logEventInfo.AddAllCustomProperties(customProperties);

                this.NLogger.Value.Log(logEventInfo);
            }
        }

        public IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(IQueryableLogStorage.FindLatestLogEntries));
            // Negative counts are rejected at once, and 0 yields an empty sequence. The result is
            // lazy, so files are flushed and read only on enumeration, and the disposed check
            // covers this call, not the later enumeration.
            Guard.ArgumentNotNegativeValue(maxCount, "maxCount");

            return LogReaderHandler.FindLatestLogs(this.LoggingOutputConfigurations,
                                                   this.Name,
                                                   this.LogType,
                                                   maxCount);
        }

        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(IQueryableLogStorage.FindLogEntriesByTimeStamp));

            // The bounds are compared as given, before LogReaderHandler converts them to UTC.
            // Equal bounds pass but return nothing: with both at 10:00, every entry up to 10:00 is
            // skipped and the next one already exceeds the upper bound.
            if (fromExclusive > toInclusive)
            {
                throw new ArgumentException("End date for the log period may not be anterior to the period start date.", "toInclusive");
            }

            return LogReaderHandler.ReadLogsByTimeStamp(this.LoggingOutputConfigurations,
                                                        this.Name,
                                                        this.LogType,
                                                        fromExclusive,
                                                        toInclusive);
        }

        public IEnumerable<LoggingMessage> GetAllLogEntries()
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(IQueryableLogStorage.GetAllLogEntries));

            // Returns every entry tagged with this handler's Name in file order, with reading
            // deferred until enumeration.
            return LogReaderHandler.ReadAllLogs(this.LoggingOutputConfigurations,
                                                this.Name,
                                                this.LogType);
        }

        public Stream ExportLogs()
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(IExportableLogStorage.ExportLogs));

            // Export runs at once and is not filtered by Name, so the stream holds every line of
            // the log type's file, including lines of other handler names; the caller owns the
            // returned stream.
            return LogReaderHandler.ExportLogs(this.LoggingOutputConfigurations,
                                               this.LogType);
        }
        public void AddOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(AddOutputConfiguration));
            Guard.ArgumentNotNull(configuration, "configuration");

            // The change goes to the NLoggerHandler, and the reader methods pick up the new set on
            // their next call.
            this._loggerHandler.AddOutputConfiguration(configuration);
        }

        public void ClearOutputConfigurations()
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(ClearOutputConfigurations));

            // Until a file output is added again, the reader methods throw
            // InvalidOperationException on enumeration and ExportLogs throws immediately.
            this._loggerHandler.ClearOutputConfigurations();
        }

        public void RemoveOutputConfiguration(LoggingOutputConfiguration configuration)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingTraceHandler), nameof(RemoveOutputConfiguration));
            Guard.ArgumentNotNull(configuration, "configuration");

            this._loggerHandler.RemoveOutputConfiguration(configuration);
        }

        #region IDisposable Support

        /// <summary>
        /// Correctly dispose those objects that implement <see cref="IDisposable"/> and
        /// have been instantiated.
        /// </summary>
        /// <remarks>
        /// Implements the standard <see cref="IDisposable"/> pattern.
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);
            // Called after the cleanup so a finalizer is not run for an already disposed instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Correctly dispose those objects that implement <see cref="IDisposable"/> and
        /// have been instantiated.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether the method was called from <see cref="Dispose()"/> or from
        /// the finalize blocks. IF <see langword="true"/> then called from
        /// <see cref="Dispose()"/> - this means that IDisposable members can be dealt with. If
        /// <see langword="false"/> then called from destructor and IDisposable members cannot
        /// be accessed as destructor order is indeterminate.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // CompareExchange sets the flag from 0 to 1 and returns the old value, so only the
            // first call proceeds, even among concurrent callers. The flag is set before cleanup,
            // so the checked members already see disposed while RemoveConfiguration runs.
            if (Interlocked.CompareExchange(ref this._disposedFlag, 1, 0) != 0)
            {
                return;
            }

            // RemoveConfiguration runs only on the Dispose() path; a call with disposing false
            // only marks the instance disposed.
            if (disposing)
            {
                this._loggerHandler.RemoveConfiguration();
            }
        }
        #endregion
    }
}
