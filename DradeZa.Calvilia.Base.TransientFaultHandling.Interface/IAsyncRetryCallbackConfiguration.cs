/*
 * Contract for an async retry callback that takes an exception, a delay, an integer and a
 * dictionary. Through this interface, Callback is read-only.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface IAsyncRetryCallbackConfiguration : IRetryCallbackConfiguration
    {
        Func<Exception, TimeSpan, int, IDictionary<string, object>, Task> Callback { get; }
    }
}
