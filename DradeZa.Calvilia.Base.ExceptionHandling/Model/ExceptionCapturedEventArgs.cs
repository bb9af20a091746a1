/*
 * Carries one captured exception to ExceptionCaptured subscribers, including its reference id,
 * original exception, optional sanitized message, context and level. Every value is set once by
 * the constructor and is read-only afterwards.
 */
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using System;

namespace DradeZa.Calvilia.Base.ExceptionHandling.Model
{
    public class ExceptionCapturedEventArgs : ICapturedExceptionEventArgs
    {
        #region Properties
        /// <summary>
        /// May be null when a shielded capture received no exception but did get a message.
        /// </summary>
        public Exception OriginalException { get; }
        public Guid ReferenceId { get; }
        /// <summary>
        /// Null for captures that do not shield the exception.
        /// </summary>
        public string SanitizedMessage { get; }
        public object Context { get; }
        public ExceptionErrorLevel ExceptionErrorLevel { get; }
        #endregion

        #region Constructor
        public ExceptionCapturedEventArgs(Guid id, Exception ex, string sanitizedMessage, object context, ExceptionErrorLevel level)
        {
            OriginalException = ex;
            ReferenceId = id;
            SanitizedMessage = sanitizedMessage;
            Context = context;
            ExceptionErrorLevel = level;
        }
        #endregion
    }
}
