/*
 * Synchronous form of the result callback contract: an Action over a result, an exception, a
 * delay, an integer and a dictionary, with a settable Callback.
 */
using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface ISyncResultRetryCallbackConfiguration<TResult> : IRetryCallbackConfiguration
    {
        Action<TResult, Exception, TimeSpan, int, IDictionary<string, object>> Callback { get; set; }
    }
}
