using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Polly;

using DradeZa.Calvilia.Base.TransientFaultHandling.Configuration;
using DradeZa.Calvilia.Base.TransientFaultHandling.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Handler
{
    /// <summary>
    /// Represents the exception based, transient fault handler.
    /// </summary>
    public class TransientExceptionFaultHandler : ITransientExceptionFaultHandler
    {
        /// <summary>
        /// Built once in the constructor from the same policy builder as the async policy, so both
        /// paths share one detection rule; the property setter may later replace it with any
        /// non-null policy.
        /// </summary>
        private Policy _retryPolicy;
        private AsyncPolicy _asyncRetryPolicy;
        #region Constructor
        /// <summary>
        /// Constructor.
        /// Instantiate all required objects and set up the needed sync and async fault handlers based on the given configuration.
        /// </summary>
        /// <param name="retryConfiguration"><see cref="IRetryConfiguration"/></param>
        /// <param name="retryCallbackConfiguration"><see cref="IRetryCallbackConfiguration"/></param>
        /// <param name="exceptionDetectionConfiguration">List of <see cref="IExceptionFaultDetectionConfiguration"/></param>
        /// <exception cref="System.InvalidOperationException">Thrown when passed callback is not an instance of ISyncRetryCallbackConfiguration or of IAsyncRetryCallbackConfiguration</exception>
        public TransientExceptionFaultHandler(IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration) 
        {
            Guard.ArgumentNotNull(retryConfiguration, "retryConfiguration");
            Guard.ArgumentNotNull(retryCallbackConfiguration, "retryCallbackConfiguration");
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, "exceptionDetectionConfiguration");
            // The sequence is copied into a list once so it is enumerated a single time and the
            // emptiness check below sees exactly what is later passed on.
            List<IExceptionFaultDetectionConfiguration> realExceptionDetectionConfiguration = new List<IExceptionFaultDetectionConfiguration>(exceptionDetectionConfiguration);
            // An empty detection list is rejected, so a handler always has at least one exception
            // rule to retry on.
            Guard.ArgumentNotNullOrEmpty(realExceptionDetectionConfiguration, "exceptionDetectionConfiguration");

            // The callback object must implement the sync or the async callback interface; a plain
            // IRetryCallbackConfiguration passes the null checks but is refused here.
            if (!(retryCallbackConfiguration is ISyncRetryCallbackConfiguration || retryCallbackConfiguration is IAsyncRetryCallbackConfiguration))
            {
                throw new InvalidOperationException("Passed argument IRetryCallbackConfiguration is not an instance of ISyncRetryCallbackConfiguration or of IAsyncRetryCallbackConfiguration.");
            }

            // One builder feeds both the sync and the async policy, so they detect the same
            // exceptions and differ only in how they wait and call back.
            var policyBuilder = ConfigurationHelper.GetConfiguredPolicyBuilder(realExceptionDetectionConfiguration);

            _retryPolicy = ConfigurationHelper.InternalConfigureRetryPolicy(policyBuilder, retryConfiguration, retryCallbackConfiguration);
            _asyncRetryPolicy = ConfigurationHelper.InternalConfigureRetryPolicyAsync(policyBuilder, retryConfiguration, retryCallbackConfiguration);
        }

        /// <summary>
        /// Constructor
        /// Instantiate all required objects and set up the needed sync and async fault handlers based on the given configuration interfaces.
        /// In this case it is possible to set NO callback.
        /// </summary>
        /// <param name="retryConfiguration"><see cref="IRetryConfiguration"/></param>
        /// <param name="exceptionDetectionConfiguration">List of <see cref="IExceptionFaultDetectionConfiguration"/></param>
        public TransientExceptionFaultHandler(IRetryConfiguration retryConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, "retryConfiguration");
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, "exceptionDetectionConfiguration");

            List<IExceptionFaultDetectionConfiguration> realExceptionDetectionConfiguration = new List<IExceptionFaultDetectionConfiguration>(exceptionDetectionConfiguration);
            Guard.ArgumentNotNullOrEmpty(realExceptionDetectionConfiguration, "exceptionDetectionConfiguration");

            var policyBuilder = ConfigurationHelper.GetConfiguredPolicyBuilder(realExceptionDetectionConfiguration);

            // A null callback configuration is passed on purpose; this overload builds policies
            // that retry without any callback.
            _retryPolicy = ConfigurationHelper.InternalConfigureRetryPolicy(policyBuilder, retryConfiguration, null);
            _asyncRetryPolicy = ConfigurationHelper.InternalConfigureRetryPolicyAsync(policyBuilder, retryConfiguration, null);
        }
        #endregion Constructor

        #region Public Properties
        /// <summary>
        /// Property to access the pre-configured "Polly" <see cref="Policy"/> for syncronous calls.
        /// </summary>
        [CLSCompliant(false)]
        public Policy RetryPolicy
        {
            get
            {
                return _retryPolicy;
            }
            
            // Replacing the policy affects only later Execute calls; the sync and async policies
            // are independent, so setting one does not change the other.
            set
            {
                Guard.ArgumentNotNull(value, "RetryPolicy");
                _retryPolicy = value;
            }
        }

        /// <summary>
        /// Property to access the pre-configured "Polly" <see cref="AsyncPolicy"/> for asyncronous calls.
        /// </summary>
        [CLSCompliant(false)]
        public AsyncPolicy AsyncRetryPolicy
        {
            get
            {
                return _asyncRetryPolicy;
            }
           
            set
            {
                Guard.ArgumentNotNull(value, "AsyncRetryPolicy");
                _asyncRetryPolicy = value;
            }
        }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Execute syncronous action in retry policy for void operations.
        /// </summary>
        /// <param name="action">Syncronous action</param>
        public void Execute(Action action)
        {
            // The null check runs before the policy, so a null delegate fails at once instead of
            // being treated as a failing call and retried.
            Guard.ArgumentNotNull(action, "action");

            _retryPolicy.Execute(action);
        }

        /// <summary>
        /// Execute syncronous action in retry policy for generic typed operations.
        /// </summary>
        /// <typeparam name="TResult">Type of result.</typeparam>
        /// <param name="action">Syncronous action</param>
        /// <returns>Typed return value of given delegate</returns>
        public TResult Execute<TResult>(Func<TResult> action)
        {
            Guard.ArgumentNotNull(action, "action");

            return _retryPolicy.Execute<TResult>(action);
        }

        /// <summary>
        /// Execute asyncronous action in retry policy for void operations.
        /// </summary>
        /// <param name="action">Asyncronous action</param>
        /// <returns>Awaitable <see cref="Task"/></returns>
        public Task ExecuteAsync(Func<Task> action)
        {
            Guard.ArgumentNotNull(action, "action");

            // The returned task is not awaited here; faults from the delegate, including final
            // failure after the last retry, surface when the caller awaits it.
            return _asyncRetryPolicy.ExecuteAsync(action);
        }

        /// <summary>
        /// Execute asyncronous action in retry policy for generic typed operations.
        /// </summary>
        /// <typeparam name="TResult">Type of result.</typeparam>
        /// <param name="action">Asyncronous action</param>
        /// <returns>Awaitable <see cref="Task"/></returns>
        public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> action)
        {
            Guard.ArgumentNotNull(action, "action");

            return _asyncRetryPolicy.ExecuteAsync<TResult>(action);
        }
        #endregion Public Methods
    }
}
