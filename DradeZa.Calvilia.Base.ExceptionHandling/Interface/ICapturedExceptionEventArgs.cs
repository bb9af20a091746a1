using System;
using DradeZa.Calvilia.Base.ExceptionHandling.Model;

namespace DradeZa.Calvilia.Base.ExceptionHandling.Interface
{
    /// <summary>
    /// What the ExceptionCaptured subscribers get about one captured exception.
    /// </summary>
    public interface ICapturedExceptionEventArgs
    {
        Exception OriginalException { get; }
        Guid ReferenceId { get; }
        string SanitizedMessage { get; }
        object Context { get; }
        ExceptionErrorLevel ExceptionErrorLevel { get; }
    }
}
