using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Settings for one logging handler. A null member means "not set", which Merge uses to decide
    /// what to override.
    /// </summary>
    [PublicAPI]
    public class LoggingHandlerConfiguration
    {
        /// <summary>
        /// Gets or sets the validation error messages.
        /// </summary>
        /// <value>
        /// The validation error messages.
        /// </value>
        internal IList<string> validationErrorMessages { get; set; } = new List<string>();

        public LoggingHandlerConfiguration()
        {
        }


        public LoggingHandlerConfiguration([NotNull] LoggingHandlerConfiguration other)

        {
            // Unlike Merge, a null output list on the source becomes an empty list here, never
            // null.
            Guard.ArgumentNotNull(other, nameof(other));
            IEnumerable<LoggingOutputConfiguration> configurationEnumerable = other.OutputConfigurations ?? Enumerable.Empty<LoggingOutputConfiguration>();

            this.IsActive = other.IsActive;
            this.MinLogSubType = other.MinLogSubType;
            // Each output is cloned, so the copy never shares output objects with the source.
            // Null entries are dropped, as in Merge.
            this.OutputConfigurations = configurationEnumerable.Where(oneConfig => oneConfig != null).Select(oneConfig => oneConfig.DeepClone()).ToList();
        }

        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration EmptyDefault
        {
            get
            {
                // Every preset getter builds a new instance, so callers may change the result
                // without affecting later reads.
                return new LoggingHandlerConfiguration
                {
                    OutputConfigurations = new List<LoggingOutputConfiguration>(),
                    IsActive = false,
                    MinLogSubType = string.Empty
                };
            }
        }


        /// <summary>
        /// Application Handler Configuration with a File Output for Cloud Servers
        /// </summary>
        /// <value>
        /// The application handler cloud default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration ApplicationHandlerCloudDefault
        {
            get
            {
                return new LoggingHandlerConfiguration
                {
                    IsActive = true,
                    MinLogSubType = "Info",
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputRollingFlatFileConfiguration
                        {
                            // DefaultLogFolder depends on the OS it is read on.
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Journal Handler Configuration with a File Output for Cloud Servers
        /// </summary>
        /// <value>
        /// The journal handler cloud default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration JournalHandlerCloudDefault
        {
            get
            {
                return new LoggingHandlerConfiguration
                {
                    IsActive = true,
                    MinLogSubType = string.Empty,
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputRollingFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Spy Handler Configuration with a File Output for Cloud Servers
        /// </summary>
        /// <value>
        /// The spy handler cloud default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration SpyHandlerCloudDefault
        {
            get
            {
                return new LoggingHandlerConfiguration
                {
                    IsActive = true,
                    MinLogSubType = string.Empty,
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Trace Handler Configuration with a File Output for Cloud Servers
        /// </summary>
        /// <value>
        /// The Trace handler cloud default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration TraceHandlerCloudDefault
        {
            get
            {
                // The trace presets are the only ones that start inactive.
                return new LoggingHandlerConfiguration
                {
                    IsActive = false,
                    MinLogSubType = string.Empty,
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputRollingFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Application Handler Configuration with a File Output for Desktop Computers
        /// </summary>
        /// <value>
        /// The application handler desktop default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration ApplicationHandlerDesktopDefault
        {
            get
            {
                var result = new LoggingHandlerConfiguration
                {
                    IsActive = true,
                    MinLogSubType = "Info",
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputRollingFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        },
                        new LoggingOutputUdpConfiguration {}
                    }
                };

                // On an OS that is neither Windows nor Linux, only the rolling file and UDP
                // outputs are added.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    result.OutputConfigurations.Add(new LoggingOutputWindowsEventLogConfiguration());
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    result.OutputConfigurations.Add(new LoggingOutputSyslogConfiguration());
                }

                return result;
            }
        }

        /// <summary>
        /// Spy Handler Configuration with a File Output for Desktop Computers
        /// </summary>
        /// <value>
        /// The spy handler desktop default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration SpyHandlerDesktopDefault
        {
            get
            {
                return new LoggingHandlerConfiguration
                {
                    IsActive = true,
                    MinLogSubType = string.Empty,
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        },
                        new LoggingOutputUdpConfiguration()
                    }
                };
            }
        }

        /// <summary>
        /// Journal Handler Configuration with a File Output for Desktop Computers
        /// </summary>
        /// <value>
        /// The journal handler desktop default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration JournalHandlerDesktopDefault
        {
            get
            {
                return new LoggingHandlerConfiguration
                {
                    IsActive = true,
                    MinLogSubType = string.Empty,
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputRollingFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        },
                        new LoggingOutputUdpConfiguration()
                    }
                };
            }
        }

        /// <summary>
        /// Trace Handler Configuration with a File Output for Desktop Computers
        /// </summary>
        /// <value>
        /// The Trace handler desktop default.
        /// </value>
        [NotNull]
        [PublicAPI]
        public static LoggingHandlerConfiguration TraceHandlerDesktopDefault
        {
            get
            {
                return new LoggingHandlerConfiguration
                {
                    IsActive = false,
                    MinLogSubType = string.Empty,
                    OutputConfigurations = new List<LoggingOutputConfiguration>
                    {
                        new LoggingOutputRollingFlatFileConfiguration
                        {
                            LogDirectoryPath = LoggingOutputFlatFileConfiguration.DefaultLogFolder
                        },
                        new LoggingOutputUdpConfiguration()
                    }
                };
            }
        }

        /// <summary>
        /// Gets or sets the minimum log.
        /// </summary>
        /// <value>
        /// The minimum log.
        /// </value>
        [CanBeNull]
        [PublicAPI]
        public string MinLogSubType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        [PublicAPI]
        [CanBeNull]
        public bool? IsActive { get; set; }

        /// <summary>
        /// Gets or sets the targets.
        /// </summary>
        /// <value>
        /// The targets.
        /// </value>
        [CanBeNull]
        [PublicAPI]
        public List<LoggingOutputConfiguration> OutputConfigurations { get; set; }


        /// <summary>
        /// Merges the specified other Configuration
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        [NotNull]
        [PublicAPI]
        public LoggingHandlerConfiguration Merge([CanBeNull] LoggingHandlerConfiguration other)
        {
            // This instance is the base and every non-null member of other overrides it. For
            // example, base {true, "Info", two outputs} with other {null, "", one output} gives
            // {true, "", one clone}. An empty string counts as set.
            List<LoggingOutputConfiguration> outputConfigurations = OutputConfigurations?.Where(oneConfig => oneConfig != null).Select(oneConfig => oneConfig.DeepClone()).ToList();

            LoggingHandlerConfiguration result = new LoggingHandlerConfiguration
            {
                IsActive = IsActive,
                OutputConfigurations = outputConfigurations,
                MinLogSubType = MinLogSubType
            };

            // With no other configuration, the result is still a copy and shares no output objects
            // with this instance.
            if (other == null)
            {
                return result;
            }

            if (other.IsActive.HasValue)
            {
                result.IsActive = other.IsActive.Value;
            }

            if (other.MinLogSubType != null)
            {
                result.MinLogSubType = other.MinLogSubType;
            }

            // The output list is replaced whole, not combined. An empty list from other gives an
            // empty result list. Null entries are dropped.
            if (other.OutputConfigurations != null)
            {
                result.OutputConfigurations = other.OutputConfigurations.Where(config => config != null).Select(oneConfig => oneConfig.DeepClone()).ToList();
            }

            return result;
        }


        /// <summary>
        /// Changes the logging folder, for all FileLogger Output Configuration Found in the current Instance.
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        [PublicAPI]
        public void ChangeLoggingFolder(string folderPath)
        {
            // Only file outputs change, and folderPath is stored as given.
            if (OutputConfigurations == null)
            {
                return;
            }

            foreach (LoggingOutputConfiguration oneTarget in OutputConfigurations)
            {
                switch (oneTarget)
                {
                    // The rolling case comes first because the rolling type derives from the flat
                    // file type. A derived-type case placed after its base-type case would not
                    // compile.
                    case LoggingOutputRollingFlatFileConfiguration rollingFlatFile:
                        rollingFlatFile.LogDirectoryPath = folderPath;
                        break;
                    case LoggingOutputFlatFileConfiguration flatFile:
                        flatFile.LogDirectoryPath = folderPath;
                        break;
                }
            }
        }

        /// <summary>
        /// Determines whether this instance is valid.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </returns>
        [PublicAPI]
        public bool IsValid()
        {
            // Messages are cleared first, so they always describe the most recent call only.
            validationErrorMessages.Clear();
            if (OutputConfigurations == null || OutputConfigurations.Count <= 0)
            {
                validationErrorMessages.Add("The Output Configuration is null or empty");
            }

            // Validating each output can create folders on disk, because file outputs check that
            // their directory is writable.
            List<LoggingOutputConfiguration> invalidConfig = OutputConfigurations?.FindAll(oneConfig => !oneConfig.IsValid());
            if (invalidConfig != null && invalidConfig.Any())
            {
                foreach (var oneConfig in invalidConfig)
                {
                    // Each invalid output adds a header line, then its own messages prefixed with
                    // its type name, for example "[LoggingOutputFlatFileConfiguration] The
                    // provided path ... is not accessessible."
                    validationErrorMessages.Add($"The Output Configuration {oneConfig.GetType().Name} is not valid");
                    if (oneConfig.validationErrorMessages?.Any() == true)
                    {
                        foreach (var innerMessage in oneConfig.validationErrorMessages)
                        {
                            validationErrorMessages.Add($"[{oneConfig.GetType().Name}] {innerMessage}");
                        }
                    }
                }
            }

            return validationErrorMessages.IsEmpty();
        }
    }
}
