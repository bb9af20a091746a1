/*
 * Computes retry delays in milliseconds that double on each attempt, starting from an initial
 * delay and capped by a maximum when one is set. Retry count, initial delay and maximum must all
 * be non-negative.
 */
using System;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class ExponentialWaitAndRetryConfiguration : IRetryConfiguration
    {
        public ExponentialWaitAndRetryConfiguration(int retryCount, int initialDelay, int maxDelay)
        {
            Guard.ArgumentNotNegativeValue(maxDelay, "maxDelay");
            Guard.ArgumentNotNegativeValue(initialDelay, "initialDelay");
            Guard.ArgumentNotNegativeValue(retryCount, "retryCount");

            MaxDelay = maxDelay;
            InitialDelay = initialDelay;
            RetryCount = retryCount;
        }

        public int MaxDelay { get; }

        public int InitialDelay { get; }

        public int RetryCount { get; }

        public TimeSpan ComputeTimespan(int retryAttempt)
        {
            Guard.ArgumentNotNegativeValue(retryAttempt, "retryAttempt");

            // Example: InitialDelay 100 at attempt 3 gives 2^3 * 100 = 800 ms, and attempt 0 gives
            // 100 ms.
            double delay = Math.Pow(2.0, retryAttempt) * InitialDelay;
            // A MaxDelay of zero means no cap, so 800 ms stays 800. With MaxDelay 500, the 800 ms
            // becomes 500.
            if (MaxDelay > 0)
            {
                delay = Math.Min(MaxDelay, delay);
            }

            return TimeSpan.FromMilliseconds(delay);
        }
    }
}
