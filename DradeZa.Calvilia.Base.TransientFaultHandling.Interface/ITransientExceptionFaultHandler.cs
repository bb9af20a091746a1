/*
 * Runs a delegate under an exception-based fault policy, in sync and async forms, with or without
 * a return value.
 */
using System;
using System.Threading.Tasks;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface ITransientExceptionFaultHandler
    {
        void Execute(Action action);

        TResult Execute<TResult>(Func<TResult> action);

        Task ExecuteAsync(Func<Task> action);

        Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> action);
    }
}
