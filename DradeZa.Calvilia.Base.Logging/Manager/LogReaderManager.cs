/*
 * Merges the log messages of several queryable storages into one stream ordered by TimeStamp,
 * keeping one lazy enumerator per storage. As an iterator, it does no work until it is enumerated,
 * and its finally block disposes the remaining enumerators when enumeration ends, fails or is
 * abandoned early.
 */
using System.Collections.Generic;
using System.Linq;

using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Manager
{
    /// <summary>
    /// Reading manager for loadable logs.
    /// </summary>
    internal static class LogReaderManager
    {
        /// <summary>
        /// Reads the logs synchronized.
        /// </summary>
        /// <param name="queryableStorages">The log feeds.</param>
        /// <returns>The log messages of all storages ordered by timestamp.</returns>
        public static IEnumerable<LoggingMessage> ReadSynchronizedLogStorages(IEnumerable<IQueryableLogStorage> queryableStorages)
        {
            var logEnumerators = new List<IEnumerator<LoggingMessage>>();

            try
            {
                // Each storage gets exactly one enumerator, created on the first MoveNext of the
                // merged sequence.
                logEnumerators.AddRange(queryableStorages.Select(oneLogStorage => oneLogStorage.GetAllLogEntries().GetEnumerator()));

                // MoveNext places each enumerator on its first entry; storages without entries are
                // disposed and dropped. ToList is needed because the list is changed inside the
                // loop.
                foreach (var emptyContainer in logEnumerators.Where(oneEnumerator => !oneEnumerator.MoveNext()).ToList())
                {
                    emptyContainer.Dispose();
                    logEnumerators.Remove(emptyContainer);
                }

                while (logEnumerators.Count > 0)
                {
                    // The enumerators returned for the current smallest TimeStamp each yield their
                    // current message; only those are advanced, so the others keep their entry for
                    // the next round.
                    var nextLogContainer = logEnumerators.MinByWithTies(oneEnumerator => oneEnumerator.Current.TimeStamp);
                    foreach (var oneContainer in nextLogContainer)
                    {
                        yield return oneContainer.Current;
                    }

                    // The yielded enumerators move to their next entry, and any that are exhausted
                    // are disposed and removed, which ends the loop once all storages are empty.
                    foreach (var emptyContainer in nextLogContainer.Where(oneContainer => !oneContainer.MoveNext()).ToList())
                    {
                        emptyContainer.Dispose();
                        logEnumerators.Remove(emptyContainer);
                    }
                }
            }
            finally
            {
                // Disposes the enumerators still held, for example when the consumer stops reading
                // early.
                logEnumerators.ForEach(oneEnumerator => { oneEnumerator.Dispose(); });
            }
        }
    }
}
