/*
 * Names TException as an exception type to match directly, and reports IsInner as false to set it
 * apart from the inner-exception variant.
 */
using System;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class ExceptionDetectionConfiguration<TException> : IExceptionFaultDetectionConfiguration
        where TException : Exception
    {
        public bool IsInner
        {
            get { return false; }
        }

        public Type ExceptionType
        {
            get { return typeof (TException); }
        }
    }
}
