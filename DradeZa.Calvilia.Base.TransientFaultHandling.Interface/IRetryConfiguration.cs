/*
 * Retry policy contract: the number of retries, a delay cap, and the delay to wait before a given
 * attempt.
 */
using System;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface IRetryConfiguration
    {
        int RetryCount { get; }

        int MaxDelay { get; }

        TimeSpan ComputeTimespan(int retryAttempt);
    }
}
