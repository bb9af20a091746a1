/*
 * Reads log entries back from the file outputs of a logging configuration, either as deserialized
 * LoggingMessage objects or as raw lines copied into an in-memory stream. Each path first looks
 * for a reader by scanning the configurations in order. The first rolling or plain flat-file
 * configuration supplies an ILogReadingHandler, and any other kind is skipped. The three query
 * methods go through ReadLogs, which flushes NLog, parses each line as JSON and keeps one handler
 * name's entries; they only narrow that sequence afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using Newtonsoft.Json;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    internal static class LogReaderHandler 
    {
        /// <summary>
        /// Returns every entry of the handler name in the order the reader yields lines; nothing is
        /// read until the sequence is enumerated.
        /// </summary>
        public static IEnumerable<LoggingMessage> ReadAllLogs(IEnumerable<LoggingOutputConfiguration> outputConfigurations,
                                                              string logHandlerName,
                                                              string logType)
        {
            return ReadLogs(outputConfigurations, logHandlerName, logType);
        }

        public static IEnumerable<LoggingMessage> FindLatestLogs(IEnumerable<LoggingOutputConfiguration> outputConfigurations,
                                                                 string logHandlerName,
                                                                 string logType,
                                                                 int maxCount)
        {
            // TakeLast must see the whole filtered sequence before yielding, so all lines are
            // still read; a maxCount of 0 gives an empty result, and fewer matches than maxCount
            // returns them all.
            return ReadLogs(outputConfigurations, logHandlerName, logType)
                        .TakeLast(maxCount);
        }

        public static IEnumerable<LoggingMessage> ReadLogsByTimeStamp(IEnumerable<LoggingOutputConfiguration> outputConfigurations,
                                                                      string logHandlerName,
                                                                      string logType,
                                                                      DateTime fromExclusive,
                                                                      DateTime toInclusive)
        {
            // Both bounds are converted to UTC before comparing; a DateTime of Unspecified kind is
            // treated as local time by ToUniversalTime.
            fromExclusive = fromExclusive.ToUniversalTime();
            toInclusive = toInclusive.ToUniversalTime();

            // SkipWhile and TakeWhile rely on entries arriving in ascending TimeStamp order:
            // leading entries at or before fromExclusive are dropped, and reading stops at the
            // first entry after toInclusive.
            return ReadLogs(outputConfigurations, logHandlerName, logType)
                        .SkipWhile(oneMessage => oneMessage.TimeStamp <= fromExclusive)
                        .TakeWhile(oneMessage => oneMessage.TimeStamp <= toInclusive);
        }
        
        private static IEnumerable<LoggingMessage> ReadLogs(IEnumerable<LoggingOutputConfiguration> outputConfigurations,
                                                            string logHandlerName,
                                                            string logType)
        {
            // As an iterator, this body runs only on first enumeration, so the flush and the
            // missing-reader exception happen then, not when the public method returns; flushing
            // first pushes buffered NLog events into the files.
            LogManager.Flush();

            var readingHandler = GetLogReadingHandler(outputConfigurations, logType);
            if (readingHandler == null)
            {
                throw new InvalidOperationException("None of the provided logging configurations allows to read logs back.");
            }

            foreach (var line in readingHandler.GetLogLines())
            {
                // A line that deserializes to null is skipped, while malformed JSON is not caught
                // and ends the enumeration with the serializer's exception.
                var logMessage = JsonConvert.DeserializeObject<LoggingMessage>(line);
                // The == comparison is ordinal and case-sensitive, so names differing only in case
                // do not match.
                if ((logMessage != null)
                    && (logMessage.LogHandler == logHandlerName))
                {
                    yield return logMessage;
                }
            }
        }

        private static ILogReadingHandler GetLogReadingHandler(IEnumerable<LoggingOutputConfiguration> outputConfigurations,
                                                               string logType)
        {
            // Select is lazy, so readers are built only up to the first non-null one, and null is
            // returned when no configuration qualifies.
            return outputConfigurations.Select(oneConfig => GetReadingHandler(oneConfig, logType))
                                       .FirstOrDefault(oneHandler => oneHandler != null);
        }

        private static ILogReadingHandler GetReadingHandler(LoggingOutputConfiguration config,
                                                            string logType)
        {
            ILogReadingHandler readingHandler = null;
            // The rolling type is tested first, so it wins for any configuration passing both
            // checks; every other configuration type yields null.
            if (config is LoggingOutputRollingFlatFileConfiguration rollingConfig)
            {
                readingHandler = new RollingFileReadingHandler(rollingConfig, logType);
            }
            else if (config is LoggingOutputFlatFileConfiguration flatFileConfig)
            {
                readingHandler = new FlatFileReadingHandler(flatFileConfig.GetFilePath(logType));
            }

            return readingHandler;
        }

        /// <summary>
        /// Unlike ReadLogs this runs eagerly, copies raw lines without parsing or filtering by
        /// handler name, and throws before writing anything when no reader is found.
        /// </summary>
        internal static MemoryStream ExportLogs(IEnumerable<LoggingOutputConfiguration> outputConfigurations,
                                                string logType)
        {
            LogManager.Flush();

            var memoryStream = new MemoryStream();
            // leaveOpen is true, so disposing the writer flushes its buffer into the memory stream
            // without closing it.
            using (var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8, 1024, true))
            {
                var readingHandler = GetLogReadingHandler(outputConfigurations, logType);
                if (readingHandler == null)
                {
                    throw new InvalidOperationException("None of the provided logging configurations allows to read logs back.");
                }

                foreach (var line in readingHandler.GetLogLines())
                {
                    streamWriter.WriteLine(line);
                }
            }

            // Rewinding lets the caller read the exported text from the start.
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
