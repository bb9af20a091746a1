/*
 * Stores an asynchronous retry callback that receives an exception, a delay, an integer and a
 * dictionary. The constructor checks the callback with Guard.ArgumentNotNull before it stores it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class AsyncRetryCallbackConfiguration : IAsyncRetryCallbackConfiguration
    {
        public AsyncRetryCallbackConfiguration(Func<Exception, TimeSpan, int, IDictionary<string, object>, Task> callback)
        {
            Guard.ArgumentNotNull(callback, "callback");

            Callback = callback;
        }

        /// <summary>
        /// The setter does not repeat the constructor's Guard check.
        /// </summary>
        public Func<Exception, TimeSpan, int, IDictionary<string, object>, Task> Callback { get; set; }
    }
}
