using DradeZa.Calvilia.Base.Utility;
using System;
using System.Threading;

namespace DradeZa.Calvilia.Base.Configuration
{
    /// <summary>
    /// Provides extensions to the ReaderWriterLockSlim class.
    /// </summary>
    internal static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Enters the reader lock or throws an exception if the lock cannot be acquired within the given timeout.
        /// </summary>
        /// <param name="theLock">The lock to enter.</param>
        /// <param name="timeout">The timeout in milliseconds.</param>
        internal static void EnterReaderLockOrThrow(this ReaderWriterLockSlim theLock, int timeout = Constants.LISTS_LOCK_TIMEOUT)
        {
            // The default timeout is LISTS_LOCK_TIMEOUT, 1000 ms; a timeout of -1 waits
            // indefinitely, and other negative values make the lock throw.
            Guard.ArgumentNotNull(theLock, nameof(theLock));

            // On success the caller owns the read lock and must release it with ExitReadLock; on
            // timeout nothing is held.
            if (!theLock.TryEnterReadLock(timeout))
            {
                throw new TimeoutException("Failed to acquire read lock within timeout.");
            }
        }

        /// <summary>
        /// Enters the writer lock or throws an exception if the lock cannot be acquired within the given timeout.
        /// </summary>
        /// <param name="theLock">The lock to enter.</param>
        /// <param name="timeout">The timeout in milliseconds.</param>
        internal static void EnterWriterLockOrThrow(this ReaderWriterLockSlim theLock, int timeout = Constants.LISTS_LOCK_TIMEOUT)
        {
            Guard.ArgumentNotNull(theLock, nameof(theLock));

            // A writer blocks while readers hold the lock, so long read sections can push this
            // past the timeout; on success the caller must call ExitWriteLock.
            if (!theLock.TryEnterWriteLock(timeout))
            {
                throw new TimeoutException("Failed to acquire write lock within timeout.");
            }
        }

        /// <summary>
        /// Enters the upgradeable read lock or throws an exception if the lock cannot be acquired within the given timeout.
        /// </summary>
        /// <param name="theLock">The lock to enter.</param>
        /// <param name="timeout">The timeout in milliseconds.</param>
        internal static void EnterUpgradeableReadLockOrThrow(this ReaderWriterLockSlim theLock, int timeout = Constants.LISTS_LOCK_TIMEOUT)
        {
            Guard.ArgumentNotNull(theLock, nameof(theLock));

            // Only one thread at a time may hold the upgradeable lock; on success the caller must
            // call ExitUpgradeableReadLock.
            if (!theLock.TryEnterUpgradeableReadLock(timeout))
            {
                throw new TimeoutException("Failed to acquire upgradeable read lock within timeout");
            }
        }
    }
}
