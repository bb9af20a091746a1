using System;
using System.CodeDom.Compiler;
using System.Threading;

namespace DradeZa.Calvilia.Base.Utility.Handler
{
    /// <summary>
    /// Runs an action once after a burst of <see cref="Defer"/> calls: when no call came for the
    /// quiet period, or at the latest when the maximum delay since the first call has passed.
    /// <see cref="Flush"/> runs a pending action at once; after <see cref="Dispose"/> nothing runs.
    /// </summary>
    [GeneratedCode("Utility", "1.0")]
    sealed class DeferredActionHandler : IDisposable
    {
        private readonly object _stateLock = new object();
        private readonly object _runLock = new object();
        private readonly Action _action;
        private readonly TimeSpan _quietPeriod;
        private readonly TimeSpan _maximumDelay;
        private readonly Timer _timer;
        private DateTime _firstDeferral;
        private bool _pending;
        private bool _disposed;

        public DeferredActionHandler(Action action, TimeSpan quietPeriod, TimeSpan maximumDelay)
        {
            Guard.ArgumentNotNull(action, nameof(action));
            _action = action;
            _quietPeriod = quietPeriod;
            _maximumDelay = maximumDelay;
            _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Requests the action; the timer restarts with the quiet period, but never beyond the
        /// maximum delay counted from the first request of the burst.
        /// </summary>
        public void Defer()
        {
            lock (_stateLock)
            {
                if (_disposed)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                if (!_pending)
                {
                    _pending = true;
                    _firstDeferral = now;
                }

                var untilLatest = _firstDeferral + _maximumDelay - now;
                var dueTime = untilLatest < _quietPeriod ? untilLatest : _quietPeriod;
                _timer.Change(dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Runs the pending action now, on the calling thread; does nothing when none is pending.
        /// </summary>
        public void Flush()
        {
            lock (_runLock)
            {
                lock (_stateLock)
                {
                    if (!_pending)
                    {
                        return;
                    }

                    _pending = false;
                    if (!_disposed)
                    {
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }

                _action();
            }
        }

        /// <summary>
        /// Stops the timer; a pending action is dropped unless flushed before.
        /// </summary>
        public void Dispose()
        {
            lock (_stateLock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _pending = false;
                _timer.Dispose();
            }
        }
    }
}
