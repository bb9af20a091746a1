/*
 * Builds the logging configuration from an IConfiguration section and registers it with dependency
 * injection. LoadStdkLoggingConfiguration first picks a base default from the "BaseConfiguration"
 * value and optionally moves its log folder. It then loads six handler subsections through
 * LoadStdkHandlerConfiguration and merges each one onto the matching handler of that default.
 * LoadStdkHandlerConfiguration binds one handler section and appends the output configurations
 * listed in its "Configurations" array. For each listed entry, GetOutputConfigurationType picks
 * the concrete type from the key of the referenced section. AddStdkLogging registers the finished
 * configuration and a LoggingManager as singletons.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Logging.Manager;
using DradeZa.Calvilia.Base.Logging.Model;
using DradeZa.Calvilia.Base.Utility;
using System.Collections.Generic;

namespace DradeZa.Calvilia.Base.Logging.Extensions
{
    /// <summary>
    /// Extension class for IConfiguration
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// These keys are compared against the upper-cased last segment of an output section's
        /// path, so matching ignores case. For example, "Outputs:FlatFileLoggingConfiguration"
        /// yields the key "FlatFileLoggingConfiguration", which becomes
        /// "FLATFILELOGGINGCONFIGURATION" and selects the flat file type.
        /// </summary>
        private const string SYSLOG_CONFIGURATION = "SYSLOGCONFIGURATION";
        private const string CONSOLE_CONFIGURATION = "CONSOLECONFIGURATION";
        private const string ELK_LOGGING_CONFIGURATION = "ELKLOGGINGCONFIGURATION";
        private const string UDP_LOGGING_CONFIGURATION = "UDPLOGGINGCONFIGURATION";
        private const string FLAT_FILE_LOGGING_CONFIGURATION = "FLATFILELOGGINGCONFIGURATION";
        private const string WINDOWS_EVENT_LOG_CONFIGURATION = "WINDOWSEVENTLOGCONFIGURATION";
        private const string ROLLING_FILE_LOGGING_CONFIGURATION = "ROLLINGFILELOGGINGCONFIGURATION";

        /// <summary>
        /// Values bound from the "BaseConfiguration" setting to choose which default the loaded
        /// settings are merged onto.
        /// </summary>
        private enum BaseConfigurationType
        {
            Cloud = 0,
            Desktop = 1
        }

        /// <summary>
        /// Returns all loaded Default-(<see cref="CalviliaLoggingConfiguration.CloudDefault"/>, <see cref="CalviliaLoggingConfiguration.DesktopDefault"/>, <see cref="CalviliaLoggingConfiguration.EmptyDefault"/>) changed by the specified configuration. 
        /// </summary>
        /// <param name="configuration">The configuration to load from.</param>
        /// <param name="configurationKey">The configuration key root for all subkeys.</param>
        /// <returns>The loaded configuration.</returns>
        public static CalviliaLoggingConfiguration LoadStdkLoggingConfiguration(this IConfiguration configuration, [NotNull] string configurationKey)
        {
            Guard.ArgumentNotNull(configuration, nameof(configuration));
            Guard.ArgumentNotNullOrEmpty(configurationKey, nameof(configurationKey));

            // The type is nullable so that an absent setting gives null and reaches the default
            // branch; a plain enum would give 0 and select Cloud.
            var defaultsFromAppSettingsConfigured = configuration.GetValue<BaseConfigurationType?>($"{configurationKey}:BaseConfiguration");
            CalviliaLoggingConfiguration loadedGlobalConfiguration;
            switch (defaultsFromAppSettingsConfigured)
            {
                case BaseConfigurationType.Cloud:
                    loadedGlobalConfiguration = CalviliaLoggingConfiguration.CloudDefault;
                    break;

                case BaseConfigurationType.Desktop:
                    loadedGlobalConfiguration = CalviliaLoggingConfiguration.DesktopDefault;
                    break;

                // Covers a missing setting (null) as well as any value other than Cloud or
                // Desktop.
                default:
                    loadedGlobalConfiguration = CalviliaLoggingConfiguration.EmptyDefault;
                    break;
            }

            // A null or blank path leaves the default's folder as it is, but the value is still
            // passed to every handler load below, where the same blank check applies.
            var defaultLogDirectory = configuration.GetValue<string>($"{configurationKey}:DefaultLogDirectoryPath");
            if (!string.IsNullOrWhiteSpace(defaultLogDirectory))
            {
                loadedGlobalConfiguration.ChangeLoggingFolder(defaultLogDirectory);
            }
            
            // Each subsection is named after the property it feeds, so with key "Logging" this
            // reads "Logging:DefaultApplicationHandlerConfiguration". The result is null when that
            // subsection is absent, and it is passed to Merge as it is.
            var destinationApplication = LoadStdkHandlerConfiguration(configuration, $"{configurationKey}:{nameof(CalviliaLoggingConfiguration.DefaultApplicationHandlerConfiguration)}", defaultLogDirectory);
            var destinationTrace = LoadStdkHandlerConfiguration(configuration, $"{configurationKey}:{nameof(CalviliaLoggingConfiguration.DefaultTracesHandlerConfiguration)}", defaultLogDirectory);
            var destinationJournal = LoadStdkHandlerConfiguration(configuration, $"{configurationKey}:{nameof(CalviliaLoggingConfiguration.DefaultJournalHandlerConfiguration)}", defaultLogDirectory);
            var destinationSpy = LoadStdkHandlerConfiguration(configuration, $"{configurationKey}:{nameof(CalviliaLoggingConfiguration.DefaultSpyHandlerConfiguration)}", defaultLogDirectory);

            var stdkDestinationApplication = LoadStdkHandlerConfiguration(configuration, $"{configurationKey}:{nameof(CalviliaLoggingConfiguration.CalviliaApplicationHandlerConfiguration)}", defaultLogDirectory);
            var stdkDestinationTrace = LoadStdkHandlerConfiguration(configuration, $"{configurationKey}:{nameof(CalviliaLoggingConfiguration.CalviliaTracesHandlerConfiguration)}", defaultLogDirectory);

            // Each merged result replaces the default's handler in place on the configuration
            // object that is returned.
            loadedGlobalConfiguration.DefaultApplicationHandlerConfiguration = loadedGlobalConfiguration.DefaultApplicationHandlerConfiguration.Merge(destinationApplication);
            loadedGlobalConfiguration.DefaultTracesHandlerConfiguration = loadedGlobalConfiguration.DefaultTracesHandlerConfiguration.Merge(destinationTrace);
            loadedGlobalConfiguration.DefaultJournalHandlerConfiguration = loadedGlobalConfiguration.DefaultJournalHandlerConfiguration.Merge(destinationJournal);
            loadedGlobalConfiguration.DefaultSpyHandlerConfiguration = loadedGlobalConfiguration.DefaultSpyHandlerConfiguration.Merge(destinationSpy);

            loadedGlobalConfiguration.CalviliaApplicationHandlerConfiguration = loadedGlobalConfiguration.CalviliaApplicationHandlerConfiguration.Merge(stdkDestinationApplication);
            loadedGlobalConfiguration.CalviliaTracesHandlerConfiguration = loadedGlobalConfiguration.CalviliaTracesHandlerConfiguration.Merge(stdkDestinationTrace);

            return loadedGlobalConfiguration;
        }
        
        /// <summary>
        /// Loads the configuration from the specified <see cref="IConfiguration"/> 
        /// and adds the output configurations listed in the "Configurations" subkey
        /// to the loaded <see cref="LoggingHandlerConfiguration"/>.
        /// </summary>
        /// <param name="configuration">The application configuration.</param>
        /// <param name="configurationKey">The configuration key root for all subkeys.</param>
        /// <param name="defaultLogPath">The default log path, which will be used if log (file) path is not defined for a target</param>
        /// <returns>The loaded handler configuration, or null if the section is not defined.</returns>
        public static LoggingHandlerConfiguration LoadStdkHandlerConfiguration(this IConfiguration configuration, [NotNull] string configurationKey, string defaultLogPath = "")
        {
            Guard.ArgumentNotNull(configuration, nameof(configuration));
            Guard.ArgumentNotNullOrEmpty(configurationKey, nameof(configurationKey));

            // Binding yields null when the section holds no values, which the caller passes to
            // Merge.
            var stdkLoggingConfig = configuration.GetSection(configurationKey ?? "").Get<LoggingHandlerConfiguration>();

            if (stdkLoggingConfig is null)
            {
                return null;
            }

            // Each array entry is a full section path resolved from the root configuration, not
            // relative to configurationKey; for example, ["Outputs:ConsoleConfiguration"]. Without
            // the array, only the bound section is returned.
            var configurationFromSection = configuration.GetSection($"{configurationKey}:Configurations").Get<string[]>();
            if (configurationFromSection is null)
            {
                return stdkLoggingConfig;
            }

            // Outputs already bound on the handler are kept, and the listed ones are appended
            // after them.
            stdkLoggingConfig.OutputConfigurations = (stdkLoggingConfig.OutputConfigurations ?? new List<LoggingOutputConfiguration>());

            foreach (var outputConfigSection in configurationFromSection)
            {
                var section = configuration.GetSection(outputConfigSection);

                // A key not known to GetOutputConfigurationType gives null, and that entry is
                // skipped without error.
                var type = GetOutputConfigurationType(section);

                if (type != null)
                {
                    // Binding gives null when the referenced section has no values, for example
                    // when it exists only as a name in the list.
                    var singleConfig = section.Get(type) as LoggingOutputConfiguration;

                    if (singleConfig is null)
                    {
                        // In that case a default instance of the chosen type is created instead,
                        // so an empty section still adds an output with default settings.
                        singleConfig = System.Activator.CreateInstance(type) as LoggingOutputConfiguration;
                        if (singleConfig is null)
                        {
                            continue;
                        }

                        if (singleConfig is LoggingOutputFlatFileConfiguration flatFileConfig && !string.IsNullOrWhiteSpace(defaultLogPath))
                        {
                            flatFileConfig.LogDirectoryPath = defaultLogPath;
                        }
                    }
                    else 
                    {
                        // For a bound flat file output, the default path is applied only when the
                        // section itself sets no LogDirectoryPath or leaves it blank, so an
                        // explicit path always wins.
                        if (singleConfig is LoggingOutputFlatFileConfiguration flatFileConfig && !string.IsNullOrWhiteSpace(defaultLogPath))
                        {
                            if (string.IsNullOrWhiteSpace(section.GetSection("LogDirectoryPath")?.Get<string>()))
                            {
                                flatFileConfig.LogDirectoryPath = defaultLogPath;
                            }
                        }
                    }

                    // Outputs are appended in list order, and an entry listed twice is added
                    // twice.
                    stdkLoggingConfig.OutputConfigurations.Add(singleConfig);
                }
            }

            return stdkLoggingConfig;
        }

        /// <summary>
        /// Adds the stdk logging system with the specified configuration.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="stdkLoggingConfiguration">The logging configuration.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddStdkLogging(this IServiceCollection services, CalviliaLoggingConfiguration stdkLoggingConfiguration)
        {
            // The given instance is registered as it is, so every consumer of the container shares
            // this one configuration object.
            services.AddSingleton(stdkLoggingConfiguration);
            services.AddSingleton<ILoggingManager, LoggingManager>();
            // Returns the same collection so that calls can be chained.
            return services;
        }

        /// <summary>
        /// Maps an output section to the configuration type to bind it to, or returns null for an
        /// unknown key.
        /// </summary>
        private static System.Type GetOutputConfigurationType(IConfigurationSection outputConfigSection)
        {
            // Key is only the last path segment, and ToUpperInvariant makes the comparison
            // independent of culture.
            switch (outputConfigSection.Key.ToUpperInvariant())
            {
                case FLAT_FILE_LOGGING_CONFIGURATION:
                    return typeof(LoggingOutputFlatFileConfiguration);

                case ROLLING_FILE_LOGGING_CONFIGURATION:
                    return typeof(LoggingOutputRollingFlatFileConfiguration);

                case UDP_LOGGING_CONFIGURATION:
                    return typeof(LoggingOutputUdpConfiguration);

                case WINDOWS_EVENT_LOG_CONFIGURATION:
                    return typeof(LoggingOutputWindowsEventLogConfiguration);

                case ELK_LOGGING_CONFIGURATION:
                    return typeof(LoggingOutputElasticSearchConfiguration);

                case SYSLOG_CONFIGURATION:
                    return typeof(LoggingOutputSyslogConfiguration);

                case CONSOLE_CONFIGURATION:
                    return typeof(LoggingOutputConsoleConfiguration);
            }

            return null;
        }
    }
}
