/*
 * Runs delegates under Polly retry policies whose handled exceptions and results come from the
 * given detection configurations. Both constructors build a single policy builder from the
 * exception list and the result configuration. They then derive a synchronous and an asynchronous
 * retry policy from that same builder and the retry configuration; only the first constructor
 * passes a callback configuration. Execute and ExecuteAsync hand the delegate to the matching
 * policy, and the two properties let callers replace either policy with any non-null one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Polly;

using DradeZa.Calvilia.Base.TransientFaultHandling.Configuration;
using DradeZa.Calvilia.Base.TransientFaultHandling.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Handler
{
    public class TransientResultFaultHandler<TResult> : ITransientResultFaultHandler<TResult>
    {
        /// <summary>
        /// The sync and async policies are held separately, so replacing one through its property
        /// leaves the other as built, and Execute and ExecuteAsync can then follow different rules.
        /// </summary>
        private Policy<TResult> _retryPolicy;
        private AsyncPolicy<TResult> _asyncRetryPolicy;

        /// <summary>
        /// Property to access the pre-configured "Polly" <see cref="Policy"/> for syncronous calls.
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when inserted argument is null</exception>
        [CLSCompliant(false)]
        public Policy<TResult> RetryPolicy
        {
            get { return _retryPolicy; }
            
            // Guard rejects null here, so Execute never runs against a missing policy after a
            // replacement.
            set
            {
                Guard.ArgumentNotNull(value, "RetryPolicy");
                _retryPolicy = value;
            }
        }

        /// <summary>
        /// Property to access the pre-configured "Polly" <see cref="AsyncPolicy"/> for asyncronous calls.
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when inserted argument is null</exception>
        [CLSCompliant(false)]
        public AsyncPolicy<TResult> AsyncRetryPolicy
        {
            get { return _asyncRetryPolicy; }
            set
            {
                Guard.ArgumentNotNull(value, "AsyncRetryPolicy");
                _asyncRetryPolicy = value;
            }
        }

        #region Constructor
        public TransientResultFaultHandler(IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration, IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, "retryConfiguration");
            Guard.ArgumentNotNull(retryCallbackConfiguration, "retryCallbackConfiguration");
            Guard.ArgumentNotNull(resultFaultDetectionConfiguration, "resultFaultDetectionConfiguration");
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, "exceptionDetectionConfiguration");

            // The callback must implement the result-typed sync or async callback interface for
            // this TResult; anything else throws InvalidOperationException before any policy is
            // built.
            if (!(retryCallbackConfiguration is ISyncResultRetryCallbackConfiguration<TResult> || retryCallbackConfiguration is IAsyncResultRetryCallbackConfiguration<TResult>))
            {
                throw new InvalidOperationException("Passed argument IRetryCallbackConfigurationis not an instance of ISyncResultRetryCallbackConfiguration or of IAsyncResultRetryCallbackConfiguration.");
            }

            
            // The sequence is copied into a list, so it is enumerated once here; no non-empty
            // check follows, so an empty list is passed to the helper as it is.
            var faultConfigList = new List<IExceptionFaultDetectionConfiguration>(exceptionDetectionConfiguration);
            var policyBuilder = ConfigurationHelper.GetConfiguredPolicyBuilder<TResult>(faultConfigList, resultFaultDetectionConfiguration);
          
            // Both policies come from the same builder, so sync and async calls treat the same
            // exceptions and results as faults and retry by the same configuration.
            _retryPolicy = ConfigurationHelper.InternalConfigureResultRetryPolicy<TResult>(policyBuilder, retryConfiguration, retryCallbackConfiguration);
            _asyncRetryPolicy = ConfigurationHelper.InternalConfigureResultRetryPolicyAsync<TResult>(policyBuilder, retryConfiguration, retryCallbackConfiguration);
        }

        /// <summary>
        /// Variant without a callback: null is passed to both policy helpers in its place.
        /// </summary>
        public TransientResultFaultHandler(IRetryConfiguration retryConfiguration, IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, "retryConfiguration");            
            Guard.ArgumentNotNull(resultFaultDetectionConfiguration, "resultFaultDetectionConfiguration");
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, "exceptionDetectionConfiguration");

            var policyBuilder = ConfigurationHelper.GetConfiguredPolicyBuilder<TResult>(new List<IExceptionFaultDetectionConfiguration>(exceptionDetectionConfiguration), resultFaultDetectionConfiguration);
            
            _retryPolicy = ConfigurationHelper.InternalConfigureResultRetryPolicy<TResult>(policyBuilder, retryConfiguration, null);
            _asyncRetryPolicy = ConfigurationHelper.InternalConfigureResultRetryPolicyAsync<TResult>(policyBuilder, retryConfiguration, null);
        }
        #endregion Constructor
        
        /// <summary>
        /// A null action throws through Guard before the policy runs; otherwise the result is
        /// whatever the retry policy returns after its attempts.
        /// </summary>
        public TResult Execute(Func<TResult> action)
        {
            Guard.ArgumentNotNull(action, "action");

            return _retryPolicy.Execute(action);
        }

        /// <summary>
        /// The guard check runs synchronously, before any task exists, and the returned task is the
        /// policy's own, so retries happen while the caller awaits it.
        /// </summary>
        public Task<TResult> ExecuteAsync(Func<Task<TResult>> action)
        {
            Guard.ArgumentNotNull(action, "action");

            return _asyncRetryPolicy.ExecuteAsync(action);
        }
    }
}
