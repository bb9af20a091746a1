/*
 * Factory contract for fault handlers. Each handler is built from a retry policy and a set of
 * exception detection rules. Result handlers also take a result predicate and are typed to
 * TResult.
 */
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface ITransientFaultManager
    {
        ITransientExceptionFaultHandler CreateExceptionHandler(IRetryConfiguration retryConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration);

        /// <summary>
        /// Same as the overload above, plus a callback configuration typed as the base
        /// IRetryCallbackConfiguration. The sync, async, result and plain callback contracts all
        /// extend that base, so any of them fits here.
        /// </summary>
        ITransientExceptionFaultHandler CreateExceptionHandler(IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration);

        /// <summary>
        /// Combines a result predicate with the exception rules and returns a handler typed to
        /// TResult.
        /// </summary>
        ITransientResultFaultHandler<TResult> CreateResultHandler<TResult>(IRetryConfiguration retryConfiguration, IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionFaultDetectionConfiguration);

        /// <summary>
        /// Same as the overload above, plus a callback configuration of the shared base type.
        /// </summary>
        ITransientResultFaultHandler<TResult> CreateResultHandler<TResult>(IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration, IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionFaultDetectionConfiguration);
    }
}
