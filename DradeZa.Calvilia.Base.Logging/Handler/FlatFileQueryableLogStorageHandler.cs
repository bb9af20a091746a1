/*
 * Answers log queries over a flat file where each line is one JSON-serialized LoggingMessage:
 * FlatFileReadingHandler supplies the lines, they are deserialized, and LINQ then filters them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DradeZa.Calvilia.Base.Logging.Model;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    public class FlatFileQueryableLogStorageHandler : IQueryableLogStorage
    {
        readonly FlatFileReadingHandler _readingHandler;
        
        public FlatFileQueryableLogStorageHandler(string filePath)
        {
            Guard.ArgumentNotFileNotFound(filePath, "filePath");

            _readingHandler = new FlatFileReadingHandler(filePath);
        }

        public IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount)
        {
            return ReadLogs().TakeLast(maxCount);
        }

        public IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive)
        {
            // Both bounds are moved to UTC before comparing; a value of unspecified kind is
            // treated as local time.
            fromExclusive = fromExclusive.ToUniversalTime();
            toInclusive = toInclusive.ToUniversalTime();

            // SkipWhile and TakeWhile assume entries are in ascending time order: with stamps 10,
            // 11, 12, 13 and the range (10, 12], the result is 11 and 12, and reading stops at 13.
            return ReadLogs()
                .SkipWhile(oneMessage => oneMessage.TimeStamp <= fromExclusive)
                .TakeWhile(oneMessage => oneMessage.TimeStamp <= toInclusive);
        }

        public IEnumerable<LoggingMessage> GetAllLogEntries()
        {
            return ReadLogs();
        }

        private IEnumerable<LoggingMessage> ReadLogs()
        {
            // Lazy: the file is read again on every enumeration. An empty or blank line
            // deserializes to null and is skipped.
            return _readingHandler.GetLogLines().Select(JsonConvert.DeserializeObject<LoggingMessage>).Where(oneMessage => oneMessage != null);
        }
    }
}
