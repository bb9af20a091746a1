/*
 * Names TException as a type to match as an inner exception, and reports IsInner as true, unlike
 * ExceptionDetectionConfiguration.
 */
using System;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public class InnerExceptionDetectionConfiguration<TException> : IExceptionFaultDetectionConfiguration
        where TException : Exception
    {
        public bool IsInner
        {
            get { return true; }
        }

        public Type ExceptionType
        {
            get { return typeof(TException); }
        }
    }
}
