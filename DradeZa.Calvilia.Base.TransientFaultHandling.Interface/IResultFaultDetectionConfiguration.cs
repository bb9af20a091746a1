/*
 * Exposes a predicate that evaluates a TResult value to true or false.
 */
using System;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface IResultFaultDetectionConfiguration<TResult>
    {
        Func<TResult, bool> ResultEvaluator { get; }
    }
}
