/*
 * Wraps a predicate over TResult and exposes it unchanged as ResultEvaluator. The constructor
 * passes the predicate through Guard.ArgumentNotNull before storing it, and nothing can replace it
 * afterwards.
 */
using System;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class ResultFaultDetectionConfiguration<TResult> : IResultFaultDetectionConfiguration<TResult>
    {
        /// <summary>
        /// Readonly, so it is set only in the constructor, after the Guard check.
        /// </summary>
        private readonly Func<TResult, bool> _evaluatorHandler;

        public ResultFaultDetectionConfiguration(Func<TResult, bool> faultDetectionPredicate)
        {
            Guard.ArgumentNotNull(faultDetectionPredicate, "faultDetectionPredicate");

            _evaluatorHandler = faultDetectionPredicate;
        }

        public Func<TResult, bool> ResultEvaluator
        {
            get { return _evaluatorHandler; }
        }
    }
}
