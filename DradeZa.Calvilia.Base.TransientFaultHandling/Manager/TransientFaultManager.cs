/*
 * Builds transient-fault handlers from retry, optional callback and fault-detection
 * configurations, either for operations judged only by the exceptions they raise or for operations
 * whose returned TResult is also inspected. Each public factory method runs Guard checks on its
 * arguments and then constructs a new handler. The explicit ITransientFaultManager members forward
 * to those public methods and return the same object typed as the interface. The manager holds no
 * fields, so every call yields a new, independent handler and calls may come in any order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DradeZa.Calvilia.Base.TransientFaultHandling.Handler;
using DradeZa.Calvilia.Base.TransientFaultHandling.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Manager
{
    public class TransientFaultManager : ITransientFaultManager
    {
        /// <summary>
        /// Interface callers land here and get the concrete handler built by the public overload
        /// below, upcast to the interface type.
        /// </summary>
        ITransientExceptionFaultHandler ITransientFaultManager.CreateExceptionHandler(
            IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration,
            IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration) => CreateExceptionHandler(retryConfiguration, retryCallbackConfiguration, exceptionDetectionConfiguration);

        /// <summary>
        /// This overload also takes a callback configuration, and all three arguments must pass
        /// their Guard checks before the detection list is examined.
        /// </summary>
        public TransientExceptionFaultHandler CreateExceptionHandler(IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, nameof(retryConfiguration));
            Guard.ArgumentNotNull(retryCallbackConfiguration, nameof(retryCallbackConfiguration));
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, nameof(exceptionDetectionConfiguration));

            // An argument that already implements ICollection, such as an array or List, is passed
            // on as-is without copying. Any other sequence, such as a deferred LINQ query, is
            // enumerated once into a new List, so the emptiness check and the handler work on one
            // fixed snapshot.
            var localExceptionDetectionConfiguration = exceptionDetectionConfiguration is ICollection<IExceptionFaultDetectionConfiguration> ? (ICollection<IExceptionFaultDetectionConfiguration>)exceptionDetectionConfiguration : exceptionDetectionConfiguration.ToList();
            // The emptiness check runs on the materialized collection but reports the original
            // parameter name, so the caller sees the name it passed.
            Guard.ArgumentNotNullOrEmpty(localExceptionDetectionConfiguration, nameof(exceptionDetectionConfiguration));

            return new TransientExceptionFaultHandler(retryConfiguration, retryCallbackConfiguration, localExceptionDetectionConfiguration);
        }

        /// <summary>
        /// Follows the same steps as the overload above, minus the callback configuration, and the
        /// handler is then constructed without one.
        /// </summary>
        public TransientExceptionFaultHandler CreateExceptionHandler(IRetryConfiguration retryConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, nameof(retryConfiguration));
            Guard.ArgumentNotNull(exceptionDetectionConfiguration, nameof(exceptionDetectionConfiguration));

            var localExceptionDetectionConfiguration = exceptionDetectionConfiguration is ICollection<IExceptionFaultDetectionConfiguration> ? (ICollection<IExceptionFaultDetectionConfiguration>)exceptionDetectionConfiguration : exceptionDetectionConfiguration.ToList();
            Guard.ArgumentNotNullOrEmpty(localExceptionDetectionConfiguration, nameof(exceptionDetectionConfiguration));

            return new TransientExceptionFaultHandler(retryConfiguration, localExceptionDetectionConfiguration);
        }

        ITransientExceptionFaultHandler ITransientFaultManager.CreateExceptionHandler(
            IRetryConfiguration retryConfiguration,
            IEnumerable<IExceptionFaultDetectionConfiguration> exceptionDetectionConfiguration) => CreateExceptionHandler(retryConfiguration, exceptionDetectionConfiguration);

        /// <summary>
        /// Forwards to the public generic overload with the same TResult and upcasts the returned
        /// handler.
        /// </summary>
        ITransientResultFaultHandler<TResult> ITransientFaultManager.CreateResultHandler<TResult>(
            IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration,
            IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionFaultDetectionConfiguration) => CreateResultHandler<TResult>(retryConfiguration, retryCallbackConfiguration, resultFaultDetectionConfiguration, exceptionFaultDetectionConfiguration);
        public TransientResultFaultHandler<TResult> CreateResultHandler<TResult>(
            IRetryConfiguration retryConfiguration, IRetryCallbackConfiguration retryCallbackConfiguration,
            IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionFaultDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, nameof(retryConfiguration));
            Guard.ArgumentNotNull(retryCallbackConfiguration, nameof(retryCallbackConfiguration));
            Guard.ArgumentNotNull(resultFaultDetectionConfiguration, nameof(resultFaultDetectionConfiguration));
            // Unlike in the exception-handler factories, the detection sequence here is only
            // null-checked and is neither copied nor tested for emptiness, so an empty or deferred
            // sequence reaches the handler constructor unchanged.
            Guard.ArgumentNotNull(exceptionFaultDetectionConfiguration, nameof(exceptionFaultDetectionConfiguration));

            return new TransientResultFaultHandler<TResult>(retryConfiguration, retryCallbackConfiguration,  resultFaultDetectionConfiguration,  exceptionFaultDetectionConfiguration);
        }

        /// <summary>
        /// This is the callback-free variant of the result-handler factory, and the same null
        /// checks apply before construction.
        /// </summary>
        public TransientResultFaultHandler<TResult> CreateResultHandler<TResult>(
            IRetryConfiguration retryConfiguration,
            IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionFaultDetectionConfiguration)
        {
            Guard.ArgumentNotNull(retryConfiguration, nameof(retryConfiguration));
            Guard.ArgumentNotNull(resultFaultDetectionConfiguration, nameof(resultFaultDetectionConfiguration));
            Guard.ArgumentNotNull(exceptionFaultDetectionConfiguration, nameof(exceptionFaultDetectionConfiguration));

            return new TransientResultFaultHandler<TResult>(retryConfiguration,  resultFaultDetectionConfiguration,  exceptionFaultDetectionConfiguration);
        }

        /// <summary>
        /// Routes the interface's callback-free result overload to the public method above.
        /// </summary>
        ITransientResultFaultHandler<TResult> ITransientFaultManager.CreateResultHandler<TResult>(
            IRetryConfiguration retryConfiguration,
            IResultFaultDetectionConfiguration<TResult> resultFaultDetectionConfiguration, IEnumerable<IExceptionFaultDetectionConfiguration> exceptionFaultDetectionConfiguration) => CreateResultHandler<TResult>(retryConfiguration, resultFaultDetectionConfiguration, exceptionFaultDetectionConfiguration);
    }
}
