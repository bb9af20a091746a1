/*
 * Says which exception type to detect and whether to match it as an inner exception.
 */
using System;

namespace DradeZa.Calvilia.Base.TransientFaultHandling.Interface
{
    public interface IExceptionFaultDetectionConfiguration
    {
        bool IsInner { get; }

        Type ExceptionType { get; }
    }
}
