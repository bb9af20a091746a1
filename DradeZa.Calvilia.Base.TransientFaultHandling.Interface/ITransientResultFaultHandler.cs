/*
 * Runs a delegate that returns TResult under a fault policy, either synchronously or as a Task.
 */
using System;
using System.Threading.Tasks;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface ITransientResultFaultHandler<TResult>
    {
        TResult Execute(Func<TResult> action);

        Task<TResult> ExecuteAsync(Func<Task<TResult>> action);
    }
}
