/*
 * Stores an asynchronous retry callback that receives a result, an exception, a delay, an integer
 * and a dictionary. The constructor passes the callback through Guard.ArgumentNotNull before it
 * stores it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class AsyncResultRetryCallbackConfiguration<TResult> : IAsyncResultRetryCallbackConfiguration<TResult>
    {
        public AsyncResultRetryCallbackConfiguration(Func<TResult, Exception, TimeSpan, int, IDictionary<string, object>, Task> callback)
        {
            Guard.ArgumentNotNull(callback, "callback");

            Callback = callback;
        }

        /// <summary>
        /// The public setter does not run the constructor's Guard check.
        /// </summary>
        public Func<TResult, Exception, TimeSpan, int, IDictionary<string, object>, Task> Callback { get; set; }
    }
}
