/*
 * Declares read-only queries over stored log messages: the latest entries up to a count, entries
 * between two timestamps, or every entry.
 */
using System;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    public interface IQueryableLogStorage
    {
        IEnumerable<LoggingMessage> FindLatestLogEntries(int maxCount);
        IEnumerable<LoggingMessage> FindLogEntriesByTimeStamp(DateTime fromExclusive, DateTime toInclusive);
        IEnumerable<LoggingMessage> GetAllLogEntries();
    }
}
