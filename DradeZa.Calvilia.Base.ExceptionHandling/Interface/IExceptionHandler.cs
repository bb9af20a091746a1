/*
 * Declares exception capture at three levels (error, fatal, warn). Each level has a plain capture
 * and a shielding capture that returns an ApplicationException, both with or without a context
 * object. The ExceptionCaptured event passes ICapturedExceptionEventArgs, which carry a Context, a
 * ReferenceId, a SanitizedMessage and an ExceptionErrorLevel.
 */
using System;
using DradeZa.Calvilia.Base.Logging.Interface;

namespace DradeZa.Calvilia.Base.ExceptionHandling.Interface
{
    /// <summary>
    /// Captures exceptions, logs them with a reference id and raises <see cref="ExceptionCaptured"/>.
    /// </summary>
    public interface IExceptionHandler
    {
        event EventHandler<ICapturedExceptionEventArgs> ExceptionCaptured;

        bool IsInitialize { get; }

        void CaptureAsError(Exception exception);
        void CaptureAsError(Exception exception, object context);
        /// <summary>
        /// Returns an ApplicationException for the caller to throw in place of the original
        /// exception.
        /// </summary>
        ApplicationException CaptureAsErrorAndShield(string sanitizedMessage, Exception exception);
        ApplicationException CaptureAsErrorAndShield(string sanitizedMessage, Exception exception, object context);
        void CaptureAsFatal(Exception exception);
        void CaptureAsFatal(Exception exception, object context);
        ApplicationException CaptureAsFatalAndShield(string sanitizedMessage, Exception exception);
        ApplicationException CaptureAsFatalAndShield(string sanitizedMessage, Exception exception, object context);
        void CaptureAsWarn(Exception exception);
        void CaptureAsWarn(Exception exception, object context);
        ApplicationException CaptureAsWarnAndShield(string sanitizedMessage, Exception exception);
        ApplicationException CaptureAsWarnAndShield(string sanitizedMessage, Exception exception, object context);
        /// <summary>
        /// Takes a plain object rather than an Exception, since that is the type an
        /// unhandled-exception event supplies.
        /// </summary>
        void CaptureUnhandledExceptionObjectAsFatal(object exceptionObject);

        /// <summary>
        /// One overload takes a single application handler, the other a whole ILoggingManager.
        /// </summary>
        void Initialize(ILoggingApplicationHandler loggingApplicationHandler);
        void Initialize(ILoggingManager loggingManager);
    }
}
