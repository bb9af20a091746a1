/*
 * Defines try-pattern delegates that return a single item or a batch through out parameters.
 */
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Utility.Model
{
    internal delegate bool AutonomousBufferHandlerItemRetrievalDelegate<T>(out T item);
    internal delegate bool AutonomousBufferHandlerBatchedItemRetrievalDelegate<T>(int batchSize, out IEnumerable<T> items);
}
