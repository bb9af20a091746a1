// Stand-in for DebounceDispatcher (package DebounceThrottle, not served here).
// Only the members this program calls. A real debounce: each call restarts the interval, and
// only the action of the last call runs, once the interval has passed without a new call.
using System;
using System.Threading;

namespace DebounceThrottle
{
    public class DebounceDispatcher
    {
        private readonly int _interval;
        private readonly object _lock = new object();
        private readonly Timer _timer;
        private Action _action;

        public DebounceDispatcher(int interval)
        {
            _interval = interval;
            _timer = new Timer(_ => Run());
        }

        public void Debounce(Action action)
        {
            lock (_lock)
            {
                _action = action;
                _timer.Change(_interval, Timeout.Infinite);
            }
        }

        private void Run()
        {
            Action action;
            lock (_lock)
            {
                action = _action;
                _action = null;
            }

            action?.Invoke();
        }
    }
}
