/*
 * Checks the retry handlers built by the transient fault manager against operations that fail a
 * set number of times. Each test asserts the final result, the number of calls made, or the
 * attempts reported to a retry callback. Exception handlers retry only the exceptions named in
 * their detection configurations; the result handler also retries results that a predicate marks
 * as faulty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DradeZa.Calvilia.Base.TransientFaultHandling.Interface;
using DradeZa.Calvilia.Base.TransientFaultHandling.Manager;
using Xunit;

namespace TransientFaultHandling.Tests
{
    public class TransientFaultManagerTests
    {
        private readonly ITransientFaultManager _manager = new TransientFaultManager();

        /// <summary>
        /// Each returned delegate has its own call counter. Calls 1 and 2 throw a new exception
        /// from fault, and call 3 returns 3.
        /// </summary>
        private static Func<int> FailingTwice(Func<Exception> fault)
        {
            int calls = 0;
            return () => ++calls <= 2 ? throw fault() : calls;
        }

        [Fact]
        public void LinearRetryWithSyncCallbackReturnsResultAfterTwoFaults()
        {
            var attempts = new List<int>();
            var handler = _manager.CreateExceptionHandler(new LinearWaitAndRetryConfiguration(3, 1, 1, 10),
                new SyncRetryCallbackConfiguration((ex, delay, attempt, ctx) => attempts.Add(attempt)),
                new[] { new ExceptionDetectionConfiguration<TimeoutException>() });

            Assert.Equal(3, handler.Execute(FailingTwice(() => new TimeoutException())));
            // The callback runs once per retry, reporting attempts 1 and 2 before the third call
            // succeeds.
            Assert.Equal(new[] { 1, 2 }, attempts);
        }

        [Fact]
        public async Task ExponentialRetryWithAsyncCallbackRetriesInnerException()
        {
            int callbacks = 0;
            var handler = _manager.CreateExceptionHandler(new ExponentialWaitAndRetryConfiguration(3, 1, 4),
                new AsyncRetryCallbackConfiguration((ex, delay, attempt, ctx) => { callbacks++; return Task.CompletedTask; }),
                new IExceptionFaultDetectionConfiguration[] { new InnerExceptionDetectionConfiguration<TimeoutException>() });
            // The TimeoutException is the inner exception of an InvalidOperationException, so only
            // the inner-exception detection can match it.
            var operation = FailingTwice(() => new InvalidOperationException("outer", new TimeoutException()));

            // operation() throws inside the lambda before Task.FromResult runs, so the fault comes
            // as a synchronous throw from the delegate.
            Assert.Equal(3, await handler.ExecuteAsync(() => Task.FromResult(operation())));
            Assert.Equal(2, callbacks);
        }

        [Fact]
        public void ExceptionNotNamedInTheConfigurationIsNotRetried()
        {
            int calls = 0;
            var handler = _manager.CreateExceptionHandler(new LinearWaitAndRetryConfiguration(3, 1),
                new[] { new ExceptionDetectionConfiguration<TimeoutException>() });

            // ArgumentException matches no configured detection, so it is rethrown after a single
            // call with no retry.
            Assert.Throws<ArgumentException>(() => handler.Execute(() => { calls++; throw new ArgumentException(); }));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void FaultyResultIsRetriedLikeAnException()
        {
            int calls = 0;
            var handler = _manager.CreateResultHandler(new LinearWaitAndRetryConfiguration(3, 1),
                new ResultFaultDetectionConfiguration<int>(result => result < 0),
                new IExceptionFaultDetectionConfiguration[0]);

            // Calls 1 and 2 return -1, which the predicate marks as faulty; call 3 returns 3.
            Assert.Equal(3, handler.Execute(() => ++calls < 3 ? -1 : calls));
        }
    }
}
