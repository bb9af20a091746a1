/*
 * Synchronous retry callback contract that takes an exception, a delay, an integer and a
 * dictionary. Callback is read-only here.
 */
using System;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface ISyncRetryCallbackConfiguration: IRetryCallbackConfiguration
    {
        Action<Exception, TimeSpan, int, IDictionary<string, object>> Callback { get; }
    }
}
