/*
 * Bundles what a timed trace needs: the stopwatch that measures it, custom key/value properties,
 * and a message format with its arguments. All properties are get-only, so the values are fixed
 * once the handle is built.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    public class LoggingTraceHandle : ILoggingTraceHandle
    {
        #region Public Properties

        public IEnumerable<KeyValuePair<string, string>> CustomProperties { get; }
        public string MessageFormat { get; }
        public object[] MessageFormatArguments { get; }
        public Stopwatch Stopwatch { get; }

        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Only the stopwatch is guarded. The properties, format and arguments are stored as given.
        /// Because of params, a caller who passes no arguments gets an empty array.
        /// </summary>
        public LoggingTraceHandle(Stopwatch stopwatch, IEnumerable<KeyValuePair<string, string>> customProperties, string messageFormat, params object[] formatArguments)
        {
            Guard.ArgumentNotNull(stopwatch, nameof(stopwatch));
            CustomProperties = customProperties;
            MessageFormat = messageFormat;
            MessageFormatArguments = formatArguments;
            Stopwatch = stopwatch;
        }

        #endregion Public Constructors
    }
}
