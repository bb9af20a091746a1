/*
 * Contract for an async retry callback that also receives a result. Unlike the contract without a
 * result, its Callback has a setter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface IAsyncResultRetryCallbackConfiguration<TResult> : IRetryCallbackConfiguration
    {
        Func<TResult, Exception, TimeSpan, int, IDictionary<string, object>, Task> Callback { get; set; }
    }
}
