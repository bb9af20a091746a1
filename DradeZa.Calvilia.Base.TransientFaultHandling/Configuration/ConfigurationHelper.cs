using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using DradeZa.Calvilia.Base.TransientFaultHandling.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Configuration
{
    internal static class ConfigurationHelper
    {
        #region DECLARATIONS
        // Used to share the retry attempt between different callbacks or evaluators
        // IMPORTANT: do not modify the key (implicit communication),
        // when changing method, don't forget to adapt calling library
        const string KEY_RETRY_ATTEMPT = "RetryAttempt";

        #endregion

        #region METHODS
        internal static PolicyBuilder GetConfiguredPolicyBuilder(List<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration)
        {
            Guard.ArgumentNotNullOrEmpty(exceptionDetectionConfiguration, nameof(exceptionDetectionConfiguration));

            // Entries are split by IsInner so top-level and inner matching can be combined on one
            // builder. The guard above rejects an empty list, so at least one of the two lists is
            // filled.
            var topExceptions = exceptionDetectionConfiguration.Where(ex => !ex.IsInner).ToList();
            var innerExceptions = exceptionDetectionConfiguration.Where(ex => ex.IsInner).ToList();

            // I cant find a way to add OrInner to the builder as it is very different from "Or"
            if (topExceptions.Any() && innerExceptions.Any())
            {
                // Both sets are needed here: Handle matches the thrown exception's exact type
                // against the top entries, and OrInner also checks inner exceptions against the
                // inner entries. Types match exactly, so a derived exception type is not handled
                // unless it is listed itself.
                return Policy
                    .Handle<Exception>(ex => topExceptions.Any(elt => elt.ExceptionType == ex.GetType()))
                    .OrInner<Exception>(ex => innerExceptions.Any(elt => elt.ExceptionType == ex.GetType()));
            }

            if (innerExceptions.Any())
            {
                return Policy
                    .HandleInner<Exception>(ex => innerExceptions.Any(elt => elt.ExceptionType == ex.GetType()));
            }

            // Reached only when no entry is inner, so topExceptions is not empty here.
            return Policy
                .Handle<Exception>(ex => topExceptions.Any(elt => elt.ExceptionType == ex.GetType()));
        }

        /// <summary>
        /// Both arguments must be non-null, but unlike the overload above the exception list may be
        /// empty.
        /// </summary>
        internal static PolicyBuilder<TResult> GetConfiguredPolicyBuilder<TResult>(List<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration, IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration)
        {
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, nameof(exceptionDetectionConfiguration));
            Guard.ArgumentNotNull(resultFaultDetectionConfiguration, nameof(resultFaultDetectionConfiguration));
            
            // An empty exception list is allowed only for result policies; then only the result
            // evaluator decides, because the non-generic overload would reject an empty list.
            if (!exceptionDetectionConfiguration.Any())
            {
                return Policy.HandleResult(resultFaultDetectionConfiguration.ResultEvaluator);
            }
            
            // Exceptions and results are joined with OrResult, so either a matching exception or a
            // result the evaluator flags will start a retry.
            return GetConfiguredPolicyBuilder(exceptionDetectionConfiguration).OrResult(resultFaultDetectionConfiguration.ResultEvaluator);
        }
        
        /// <summary>
        /// Builds a synchronous retry policy that makes RetryCount retries. The callback type
        /// chosen decides which callback, if any, runs before each pause; a null or unknown
        /// callback configuration leads to plain wait and retry.
        /// </summary>
        internal static RetryPolicy InternalConfigureRetryPolicy(PolicyBuilder policyBuilder, IRetryConfiguration retryConfig, IRetryCallbackConfiguration retryCallbackConfig)
        {
            int count = retryConfig.RetryCount;
            
            switch (retryCallbackConfig)
            {
                case IAsyncRetryCallbackConfiguration asyncConfig:
                    // In a synchronous policy the async callback is called but not awaited, so
                    // only a failure thrown before its first await is caught, and the retry does
                    // not wait for the callback to finish.
                    return policyBuilder.WaitAndRetry(
                        count,
                        GetDelayProvider(retryConfig),
                        (ex, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                // A failing callback must never stop the retry, so every exception
                                // is dropped here.
                                asyncConfig.Callback(ex, ts, attempt, ctx);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                case ISyncRetryCallbackConfiguration syncConfig:
                    return policyBuilder.WaitAndRetry(
                        count,
                        GetDelayProvider(retryConfig),
                        (ex, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                syncConfig.Callback(ex, ts, attempt, ctx);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                default:
                    return policyBuilder.WaitAndRetry(
                        count,
                        GetDelayProvider(retryConfig)
                    );
            }
        }
        
        /// <summary>
        /// Async version of the above; the async callback is awaited so its failures are caught
        /// too.
        /// </summary>
        internal static AsyncRetryPolicy InternalConfigureRetryPolicyAsync(PolicyBuilder policyBuilder, IRetryConfiguration retryConfig, IRetryCallbackConfiguration retryCallbackConfig)
        {
            int count = retryConfig.RetryCount;
            
            switch (retryCallbackConfig)
            {
                case IAsyncRetryCallbackConfiguration asyncConfig:
                    return policyBuilder.WaitAndRetryAsync(
                        count,
                        GetDelayProvider(retryConfig),
                        async (ex, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                // ConfigureAwait(false) keeps the retry from returning to the
                                // caller's synchronization context after the callback.
                                await asyncConfig.Callback(ex, ts, attempt, ctx).ConfigureAwait(false);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                case ISyncRetryCallbackConfiguration syncConfig:
                    // A synchronous callback is wrapped in Polly's synchronous onRetry overload,
                    // which runs before the pause.
                    return policyBuilder.WaitAndRetryAsync(
                        count,
                        GetDelayProvider(retryConfig),
                        (ex, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                syncConfig.Callback(ex, ts, attempt, ctx);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                default:
                    return policyBuilder.WaitAndRetryAsync(
                        count,
                        GetDelayProvider(retryConfig)
                    );
            }
        }
        
        /// <summary>
        /// Result version: the callback gets the faulting result and the exception, one of them
        /// usually default depending on which one started the retry.
        /// </summary>
        internal static RetryPolicy<TResult> InternalConfigureResultRetryPolicy<TResult>(PolicyBuilder<TResult> policyBuilder, IRetryConfiguration retryConfig, IRetryCallbackConfiguration retryCallbackConfig)
        {
            int count = retryConfig.RetryCount;
            
            switch (retryCallbackConfig)
            {
                case IAsyncResultRetryCallbackConfiguration<TResult> asyncConfig:
                    return policyBuilder.WaitAndRetry(
                        count,
                        GetDelayProvider(retryConfig),
                        (res, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                // As in the non-result policy, this async callback is started and
                                // not awaited.
                                asyncConfig.Callback(res.Result, res.Exception, ts, attempt, ctx);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                case ISyncResultRetryCallbackConfiguration<TResult> syncConfig:
                    return policyBuilder.WaitAndRetry(
                        count,
                        GetDelayProvider(retryConfig),
                        (res, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                syncConfig.Callback(res.Result, res.Exception, ts, attempt, ctx);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                default:
                    return policyBuilder.WaitAndRetry(
                        count,
                        GetDelayProvider(retryConfig)
                    );
            }
        }
        
        /// <summary>
        /// Async result version; both kinds of callback are guarded the same way as in the other
        /// three builders.
        /// </summary>
        internal static AsyncRetryPolicy<TResult> InternalConfigureResultRetryPolicyAsync<TResult>(PolicyBuilder<TResult> policyBuilder, IRetryConfiguration retryConfig, IRetryCallbackConfiguration retryCallbackConfig)
        {
            int count = retryConfig.RetryCount;
            
            switch (retryCallbackConfig)
            {
                case IAsyncResultRetryCallbackConfiguration<TResult> asyncConfig:
                    return policyBuilder.WaitAndRetryAsync(
                        count,
                        GetDelayProvider(retryConfig),
                        async (res, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                // Awaited so that exceptions from the async callback are caught
                                // rather than lost in an unobserved task.
                                await asyncConfig.Callback(res.Result, res.Exception, ts, attempt, ctx).ConfigureAwait(false);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                case ISyncResultRetryCallbackConfiguration<TResult> syncConfig:
                    return policyBuilder.WaitAndRetryAsync(
                        count,
                        GetDelayProvider(retryConfig),
                        (res, ts, attempt, ctx) =>
                        {
                            // Retry attempt is shared between different callbacks or evaluators
                            ctx[KEY_RETRY_ATTEMPT] = attempt;
                            
                            // We can't allow execution of the policy to fail if the callback fails
                            try
                            {
                                syncConfig.Callback(res.Result, res.Exception, ts, attempt, ctx);
                            }
                            catch
                            {
                                // Cannot rethrow because the exception is lost if configured otherwise
                            }
                        }
                    );
                default:
                    return policyBuilder.WaitAndRetryAsync(
                        count,
                        GetDelayProvider(retryConfig)
                    );
            }
        }

        /// <summary>
        /// All four builders share this provider, so every retry pause goes through the
        /// failure-safe ComputeTimeSpan.
        /// </summary>
        private static Func<int, TimeSpan> GetDelayProvider(IRetryConfiguration retryConfig)
        {
            // The delegate reads ComputeTimespan at each retry, not when the policy is
            // built, so a change to the configuration after building is picked up by the next
            // pause.
            return (retryAttempt) => ComputeTimeSpan(retryConfig.ComputeTimespan, retryAttempt);
        }

        /// <summary>
        /// Polly passes the attempt number starting from 1, so the first pause is
        /// computeTimeSpanMethod(1); for example, a method returning 2^n seconds gives pauses of 2,
        /// 4 and 8 seconds for three retries.
        /// </summary>
        internal static TimeSpan ComputeTimeSpan(Func<int, TimeSpan> computeTimeSpanMethod, int retryAttempt)
        {
            try
            {
                // Any exception from the user delay method is swallowed and turns into a zero
                // pause, so the retry carries on at once instead of failing the call being
                // protected.
                return computeTimeSpanMethod(retryAttempt);
            }
            catch
            {
                // Retry mechanism can never fail, use no pause if computation failed
                return TimeSpan.FromMilliseconds(0d);
            }
        }
        #endregion
    }
}
