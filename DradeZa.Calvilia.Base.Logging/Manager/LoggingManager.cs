/*
 * Builds a fixed set of logging handlers from one configuration: default application, journal, spy
 * and trace handlers, plus a second application handler and a second trace handler. It exposes
 * these handlers and lets callers register more of each kind through lazily created dictionaries.
 * Queries gather every handler into one list and pass it to LogReaderManager, then filter the
 * merged result. Export collects one stream per handler, keyed by name. Every public accessor
 * checks disposal first. A static instance count makes only the last disposed manager shut down
 * NLog for the whole process.
 */
using NLog;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Logging.Model;
using DradeZa.Calvilia.Base.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace DradeZa.Calvilia.Base.Logging.Manager
{
    /// <summary>
    /// Implementing IQueryableLogStorage as well as ILoggingManager lets a caller query the manager
    /// through the same interface used for a single handler.
    /// </summary>
    public class LoggingManager : ILoggingManager, IQueryableLogStorage, IDisposable
    {
        #region Fields and Properties

        #region Default Handlers Fields

        /// <summary>
        /// All four default handlers are constructed with this same name value, so the names alone
        /// do not tell them apart.
        /// </summary>
        private const string DEFAULT_APPLICATION_HANDLER_NAME = "DefaultLoggingHandler";
        private const string DEFAULT_JOURNAL_HANDLER_NAME = "DefaultLoggingHandler";
        private const string DEFAULT_SPY_HANDLER_NAME = "DefaultLoggingHandler";
        private const string DEFAULT_TRACE_HANDLER_NAME = "DefaultLoggingHandler";

        #endregion Default Handlers Fields

        #region Toggle files names

        /// <summary>
        /// The two reserved handlers also share one name value.
        /// </summary>
        private const string STDK_RESERVED_APPLICATION_HANDLER_NAME = "StdkLoggingHandler";
        private const string STDK_RESERVED_TRACE_HANDLER_NAME = "StdkLoggingHandler";
        /// <summary>
        /// If a file with this name exists in the temp directory, the reserved trace handler starts
        /// active. The check runs once, in the configuration constructor, so adding or removing the
        /// file later has no effect on an existing manager.
        /// </summary>
        internal const string STDK_TRACES_FILE_TOGGLE_NAME = "Stdk.Base.Logging.EnableTraces.conf";

        #endregion Toggle files names

        #region Global Variables Fields

        /// <summary>
        /// Shared by all instances. It is incremented only after a configuration passes validation,
        /// and decremented once per instance on its first Dispose(true). When it reaches zero,
        /// NLog's process-wide LogManager is shut down.
        /// </summary>
        private static int _instanceCounter = 0;

        /// <summary>
        /// These six handlers are assigned once in the constructor and disposed together in
        /// RemoveLoggingRules.
        /// </summary>
        private readonly LoggingApplicationHandler _defaultLoggingApplicationHandler;
        private readonly LoggingApplicationHandler _stdkReservedLoggingApplicationHandler;
        private readonly LoggingTraceHandler _defaultLoggingTraceHandler;
        private readonly LoggingTraceHandler _stdkReservedLoggingTraceHandler;
        private readonly LoggingJournalHandler _defaultLoggingJournalHandler;
        private readonly LoggingSpyHandler _defaultLoggingSpyHandler;
        /// <summary>
        /// 0 means live and 1 means disposed. The value is changed only through
        /// Interlocked.CompareExchange in Dispose(bool), so it goes from 0 to 1 once.
        /// </summary>
        private int _disposedFlag = 0;

        /// <summary>
        /// Reads the flag without a disposal check, so it stays usable after Dispose.
        /// </summary>
        public bool IsDisposed => _disposedFlag != 0;

        #endregion Global Variables Fields

        #region Default Handlers Properties

        /// <summary>
        /// Interface members forward to the public properties, so calls through ILoggingManager get
        /// the same disposal check.
        /// </summary>
        ILoggingApplicationHandler ILoggingManager.DefaultLoggingApplicationHandler => DefaultLoggingApplicationHandler;

        public LoggingApplicationHandler DefaultLoggingApplicationHandler
        {
            get
            {
                // Each public accessor starts with this check. Internal methods that read handlers
                // through these properties, rather than the fields, are covered by it too.
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(DefaultLoggingApplicationHandler));
                return _defaultLoggingApplicationHandler;
            }
        }

        #endregion Default Handlers Properties

        #region Stdk Framework Reserved Application Handlers Properties

        ILoggingApplicationHandler ILoggingManager.CalviliaFrameworkLoggingApplicationHandler => CalviliaFrameworkLoggingApplicationHandler;

        public LoggingApplicationHandler CalviliaFrameworkLoggingApplicationHandler
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(CalviliaFrameworkLoggingApplicationHandler));
                return _stdkReservedLoggingApplicationHandler;
            }
        }

        #endregion Stdk Framework Reserved Application Handlers Properties

        #region Other Handlers Properties

        /// <summary>
        /// The dictionary is only built when Value is first read. Disposal, export and reading all
        /// test IsValueCreated first, so an unused kind never allocates an empty map. Callers add
        /// handlers through the returned Lazy's Value, and the manager then includes them
        /// everywhere.
        /// </summary>
        private readonly Lazy<Dictionary<string, LoggingApplicationHandler>> _otherLoggingApplicationHandlers = new Lazy<Dictionary<string, LoggingApplicationHandler>>();
        public Lazy<Dictionary<string, LoggingApplicationHandler>> OtherLoggingApplicationHandlers
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(OtherLoggingApplicationHandlers));
                return _otherLoggingApplicationHandlers;
            }
        }

        #endregion Other Handlers Properties

        #region Default Traces Handlers Properties

        ILoggingTraceHandler ILoggingManager.DefaultLoggingTraceHandler => DefaultLoggingTraceHandler;

        public LoggingTraceHandler DefaultLoggingTraceHandler
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(DefaultLoggingTraceHandler));
                return _defaultLoggingTraceHandler;
            }
        }

        #endregion Default Traces Handlers Properties

        #region Stdk Framework Reserved Traces Handlers Properties

        ILoggingTraceHandler ILoggingManager.CalviliaFrameworkLoggingTraceHandler => CalviliaFrameworkLoggingTraceHandler;

        public LoggingTraceHandler CalviliaFrameworkLoggingTraceHandler
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(CalviliaFrameworkLoggingTraceHandler));
                return _stdkReservedLoggingTraceHandler;
            }
        }

        #endregion Stdk Framework Reserved Traces Handlers Properties

        #region Other Handlers Properties

        private readonly Lazy<Dictionary<string, LoggingTraceHandler>> _otherLoggingTraceHandlers = new Lazy<Dictionary<string, LoggingTraceHandler>>();
        public Lazy<Dictionary<string, LoggingTraceHandler>> OtherLoggingTraceHandlers
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(OtherLoggingTraceHandlers));
                return _otherLoggingTraceHandlers;
            }
        }

        #endregion Other Handlers Properties

        #region Default Journal Handler Changes Properties

        ILoggingJournalHandler ILoggingManager.DefaultLoggingJournalHandler => DefaultLoggingJournalHandler;

        public LoggingJournalHandler DefaultLoggingJournalHandler
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(DefaultLoggingJournalHandler));
                return _defaultLoggingJournalHandler;
            }
        }

        private readonly Lazy<Dictionary<string, LoggingJournalHandler>> _otherLoggingJournalHandlers = new Lazy<Dictionary<string, LoggingJournalHandler>>();
        public Lazy<Dictionary<string, LoggingJournalHandler>> OtherLoggingJournalHandlers
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(OtherLoggingJournalHandlers));
                return _otherLoggingJournalHandlers;
            }
        }

        #endregion Default Journal Handler Changes Properties

        #region Default Spy Changes Properties

        ILoggingSpyHandler ILoggingManager.DefaultLoggingSpyHandler => DefaultLoggingSpyHandler;

        public LoggingSpyHandler DefaultLoggingSpyHandler
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(DefaultLoggingSpyHandler));
                return _defaultLoggingSpyHandler;
            }
        }

        private readonly Lazy<Dictionary<string, LoggingSpyHandler>> _otherLoggingSpyHandlers = new Lazy<Dictionary<string, LoggingSpyHandler>>();
        public Lazy<Dictionary<string, LoggingSpyHandler>> OtherLoggingSpyHandlers
        {
            get
            {
                Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(OtherLoggingSpyHandlers));
                return _otherLoggingSpyHandlers;
            }
        }

        #endregion Default Spy Changes Properties

        #endregion Fields and Properties

        #region Constructors

        #region Parameterless Constructor

        /// <summary>
        /// Delegates to the configuration constructor with
        /// CalviliaLoggingConfiguration.CloudDefault.
        /// </summary>
        public LoggingManager()
            : this(CalviliaLoggingConfiguration.CloudDefault)
        {
        }

        #endregion Parameterless Constructor

        #region Configuration Constructor

        /// <summary>
        /// Validates the configuration, creates the six fixed handlers from it, and enables the
        /// reserved trace handler only when the temp-directory toggle file is present. All handlers
        /// receive the same additional target factories, or an empty sequence when the
        /// configuration has none.
        /// </summary>
        public LoggingManager(CalviliaLoggingConfiguration loggingConfiguration)
        {
            Guard.ArgumentNotNull(loggingConfiguration, nameof(loggingConfiguration));

            if (!loggingConfiguration.IsValid())
            {
                // A null message list makes the ?. expression null, and null != true holds, so
                // that case also gets the plain exception without an inner one.
                if (loggingConfiguration.validationErrorMessages?.Exists(m => !string.IsNullOrWhiteSpace(m)) != true)
                {
                    throw new ArgumentException("Passed configuration is not valid", nameof(loggingConfiguration));
                }
                else
                {
                    // Blank entries are dropped before joining. For example, messages "", "A" and
                    // "B" give an inner message of "A\nB".
                    var exception = new ArgumentException(string.Join("\n", loggingConfiguration.validationErrorMessages.Where(m => !string.IsNullOrEmpty(m))));
                    throw new ArgumentException("Passed configuration is not valid", nameof(loggingConfiguration), exception);
                }
            }

            // Counted only after validation, so a rejected configuration leaves the shared count
            // unchanged.
            Interlocked.Increment(ref _instanceCounter);

            // NLog setting for the whole process: errors raised inside NLog are swallowed rather
            // than thrown. It affects every NLog logger, not just this manager's.
            LogManager.ThrowExceptions = false;

            // unless specifically defined , no additional target handled are considered
            var additionalTargetFactories = loggingConfiguration.AdditionalTargetFactories ?? Enumerable.Empty<ITargetFactory>();

            // Default Applicaiton Handler
            _defaultLoggingApplicationHandler = new LoggingApplicationHandler(
                    DEFAULT_APPLICATION_HANDLER_NAME,
                    additionalTargetFactories,
                    loggingConfiguration.DefaultApplicationHandlerConfiguration);

            // Default Journal Handler
            _defaultLoggingJournalHandler = new LoggingJournalHandler(
                    DEFAULT_JOURNAL_HANDLER_NAME,
                    additionalTargetFactories,
                    loggingConfiguration.DefaultJournalHandlerConfiguration);

            // Default Spy Handler
            _defaultLoggingSpyHandler = new LoggingSpyHandler(
                    DEFAULT_SPY_HANDLER_NAME,
                    additionalTargetFactories,
                    loggingConfiguration.DefaultSpyHandlerConfiguration);

            // Default Traces Handler
            _defaultLoggingTraceHandler = new LoggingTraceHandler(
                    DEFAULT_TRACE_HANDLER_NAME,
                    additionalTargetFactories,
                    loggingConfiguration.DefaultTracesHandlerConfiguration);

            // Stdk Framework Application Handler
            _stdkReservedLoggingApplicationHandler = new LoggingApplicationHandler(
                    STDK_RESERVED_APPLICATION_HANDLER_NAME,
                    additionalTargetFactories,
                    loggingConfiguration.CalviliaApplicationHandlerConfiguration);

            // Stdk Framework Traces Handler
            _stdkReservedLoggingTraceHandler = new LoggingTraceHandler(
                    STDK_RESERVED_TRACE_HANDLER_NAME,
                    additionalTargetFactories,
                    loggingConfiguration.CalviliaTracesHandlerConfiguration)
            {
                IsActive = File.Exists(Path.Combine(Path.GetTempPath(), STDK_TRACES_FILE_TOGGLE_NAME))
            };
        }

        #endregion Configuration Constructor

        #endregion Constructors

        #region Log Managing methods

        #region Dispose Handling

        /// <summary>
        /// Standard dispose pattern: release managed handlers, then tell the GC that no
        /// finalization is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the caller that moves the flag from 0 to 1 does the work, so repeated or
            // concurrent Dispose calls are harmless. With disposing false, the flag is still set
            // but no handlers are touched.
            if (Interlocked.CompareExchange(ref _disposedFlag, 1, 0) == 0 && disposing)
            {
                // Written through the field rather than the property, because the flag is already
                // set and the property's disposal check would see the manager as disposed. It must
                // run before RemoveLoggingRules disposes this handler.
                _stdkReservedLoggingTraceHandler.Message("{0}.{1}", new object[] { _logMessagePrefix, nameof(Dispose) });
                RemoveLoggingRules();

                // LogManager.Shutdown flushes and closes NLog targets process-wide. Gating it on
                // the count keeps other live managers logging until the last one is disposed.
                if (Interlocked.Decrement(ref _instanceCounter) == 0)
                {
                    LogManager.Shutdown();
                }
            }
        }

        /// <summary>
        /// Disposes the six fixed handlers first, then every registered extra handler of each kind.
        /// </summary>
        protected void RemoveLoggingRules()
        {
            _defaultLoggingApplicationHandler.Dispose();
            _defaultLoggingJournalHandler.Dispose();
            _defaultLoggingSpyHandler.Dispose();
            _defaultLoggingTraceHandler.Dispose();
            _stdkReservedLoggingApplicationHandler.Dispose();
            _stdkReservedLoggingTraceHandler.Dispose();

            // dispose logging configurations
            if (_otherLoggingApplicationHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingApplicationHandler> oneConfigurableLoggingHandler in _otherLoggingApplicationHandlers.Value)
                {
                    oneConfigurableLoggingHandler.Value.Dispose();
                }
            }

            if (_otherLoggingJournalHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingJournalHandler> oneConfigurableLoggingHandler in _otherLoggingJournalHandlers.Value)
                {
                    oneConfigurableLoggingHandler.Value.Dispose();
                }
            }

            if (_otherLoggingSpyHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingSpyHandler> oneConfigurableLoggingHandler in _otherLoggingSpyHandlers.Value)
                {
                    oneConfigurableLoggingHandler.Value.Dispose();
                }
            }

            if (_otherLoggingTraceHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingTraceHandler> oneConfigurableLoggingHandler in _otherLoggingTraceHandlers.Value)
                {
                    oneConfigurableLoggingHandler.Value.Dispose();
                }
            }
        }

        #endregion Dispose Handling

        #region Log Querying

        /// <summary>
        /// Overloads without the flag include the reserved handlers' entries.
        /// </summary>
        public IEnumerable<LoggingMessage> GetAllLogEntries()
            => GetAllLogEntries(true);

        /// <summary>
        /// Records the call on the reserved trace handler, then returns the merged sequence from
        /// all selected handlers.
        /// </summary>
        public IEnumerable<LoggingMessage> GetAllLogEntries(bool includeStdkInternalLogs)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(GetAllLogEntries));
            CalviliaFrameworkLoggingTraceHandler.Message("{0}.{1}", new object[] { _logMessagePrefix, nameof(GetAllLogEntries) });

            return ReadLogsFromAllHandlers(includeStdkInternalLogs);
        }

        public IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount) => FindLatestLogEntries(maxCount, true);

        public IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount, bool includeStdkInternalLogs)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(FindLatestLogEntries));
            // A negative count is rejected. Zero yields an empty sequence, and a count larger than
            // the merged total returns everything. For example, 10 merged entries with maxCount 3
            // give the last three.
            Guard.ArgumentNotNegativeValue(maxCount, nameof(maxCount));
            CalviliaFrameworkLoggingTraceHandler.Message("{0}.{1}", new object[] { _logMessagePrefix, nameof(FindLatestLogEntries) });

            // TakeLast picks the newest entries only if the merged sequence ends with the most
            // recent ones.
            return ReadLogsFromAllHandlers(includeStdkInternalLogs).TakeLast(maxCount);
        }

        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive)
            => FindLogEntriesByTimeStamp(fromExclusive, toInclusive, true);

        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive, bool includeStdkInternalLogs)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(FindLogEntriesByTimeStamp));

            // Equal bounds are allowed but select nothing, since an entry cannot be both after and
            // at the same instant.
            if (fromExclusive > toInclusive)
            {
                throw new ArgumentException("End date for the log period may not be anterior to the period start date.", nameof(toInclusive));
            }

            CalviliaFrameworkLoggingTraceHandler.Message("{0}.{1}", new object[] { _logMessagePrefix, nameof(FindLogEntriesByTimeStamp) });

            // Both bounds are converted to UTC after the order check. A value of kind Unspecified
            // is treated as local time by ToUniversalTime.
            fromExclusive = fromExclusive.ToUniversalTime();
            toInclusive = toInclusive.ToUniversalTime();

            // SkipWhile and TakeWhile form a window only over a sequence in ascending time order,
            // and reading stops at the first entry past the upper bound. Example with bounds 10:00
            // and 10:05: entries 09:59, 10:00, 10:03, 10:05, 10:06 yield 10:03 and 10:05.
            return ReadLogsFromAllHandlers(includeStdkInternalLogs)
                .SkipWhile(oneMessage => oneMessage.TimeStamp <= fromExclusive)
                .TakeWhile(oneMessage => oneMessage.TimeStamp <= toInclusive);
        }

        #endregion Log Querying

        #region Log Export

        public DisposingDictionary<string, Stream> ExportLogs()
            => ExportLogs(true);

        /// <summary>
        /// The result is filled in this order: application, trace, journal, then spy handlers.
        /// Fixed handlers are keyed by their property names and extra handlers by their dictionary
        /// keys. Reserved handlers are added only when includeStdkInternalLogs is true.
        /// </summary>
        public DisposingDictionary<string, Stream> ExportLogs(bool includeStdkInternalLogs)
        {
            Fence.CheckCallerNotDisposed(IsDisposed, nameof(LoggingManager), nameof(ExportLogs));
            CalviliaFrameworkLoggingTraceHandler.Message("{0}.{1}", new object[] { _logMessagePrefix, nameof(ExportLogs) });
            var result = new DisposingDictionary<string, Stream>();

            // Handlers are read through the properties, so each access repeats the disposal check.
            result.Add(nameof(DefaultLoggingApplicationHandler), DefaultLoggingApplicationHandler.ExportLogs());

            if (includeStdkInternalLogs)
            {
                result.Add(nameof(CalviliaFrameworkLoggingApplicationHandler), CalviliaFrameworkLoggingApplicationHandler.ExportLogs());
            }

            // Extra handlers are exported only if their dictionary was ever created.
            if (OtherLoggingApplicationHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingApplicationHandler> otherHandler in OtherLoggingApplicationHandlers.Value)
                {
                    result.Add(otherHandler.Key, otherHandler.Value.ExportLogs());
                }
            }

            result.Add(nameof(DefaultLoggingTraceHandler), DefaultLoggingTraceHandler.ExportLogs());

            if (includeStdkInternalLogs)
            {
                result.Add(nameof(CalviliaFrameworkLoggingTraceHandler), CalviliaFrameworkLoggingTraceHandler.ExportLogs());
            }

            if (OtherLoggingTraceHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingTraceHandler> otherHandler in OtherLoggingTraceHandlers.Value)
                {
                    result.Add(otherHandler.Key, otherHandler.Value.ExportLogs());
                }
            }

            result.Add(nameof(DefaultLoggingJournalHandler), DefaultLoggingJournalHandler.ExportLogs());
            if (OtherLoggingJournalHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingJournalHandler> otherHandler in OtherLoggingJournalHandlers.Value)
                {
                    result.Add(otherHandler.Key, otherHandler.Value.ExportLogs());
                }
            }

            result.Add(nameof(DefaultLoggingSpyHandler), DefaultLoggingSpyHandler.ExportLogs());
            if (OtherLoggingSpyHandlers.IsValueCreated)
            {
                foreach (KeyValuePair<string, LoggingSpyHandler> otherHandler in OtherLoggingSpyHandlers.Value)
                {
                    result.Add(otherHandler.Key, otherHandler.Value.ExportLogs());
                }
            }

            return result;
        }

        #endregion Log Export

        /// <summary>
        /// The list order is application, journal, spy, trace, with registered extras after each
        /// default and the two reserved handlers appended last when requested. Merging the separate
        /// storages is left entirely to LogReaderManager.ReadSynchronizedLogStorages.
        /// </summary>
        private IEnumerable<LoggingMessage> ReadLogsFromAllHandlers(bool includeStdkReservedHandlers)
        {
            var queryableHandlers = new List<IQueryableLogStorage>
            {
                DefaultLoggingApplicationHandler
            };

            if (OtherLoggingApplicationHandlers.IsValueCreated)
                queryableHandlers.AddRange(OtherLoggingApplicationHandlers.Value.Values);

            queryableHandlers.Add(DefaultLoggingJournalHandler);

            if (OtherLoggingJournalHandlers.IsValueCreated)
                queryableHandlers.AddRange(OtherLoggingJournalHandlers.Value.Values);

            queryableHandlers.Add(DefaultLoggingSpyHandler);

            if (OtherLoggingSpyHandlers.IsValueCreated)
                queryableHandlers.AddRange(OtherLoggingSpyHandlers.Value.Values);

            queryableHandlers.Add(DefaultLoggingTraceHandler);

            if (OtherLoggingTraceHandlers.IsValueCreated)
                queryableHandlers.AddRange(OtherLoggingTraceHandlers.Value.Values);

            // Unlike ExportLogs, this flag governs both reserved handlers together, placing them
            // at the end of the list.
            if (includeStdkReservedHandlers)
            {
                queryableHandlers.Add(CalviliaFrameworkLoggingApplicationHandler);
                queryableHandlers.Add(CalviliaFrameworkLoggingTraceHandler);
            }

            // We use a dedicated class to deal with the complexity of reading multiple logs concurrently
            return LogReaderManager.ReadSynchronizedLogStorages(queryableHandlers);
        }

        #endregion Log Managing methods
        /// <summary>
        /// Evaluates to "DradeZa.Calvilia.Base.Logging.Manager: LoggingManager". The current culture
        /// does not change these strings. Being static, it is set before any instance uses it, even
        /// though it is declared last.
        /// </summary>
        private static readonly string _logMessagePrefix = string.Format(CultureInfo.CurrentCulture, "{0}: {1}", typeof(LoggingManager).Namespace, nameof(LoggingManager));
    }
}
