/*
 * Computes retry delays in milliseconds that grow linearly: an initial delay plus a fixed growth
 * for each attempt, capped when a maximum is set. The constructor requires all four settings to be
 * non-negative.
 */
using System;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class LinearWaitAndRetryConfiguration : IRetryConfiguration
    {
        public LinearWaitAndRetryConfiguration(int retryCount, int initialDelay, int delayGrowth, int maxDelay)
        {
            Guard.ArgumentNotNegativeValue(delayGrowth, "delayGrowth");
            Guard.ArgumentNotNegativeValue(initialDelay, "initialDelay");
            Guard.ArgumentNotNegativeValue(retryCount, "retryCount");
            Guard.ArgumentNotNegativeValue(maxDelay, "maxDelay");

            DelayGrowth = delayGrowth;
            InitialDelay = initialDelay;
            RetryCount = retryCount;
            MaxDelay = maxDelay;
        }

        /// <summary>
        /// Fixed-delay shorthand with zero growth and a cap equal to the delay, so every attempt
        /// waits exactly delay ms. With a delay of 0, every wait is 0.
        /// </summary>
        public LinearWaitAndRetryConfiguration(int retryCount, int delay) : this(retryCount, delay, 0, delay)
        {

        }

        public int DelayGrowth { get; }

        public int InitialDelay { get; }

        public int RetryCount { get; }

        public int MaxDelay { get; }

        public TimeSpan ComputeTimespan(int retryAttempt)
        {
            Guard.ArgumentNotNegativeValue(retryAttempt, "retryAttempt");

            // Example: InitialDelay 200 and DelayGrowth 100 at attempt 3 give 200 + 3 * 100 = 500
            // ms.
            int delay = InitialDelay + retryAttempt * DelayGrowth;
            // A MaxDelay of zero turns the cap off. With MaxDelay 400, the 500 ms above becomes
            // 400.
            if (MaxDelay > 0)
            {
                delay = Math.Min(delay, MaxDelay);
            }

            return TimeSpan.FromMilliseconds(delay);
        }
    }
}
