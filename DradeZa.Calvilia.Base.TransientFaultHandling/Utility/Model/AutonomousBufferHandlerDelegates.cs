using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Utility.Model
{
    /// <summary>
    /// <para><b>AutonomousBufferHandler2 specific:</b></para>
    /// Delegate for functions that return a batch of items of type T.
    /// </summary>
    /// <typeparam name="T">The type of the items in the batch buffer.</typeparam>
    /// <param name="batchSize">The max wanted size of the batch.</param>
    /// <param name="items">[OUT] The batch of items.</param>
    /// <returns>True if more items might be available, False otherwise.</returns>
    internal delegate bool AutonomousBufferHandlerBatchedItemRetrievalDelegate<T>(int batchSize, out IEnumerable<T> items);

    /// <summary>
    /// <para><b>AutonomousBufferHandlerBase, AutonomousBufferHandler, AutonomousBufferHandler2 specific:</b></para>
    /// Delegate for functions that return one single item of type T.
    /// </summary>
    /// <typeparam name="T">The type of the item in the buffer.</typeparam>
    /// <param name="item">[OUT] The item.</param>
    /// <returns>True if an item was found, False otherwise.</returns>
    internal delegate bool AutonomousBufferHandlerItemRetrievalDelegate<T>(out T item);
}
