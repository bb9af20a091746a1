/*
 * Holds the six handler configurations (four default ones for application, spy, journal and
 * traces, plus Calvilia application and traces) and an optional set of extra target factories. The
 * static presets build a fresh object for the cloud, desktop or empty case. The copy constructor
 * rebuilds each handler, and Merge combines two configurations slot by slot. ChangeLoggingFolder
 * pushes one folder path to every handler that is set. IsValid gathers problems into
 * validationErrorMessages, which it clears first, so read the list only after IsValid has run.
 */
using System.Collections.Generic;
using System.Linq;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
	public class CalviliaLoggingConfiguration
	{
        #region Public Properties

        public LoggingHandlerConfiguration DefaultApplicationHandlerConfiguration { get; set; }
        public LoggingHandlerConfiguration DefaultSpyHandlerConfiguration { get; set; }
        public LoggingHandlerConfiguration DefaultJournalHandlerConfiguration { get; set; }
        public LoggingHandlerConfiguration DefaultTracesHandlerConfiguration { get; set; }
        public LoggingHandlerConfiguration CalviliaApplicationHandlerConfiguration { get; set; }
        public LoggingHandlerConfiguration CalviliaTracesHandlerConfiguration { get; set; }
        public IEnumerable<ITargetFactory> AdditionalTargetFactories { get; set; }

        #endregion Public Properties

        #region Public Constructors

        public CalviliaLoggingConfiguration() {}
        
        public CalviliaLoggingConfiguration(CalviliaLoggingConfiguration other)
        {
            Guard.ArgumentNotNull(other, nameof(other));

            // Each slot gets a new LoggingHandlerConfiguration built from the matching slot of
            // other, so the copy never holds the same handler instances as other.
            DefaultApplicationHandlerConfiguration = new LoggingHandlerConfiguration(other.DefaultApplicationHandlerConfiguration);
            DefaultTracesHandlerConfiguration = new LoggingHandlerConfiguration(other.DefaultTracesHandlerConfiguration);
            DefaultJournalHandlerConfiguration = new LoggingHandlerConfiguration(other.DefaultJournalHandlerConfiguration);
            DefaultSpyHandlerConfiguration = new LoggingHandlerConfiguration(other.DefaultSpyHandlerConfiguration);

            CalviliaApplicationHandlerConfiguration = new LoggingHandlerConfiguration(other.CalviliaApplicationHandlerConfiguration);
            CalviliaTracesHandlerConfiguration = new LoggingHandlerConfiguration(other.CalviliaTracesHandlerConfiguration);
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Each get builds a new top-level object. The Calvilia handlers use the same presets as
        /// the default application and trace handlers. AdditionalTargetFactories stays null here
        /// and in DesktopDefault.
        /// </summary>
        public static CalviliaLoggingConfiguration CloudDefault
        {
            get
            {
                return new CalviliaLoggingConfiguration
                {
                    DefaultApplicationHandlerConfiguration = LoggingHandlerConfiguration.ApplicationHandlerCloudDefault,
                    DefaultJournalHandlerConfiguration = LoggingHandlerConfiguration.JournalHandlerCloudDefault,
                    DefaultSpyHandlerConfiguration = LoggingHandlerConfiguration.SpyHandlerCloudDefault,
                    DefaultTracesHandlerConfiguration = LoggingHandlerConfiguration.TraceHandlerCloudDefault,

                    CalviliaApplicationHandlerConfiguration = LoggingHandlerConfiguration.ApplicationHandlerCloudDefault,
                    CalviliaTracesHandlerConfiguration = LoggingHandlerConfiguration.TraceHandlerCloudDefault
                };
            }
        }
        /// <summary>
        /// Mirrors CloudDefault with the desktop presets. Both Calvilia slots again take the
        /// application and trace presets.
        /// </summary>
        public static CalviliaLoggingConfiguration DesktopDefault
        {
            get
            {
                return new CalviliaLoggingConfiguration
                {
                    DefaultApplicationHandlerConfiguration = LoggingHandlerConfiguration.ApplicationHandlerDesktopDefault,
                    DefaultJournalHandlerConfiguration = LoggingHandlerConfiguration.JournalHandlerDesktopDefault,
                    DefaultSpyHandlerConfiguration = LoggingHandlerConfiguration.SpyHandlerDesktopDefault,
                    DefaultTracesHandlerConfiguration = LoggingHandlerConfiguration.TraceHandlerDesktopDefault,
                    
                    CalviliaApplicationHandlerConfiguration = LoggingHandlerConfiguration.ApplicationHandlerDesktopDefault,
                    CalviliaTracesHandlerConfiguration = LoggingHandlerConfiguration.TraceHandlerDesktopDefault
                };
            }
        }

        /// <summary>
        /// Unlike the two other presets, this one sets AdditionalTargetFactories to an empty
        /// sequence rather than leaving it null, and fills every handler slot from
        /// LoggingHandlerConfiguration.EmptyDefault.
        /// </summary>
        public static CalviliaLoggingConfiguration EmptyDefault
        {
            get
            {
                return new CalviliaLoggingConfiguration
                {
                    AdditionalTargetFactories = Enumerable.Empty<ITargetFactory>(),
                    
                    DefaultApplicationHandlerConfiguration = LoggingHandlerConfiguration.EmptyDefault,
                    DefaultTracesHandlerConfiguration = LoggingHandlerConfiguration.EmptyDefault,
                    DefaultJournalHandlerConfiguration = LoggingHandlerConfiguration.EmptyDefault,
                    DefaultSpyHandlerConfiguration = LoggingHandlerConfiguration.EmptyDefault,
                    
                    CalviliaApplicationHandlerConfiguration = LoggingHandlerConfiguration.EmptyDefault,
                    CalviliaTracesHandlerConfiguration = LoggingHandlerConfiguration.EmptyDefault
                };
            }
        }

        /// <summary>
        /// Forwards folderPath unchanged to each handler. The null-conditional calls skip any slot
        /// that is null, so a partly filled configuration does not throw here, and no check on
        /// folderPath happens at this level.
        /// </summary>
        public void ChangeLoggingFolder(string folderPath)
        {
            DefaultApplicationHandlerConfiguration?.ChangeLoggingFolder(folderPath);
            DefaultJournalHandlerConfiguration?.ChangeLoggingFolder(folderPath);
            DefaultSpyHandlerConfiguration?.ChangeLoggingFolder(folderPath);
            DefaultTracesHandlerConfiguration?.ChangeLoggingFolder(folderPath);
            CalviliaApplicationHandlerConfiguration?.ChangeLoggingFolder(folderPath);
            CalviliaTracesHandlerConfiguration?.ChangeLoggingFolder(folderPath);
        }

        /// <summary>
        /// Merges another configuration with this one into a new configuration; a handler merged from this object is used when not null, otherwise the other one's.
        /// </summary>
        public CalviliaLoggingConfiguration Merge(CalviliaLoggingConfiguration otherConfig)
        {
            var newConfig = new CalviliaLoggingConfiguration();
            // Each slot follows the same rule. If this slot is null, the result takes
            // otherConfig's instance itself, not a copy. If this slot is set, its own Merge gets
            // otherConfig's slot, which may be null, and a null result falls back to otherConfig's
            // slot. Because every access to otherConfig uses ?., a null otherConfig is accepted,
            // and a slot null on both sides stays null.
            newConfig.DefaultApplicationHandlerConfiguration = DefaultApplicationHandlerConfiguration?.Merge(otherConfig?.DefaultApplicationHandlerConfiguration) ?? otherConfig?.DefaultApplicationHandlerConfiguration;
            newConfig.DefaultTracesHandlerConfiguration = DefaultTracesHandlerConfiguration?.Merge(otherConfig?.DefaultTracesHandlerConfiguration) ?? otherConfig?.DefaultTracesHandlerConfiguration;
            newConfig.DefaultJournalHandlerConfiguration = DefaultJournalHandlerConfiguration?.Merge(otherConfig?.DefaultJournalHandlerConfiguration) ?? otherConfig?.DefaultJournalHandlerConfiguration;
            newConfig.DefaultSpyHandlerConfiguration = DefaultSpyHandlerConfiguration?.Merge(otherConfig?.DefaultSpyHandlerConfiguration) ?? otherConfig?.DefaultSpyHandlerConfiguration;
            newConfig.CalviliaTracesHandlerConfiguration = CalviliaTracesHandlerConfiguration?.Merge(otherConfig?.CalviliaTracesHandlerConfiguration) ?? otherConfig?.CalviliaTracesHandlerConfiguration;
            newConfig.CalviliaApplicationHandlerConfiguration = CalviliaApplicationHandlerConfiguration?.Merge(otherConfig?.CalviliaApplicationHandlerConfiguration) ?? otherConfig?.CalviliaApplicationHandlerConfiguration;

            return newConfig;
        }
        
        public bool IsValid()
        {
            // Clearing first stops repeated calls from piling up messages from earlier runs.
            validationErrorMessages.Clear();

            // The six null checks come first and add one message each, for example
            // "DefaultSpyHandlerConfiguration is null".
            if (DefaultApplicationHandlerConfiguration == null)
            {
                validationErrorMessages.Add($"{nameof(DefaultApplicationHandlerConfiguration)} is null");
            }

            if (DefaultTracesHandlerConfiguration == null)
            {
                validationErrorMessages.Add($"{nameof(DefaultTracesHandlerConfiguration)} is null");
            }

            if (DefaultSpyHandlerConfiguration == null)
            {
                validationErrorMessages.Add($"{nameof(DefaultSpyHandlerConfiguration)} is null");
            }

            if (DefaultJournalHandlerConfiguration == null)
            {
                validationErrorMessages.Add($"{nameof(DefaultJournalHandlerConfiguration)} is null");
            }

            if (CalviliaApplicationHandlerConfiguration == null)
            {
                validationErrorMessages.Add($"{nameof(CalviliaApplicationHandlerConfiguration)} is null");
            }

            if (CalviliaTracesHandlerConfiguration == null)
            {
                validationErrorMessages.Add($"{nameof(CalviliaTracesHandlerConfiguration)} is null");
            }
            
            // Each non-null handler is validated in turn, and its messages are copied in only when
            // its IsValid returns false. Example: two null slots plus one handler reporting three
            // problems give five messages and a false result.
            if (DefaultApplicationHandlerConfiguration != null && !DefaultApplicationHandlerConfiguration.IsValid())
            {
                validationErrorMessages.AddRange(DefaultApplicationHandlerConfiguration.validationErrorMessages);
            }
            
            if (DefaultTracesHandlerConfiguration != null && !DefaultTracesHandlerConfiguration.IsValid())
            {
                validationErrorMessages.AddRange(DefaultTracesHandlerConfiguration.validationErrorMessages);
            }
            
            if (DefaultSpyHandlerConfiguration != null && !DefaultSpyHandlerConfiguration.IsValid())
            {
                validationErrorMessages.AddRange(DefaultSpyHandlerConfiguration.validationErrorMessages);
            }
            
            if (DefaultJournalHandlerConfiguration != null && !DefaultJournalHandlerConfiguration.IsValid())
            {
                validationErrorMessages.AddRange(DefaultJournalHandlerConfiguration.validationErrorMessages);
            }
            
            if (CalviliaApplicationHandlerConfiguration != null && !CalviliaApplicationHandlerConfiguration.IsValid())
            {
                validationErrorMessages.AddRange(CalviliaApplicationHandlerConfiguration.validationErrorMessages);
            }
            
            if (CalviliaTracesHandlerConfiguration != null && !CalviliaTracesHandlerConfiguration.IsValid())
            {
                validationErrorMessages.AddRange(CalviliaTracesHandlerConfiguration.validationErrorMessages);
            }

            // The result depends only on whether any message was gathered during this call.
            return validationErrorMessages.IsEmpty();
        }

        #endregion Public Methods
        
        /// <summary>
        /// The list starts empty, so Clear works on the first call. IsValid refills it on each
        /// call, and code in this assembly reads it after a failed check, as the handler loop above
        /// does with each handler's list.
        /// </summary>
        internal List<string> validationErrorMessages { get; set; } = new List<string>();
    }
}
