/*
 * Describes a Windows event log output by log name, source and event id, with the defaults
 * "Application", "Application" and 0. Each setter guards its value. IsValid checks everything
 * again and also requires a Windows host, and DeepClone rebuilds the object through the guarded
 * setters. NLogTargetFactory turns this into an asynchronous EventLogTarget.
 */
using System.Linq;
using System.Runtime.InteropServices;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    public class LoggingOutputWindowsEventLogConfiguration : LoggingOutputConfiguration
    {
        #region Public Fields

        public const string DEFAULT_EVENT_LOG_NAME = "Application";
        public const string DEFAULT_EVENT_LOG_SOURCE = "Application";
        public const int DEFAULT_EVENT_LOG_ID = 0;

        #endregion Public Fields

        #region Public Properties

        /// <summary>
        /// The valid range is 0 to ushort.MaxValue (65535), which the setter guard and IsValid both
        /// apply.
        /// </summary>
        public int EventLogId
        {
            get => _eventLogId;
            set
            {
                Guard.ArgumentNotOutOfRange(value, 0, ushort.MaxValue, nameof(value));
                _eventLogId = value;
            }
        }

        public string EventLogName
        {
            get => _eventLogName;
            set
            {
                Guard.ArgumentNotNullOrEmpty(value, nameof(value));
                _eventLogName = value;
            }
        }

        public string EventLogSource
        {
            get => _eventLogSource;
            set
            {
                Guard.ArgumentNotNullOrEmpty(value, nameof(value));
                _eventLogSource = value;
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// The copy goes through the public setters, so each value is guarded again as it is
        /// copied.
        /// </summary>
        public override LoggingOutputConfiguration DeepClone() => 
            new LoggingOutputWindowsEventLogConfiguration
            {
                EventLogId = EventLogId,
                EventLogName = EventLogName,
                EventLogSource = EventLogSource
            };

        public override bool IsValid()
        { 
            validationErrorMessages.Clear();

            // The operating system is checked when the object is validated, not when it is built.
            // A configuration can therefore be created and cloned on any OS, but it fails
            // validation off Windows.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                validationErrorMessages.Add($"Cannot use EventLog with the current Os, the please use {OSPlatform.Windows} OS.");
            }
            
            // IsNullOrWhiteSpace also rejects a name or source made only of spaces.
            if (string.IsNullOrWhiteSpace(_eventLogSource))
            {
                validationErrorMessages.Add($"The event log source is empty.");
            }
            
            if (string.IsNullOrWhiteSpace(_eventLogName))
            {
                validationErrorMessages.Add($"The event log name is empty.");
            }

            if (_eventLogId < 0 || _eventLogId > ushort.MaxValue)
            {
                validationErrorMessages.Add($"The event log Id {_eventLogId} is out of range.");
            }
            
            return validationErrorMessages.IsEmpty();
        }

        #endregion Public Methods

        #region Private Fields

        private string _eventLogName = DEFAULT_EVENT_LOG_NAME;
        private string _eventLogSource = DEFAULT_EVENT_LOG_SOURCE;
        /// <summary>
        /// This starts at 0, the value of DEFAULT_EVENT_LOG_ID, without going through the setter.
        /// </summary>
        private int _eventLogId;

        #endregion Private Fields
    }
}
