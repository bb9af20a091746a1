/*
 * Stores a synchronous retry callback that receives a result, an exception, a delay, an integer
 * and a dictionary. The constructor checks the callback with Guard.ArgumentNotNull.
 */
using System;
using System.Collections.Generic;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class SyncResultRetryCallbackConfiguration<TResult> : ISyncResultRetryCallbackConfiguration<TResult>
    {
        public SyncResultRetryCallbackConfiguration(Action<TResult, Exception, TimeSpan, int, IDictionary<string, object>> callback)
        {
            Guard.ArgumentNotNull(callback, "callback");

            Callback = callback;
        }

        /// <summary>
        /// The setter does not repeat the constructor's Guard check.
        /// </summary>
        public Action<TResult, Exception, TimeSpan, int, IDictionary<string, object>> Callback { get; set; }
    }
}
