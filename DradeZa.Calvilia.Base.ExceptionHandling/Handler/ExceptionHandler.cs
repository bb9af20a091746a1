using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DradeZa.Calvilia.Base.ExceptionHandling.Model;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;

namespace DradeZa.Calvilia.Base.ExceptionHandling.Handler
{
    /// <summary>
    /// object which allows to capture and handle exceptions in a generic way.
    /// </summary>
    public class ExceptionHandler : IExceptionHandler
    {
        #region Members
        internal const string APPLICATION_ERROR = "Application error";
        private const string KEY_ERROR_GUID = "StdkErrorGuid";
        private const string KEY_EXCEPTION_CONTEXT = "StdkExceptionContext";
        internal const string LOG_LEVEL_ERROR = "Error";
        internal const string LOG_LEVEL_FATAL = "Fatal";
        internal const string LOG_LEVEL_WARN = "Warn";
        private ILoggingApplicationHandler _loggingApplicationHandler;
        #endregion

        #region Events
        /// <summary>
        /// fires when an exception has been handled or caught
        /// </summary>
        public event EventHandler<ICapturedExceptionEventArgs> ExceptionCaptured;
        #endregion

        #region Properties
        /// <summary>
        /// Is true when the handler is initialized.
        /// </summary>
        public bool IsInitialize { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// return a new ExceptionHandler
        /// Initialize needs to be called after construction
        /// </summary>
        public ExceptionHandler()
        { }

        /// <summary>
        /// return a new ExceptionHandler
        /// </summary>
        /// <param name="loggingManager"></param>
        public ExceptionHandler(ILoggingManager loggingManager)
        {
            Initialize(loggingManager);
        }

        /// <summary>
        /// return a new ExceptionHandler
        /// </summary>
        /// <param name="handler"></param>
        public ExceptionHandler(ILoggingApplicationHandler handler)
        {
            Initialize(handler);
        }
        #endregion

        #region Methods
        /// <summary>
        /// capture an exception and log it as an error.
        /// </summary>
        /// <param name="exception">the exception</param>
        public void CaptureAsError(Exception exception)
        {
            CaptureException(LOG_LEVEL_ERROR, exception, null, ExceptionErrorLevel.Error);
        }

        /// <summary>
        /// capture an exception and log it as an error.
        /// </summary>
        /// <param name="exception">the exception</param>
        /// <param name="context">object which holds any variables for this context that should be logged with it.</param>
        public void CaptureAsError(Exception exception, object context)
        {
            CaptureException(LOG_LEVEL_ERROR, exception, context, ExceptionErrorLevel.Error);
        }

        /// <summary>
        /// capture an exception and log it as an error,
        /// returning a "shielded" exception to throw and hide the original exception (for example, for security purposes). 
        /// </summary>
        /// <param name="sanitizedMessage">the message the new (shielded) exception with a reference guid should be initialized with</param>
        /// <param name="exception">the exception which is to be shielded</param>
        /// <returns>new exception, including a reference guid in the Data field</returns>
        public ApplicationException CaptureAsErrorAndShield(string sanitizedMessage, Exception exception)
        {
            return CaptureExceptionAndShield(LOG_LEVEL_ERROR, exception, sanitizedMessage, null, ExceptionErrorLevel.Error);
        }

        /// <summary>
        /// capture an exception and log it as an error,
        /// returning a "shielded" exception to throw and hide the original exception (for example, for security purposes). 
        /// </summary>
        /// <param name="sanitizedMessage">the message the new (shielded) exception with a reference guid should be initialized with</param>
        /// <param name="exception">the exception which is to be shielded</param>
        /// <param name="context">object which holds any variables for this context that should be logged with it.</param>
        /// <returns>new exception, including a reference guid in the Data field</returns>
        public ApplicationException CaptureAsErrorAndShield(string sanitizedMessage, Exception exception, object context)
        {
            return CaptureExceptionAndShield(LOG_LEVEL_ERROR, exception, sanitizedMessage, context, ExceptionErrorLevel.Error);
        }

        /// <summary>
        /// capture an exception and log it as a Fatal
        /// </summary>
        /// <param name="exception">the exception</param>
        public void CaptureAsFatal(Exception exception)
        {
            CaptureException(LOG_LEVEL_FATAL, exception, null, ExceptionErrorLevel.Fatal);
        }
        /// <summary>
        /// capture an exception and log it as a Fatal
        /// </summary>
        /// <param name="exception">the exception</param>
        /// <param name="context">object which holds any variables for this context that should be logged with it.</param>
        public void CaptureAsFatal(Exception exception, object context)
        {
            CaptureException(LOG_LEVEL_FATAL, exception, context, ExceptionErrorLevel.Fatal);
        }

        /// <summary>
        /// capture an exception and log it as a Fatal,
        /// returning a "shielded" exception to throw and hide the original exception (for example, for security purposes). 
        /// </summary>
        /// <param name="sanitizedMessage">the message the new (shielded) exception with a reference guid should be initialized with</param>
        /// <param name="exception">the exception which is to be shielded</param>
        /// <returns>new exception, including a reference guid in the Data field</returns>
        public ApplicationException CaptureAsFatalAndShield(string sanitizedMessage, Exception exception)
        {
            return CaptureExceptionAndShield(LOG_LEVEL_FATAL, exception, sanitizedMessage, null, ExceptionErrorLevel.Fatal);
        }

        /// <summary>
        /// capture an exception and log it as a Fatal,
        /// returning a "shielded" exception to throw and hide the original exception (for example, for security purposes). 
        /// </summary>
        /// <param name="sanitizedMessage">the message the new (shielded) exception with a reference guid should be initialized with</param>
        /// <param name="exception">the exception which is to be shielded</param>
        /// <param name="context">object which holds any variables for this context that should be logged with it.</param>
        /// <returns>new exception, including a reference guid in the Data field</returns>
        public ApplicationException CaptureAsFatalAndShield(string sanitizedMessage, Exception exception, object context)
        {
            return CaptureExceptionAndShield(LOG_LEVEL_FATAL, exception, sanitizedMessage, context, ExceptionErrorLevel.Fatal);
        }

        /// <summary>
        /// capture an exception and log it as a Warning.
        /// </summary>
        /// <param name="exception">the exception</param>
        public void CaptureAsWarn(Exception exception)
        {
            CaptureException(LOG_LEVEL_WARN, exception, null, ExceptionErrorLevel.Warning);
        }

        /// <summary>
        /// capture an exception and log it as a Warning.
        /// </summary>
        /// <param name="exception">the exception</param>
        /// <param name="context">object which holds any variables for this context that should be logged with it.</param>
        public void CaptureAsWarn(Exception exception, object context)
        {
            CaptureException(LOG_LEVEL_WARN, exception, context, ExceptionErrorLevel.Warning);
        }

        /// <summary>
        /// capture an exception and log it as a Warning,
        /// returning a "shielded" exception to throw and hide the original exception (for example, for security purposes). 
        /// </summary>
        /// <param name="sanitizedMessage">the message the new (shielded) exception with a reference guid should be initialized with</param>
        /// <param name="exception">the exception which is to be shielded</param>
        /// <returns>new exception, including a reference guid in the Data field</returns>
        public ApplicationException CaptureAsWarnAndShield(string sanitizedMessage, Exception exception)
        {
            return CaptureExceptionAndShield(LOG_LEVEL_WARN, exception, sanitizedMessage, null, ExceptionErrorLevel.Warning);
        }

        /// <summary>
        /// capture an exception and log it as a Warning,
        /// returning a "shielded" exception to throw and hide the original exception (for example, for security purposes). 
        /// </summary>
        /// <param name="sanitizedMessage">the message the new (shielded) exception with a reference guid should be initialized with</param>
        /// <param name="exception">the exception which is to be shielded</param>
        /// <param name="context">object which holds any variables for this context that should be logged with it.</param>
        /// <returns>new exception, including a reference guid in the Data field</returns>
        public ApplicationException CaptureAsWarnAndShield(string sanitizedMessage, Exception exception, object context)
        {
            return CaptureExceptionAndShield(LOG_LEVEL_WARN, exception, sanitizedMessage, context, ExceptionErrorLevel.Warning);
        }

        /// <summary>
        /// handles an object that has been thrown by a thread",
        /// </summary>
        public void CaptureUnhandledExceptionObjectAsFatal(object exceptionObject)
        {
            Exception exceptionToCapture = exceptionObject as Exception;
            if (exceptionToCapture == null)
            {
                exceptionToCapture = new ApplicationException("Uncaptured non-exception object thrown");
                // Keeps the thrown object itself for inspection, since only Exception instances
                // can flow through the capture path.
                exceptionToCapture.Data.Add("NonExceptionObject", exceptionObject);
            }

            CaptureException(LOG_LEVEL_FATAL, exceptionToCapture, null, ExceptionErrorLevel.Fatal);
        }

        /// <summary>
        /// Raises the <see cref="ExceptionCapturedEventArgs"/> 
        /// </summary>
        /// <param name="referenceId"></param>
        /// <param name="exception"></param>
        /// <param name="sanitizedMessage"></param>
        /// <param name="context"></param>
        protected virtual void RaiseExceptionCaptured(Guid referenceId, Exception exception, string sanitizedMessage,
            object context, ExceptionErrorLevel level)
        {
            var eventArgs = new ExceptionCapturedEventArgs(referenceId, exception, sanitizedMessage, context, level);
            // Subscribers run synchronously on the capturing thread; an exception thrown by a
            // subscriber propagates out of the Capture call.
            ExceptionCaptured?.Invoke(this, eventArgs);
        }

        private static ApplicationException GetApplicationException(Guid referenceId, string sanitizedMessage, Exception innerException)
        {
            // Data key matches the one written on the original exception, so caller and log share
            // one reference id.
            var exception = new ApplicationException(sanitizedMessage, innerException);
            exception.Data.Add(KEY_ERROR_GUID, referenceId);
            return exception;
        }

        /// <summary>
        /// initialize the handler with the given logging handler.
        /// </summary>
        /// <param name="loggingApplicationHandler"></param>
        public void Initialize(ILoggingApplicationHandler loggingApplicationHandler)
        {
            InternalInitialize(loggingApplicationHandler);
        }

        /// <summary>
        /// initialize the handler with the default logging handler.
        /// </summary>
        /// <param name="loggingManager"></param>
        public void Initialize(ILoggingManager loggingManager)
        {
            // A null manager leaves the handler uninitialized and IsInitialize false, whereas
            // Initialize with a null handler still sets it true.
            if (loggingManager != null)
            {
                Initialize(loggingManager.DefaultLoggingApplicationHandler);
            }
        }

        private void CaptureException(string logLevel, Exception exception, object context, ExceptionErrorLevel level)
        {
            // A null exception is ignored entirely: no id, no log entry, no event.
            if (exception != null)
            {
                Guid referenceId;
                // Reuses a reference id already stored on the exception, so capturing the same
                // exception twice (for example once per layer) logs and reports one id instead of
                // several.
                var exceptionData = exception.Data[KEY_ERROR_GUID];
                if (exceptionData is Guid)
                {
                    referenceId = (Guid)exceptionData;
                }
                else
                {
                    referenceId = Guid.NewGuid();
                    // Writes the id back into the exception's Data so later captures and the
                    // caller see the same id. The indexer is used rather than Add so a non-Guid
                    // value under the key is overwritten instead of throwing.
                    exception.Data[KEY_ERROR_GUID] = referenceId;
                }

                // Logging is skipped when no handler was given (parameterless constructor, or
                // Initialize with null), but subscribers are still notified below.
                if (_loggingApplicationHandler != null)
                {
                    LogMessage(logLevel, referenceId, exception, null, context);
                }

                RaiseExceptionCaptured(referenceId, exception, null, context, level);
            }
        }

        private ApplicationException CaptureExceptionAndShield(string logLevel, Exception exception, string sanitizedMessage, object context, ExceptionErrorLevel level)
        {
            Guid referenceId;
            // Unlike CaptureException, a null exception is accepted here; it still gets a fresh id
            // so the returned exception always carries one.
            var exceptionData = exception?.Data[KEY_ERROR_GUID];
            if (exceptionData is Guid)
            {
                referenceId = (Guid)exceptionData;
            }
            else
            {
                referenceId = Guid.NewGuid();
                if (exception != null)
                {
                    exception.Data[KEY_ERROR_GUID] = referenceId;
                }
            }

            string applicationErrorMessage;
            var noSanitizedMessageGiven = string.IsNullOrEmpty(sanitizedMessage);
            // With neither a message nor an exception there is nothing to report, so logging and
            // the event are skipped and only a generic shielded exception is returned.
            if (noSanitizedMessageGiven && exception == null)
            {
                applicationErrorMessage = APPLICATION_ERROR;
            }
            else
            {
                // The raw sanitized message (possibly null or empty) is what gets logged and
                // raised; the generic text is substituted only for the returned exception below.
                applicationErrorMessage = sanitizedMessage;

                if (_loggingApplicationHandler != null)
                {
                    LogMessage(logLevel, referenceId, exception, sanitizedMessage, context);
                }

                RaiseExceptionCaptured(referenceId, exception, sanitizedMessage, context, level);
            }

            // Ensures the returned exception never has an empty message, e.g. ("", ex) logs with
            // the exception alone but throws "Application error".
            if (noSanitizedMessageGiven)
            {
                applicationErrorMessage = APPLICATION_ERROR;
            }

            // The original exception becomes the inner exception, so hiding it from callers
            // depends on the caller not exposing InnerException.
            return GetApplicationException(referenceId, applicationErrorMessage, exception);
        }

        private void InternalInitialize(ILoggingApplicationHandler loggingAppHandler)
        {
            _loggingApplicationHandler = loggingAppHandler;
            // Set even when the handler is null, so IsInitialize means Initialize was called, not
            // that logging is active.
            IsInitialize = true;
        }

        private void LogMessage(string logLevel, Guid referenceId, Exception exception, string sanitizedMessage, object context)
        {
            var logData = new Dictionary<string, string>
            {
                {KEY_ERROR_GUID, referenceId.ToString()}
            };
            if (context != null)
            {
                // The context is serialized with Json.NET defaults; an object that cannot be
                // serialized, such as one with a reference loop, makes this throw before anything
                // is logged or raised.
                logData.Add(KEY_EXCEPTION_CONTEXT, JsonConvert.SerializeObject(context));
            }

            // Any level other than Fatal or Warn, including Error, is logged as an error.
            switch (logLevel)
            {
                case LOG_LEVEL_FATAL:
                    // An empty message uses the exception-only overload; the message-only overload
                    // is reached just when the shielding path passed a message with a null
                    // exception.
                    if (string.IsNullOrEmpty(sanitizedMessage))
                    {
                        _loggingApplicationHandler.Fatal(exception, logData);
                    }
                    else if (exception != null)
                    {
                        _loggingApplicationHandler.Fatal(exception, logData, sanitizedMessage);
                    }
                    else
                    {
                        _loggingApplicationHandler.Fatal(logData, sanitizedMessage);
                    }
                    break;

                case LOG_LEVEL_WARN:
                    if (string.IsNullOrEmpty(sanitizedMessage))
                    {
                        _loggingApplicationHandler.Warn(exception, logData);
                    }
                    else if (exception != null)
                    {
                        _loggingApplicationHandler.Warn(exception, logData, sanitizedMessage);
                    }
                    else
                    {
                        _loggingApplicationHandler.Warn(logData, sanitizedMessage);
                    }
                    break;

                default:
                    if (string.IsNullOrEmpty(sanitizedMessage))
                    {
                        _loggingApplicationHandler.Error(exception, logData);
                    }
                    else if (exception != null)
                    {
                        _loggingApplicationHandler.Error(exception, logData, sanitizedMessage);
                    }
                    else
                    {
                        _loggingApplicationHandler.Error(logData, sanitizedMessage);
                    }
                    break;
            }
        }
        #endregion
    }
}
