using System.Collections.Concurrent;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Utility.Model
{
    // These fancy delegates will be used to pull data out of any type of source, with being type save.
    delegate bool AutonomousBufferHandlerItemRetrievalDelegate<T>(out T item);
    /// <summary>
    /// Returns false when nothing could be retrieved; items holds at most batchSize entries
    /// otherwise, per the delegate's contract.
    /// </summary>
    delegate bool AutonomousBufferHandlerBatchedItemRetrievalDelegate<T>(int batchSize, out IEnumerable<T> items);
}
