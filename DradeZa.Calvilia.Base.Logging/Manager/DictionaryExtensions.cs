/*
 * Adds a handler to a name-keyed dictionary under the handler's own Name. There is one overload
 * each for application, journal, spy and trace handlers. Each overload passes both the dictionary
 * and the handler to Guard.ArgumentNotNull before adding.
 */
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Manager
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Lets callers write dictionary.Add(handler), so the key is never spelled out separately.
        /// </summary>
        public static void Add(this Dictionary<string, LoggingApplicationHandler> handlerDictionary,
                                      LoggingApplicationHandler handler)
        {
            Guard.ArgumentNotNull(handlerDictionary, nameof(handlerDictionary));
            Guard.ArgumentNotNull( handler, nameof(handler));

            // Dictionary.Add throws ArgumentException when a handler with the same Name is already
            // present, and ArgumentNullException when Name is null, so an existing entry is never
            // replaced.
            handlerDictionary.Add(handler.Name, handler);
        }


        public static void Add(this Dictionary<string, LoggingJournalHandler> handlerDictionary,
                                      LoggingJournalHandler handler)
        {
            Guard.ArgumentNotNull(handlerDictionary, nameof(handlerDictionary));
            Guard.ArgumentNotNull( handler, nameof(handler));

            handlerDictionary.Add(handler.Name, handler);
        }


        public static void Add(this Dictionary<string, LoggingSpyHandler> handlerDictionary,
                                      LoggingSpyHandler handler)
        {
            Guard.ArgumentNotNull(handlerDictionary, nameof(handlerDictionary));
            Guard.ArgumentNotNull( handler, nameof(handler));

            handlerDictionary.Add(handler.Name, handler);
        }


        public static void Add(this Dictionary<string, LoggingTraceHandler> handlerDictionary,
                                      LoggingTraceHandler   handler)
        {
            Guard.ArgumentNotNull(handlerDictionary, nameof(handlerDictionary));
            Guard.ArgumentNotNull( handler, nameof(handler));

            handlerDictionary.Add(handler.Name, handler);
        }

    }
}
