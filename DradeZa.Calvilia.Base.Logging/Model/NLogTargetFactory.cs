/*
 * Turns a LoggingOutputConfiguration into an NLog target. CreateTarget chooses a builder by the
 * configuration's runtime type, and CanHandle lists the same seven types so callers can check
 * first instead of catching NotSupportedException. The file, Elasticsearch, event log and console
 * targets are wrapped in AsyncTargetWrapper, while the UDP and syslog targets are returned
 * directly. logType feeds the file paths and the Elasticsearch index name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.ElasticSearch;
using NLog.Targets.Syslog;
using NLog.Targets.Wrappers;
using DradeZa.Calvilia.Base.Logging.Model;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    public class NLogTargetFactory : ITargetFactory
    {
        #region Public Methods

        public Target CreateTarget(LoggingOutputConfiguration configuration, string logType)
        {
            Guard.ArgumentNotNull(configuration, nameof(configuration));

            // Type patterns also match derived types, and the first matching case wins. The
            // rolling file case is therefore placed before the plain flat file case, so a more
            // specific type is not caught by a broader one.
            switch (configuration)
            {
                // The console builder reads nothing from the configuration, so only its type
                // matters.
                case LoggingOutputConsoleConfiguration _:
                    return CreateConsoleTarget();
                case LoggingOutputRollingFlatFileConfiguration rollingFileConfiguration:
                    return CreateRollingFileTarget(rollingFileConfiguration, logType);
                case LoggingOutputFlatFileConfiguration flatFileConfiguration:
                    return CreateFlatFileTarget(flatFileConfiguration, logType);
                case LoggingOutputSyslogConfiguration sysLogConfiguration:
                    return CreateSysLogTarget(sysLogConfiguration);
                case LoggingOutputElasticSearchConfiguration elkConfiguration:
                    return CreateElasticSearchTarget(elkConfiguration, logType);
                case LoggingOutputUdpConfiguration udpConfiguration:
                    return CreateUdpTarget(udpConfiguration);
                case LoggingOutputWindowsEventLogConfiguration eventLogConfiguration:
                    return CreateWindowsEventLogTarget(eventLogConfiguration);
                default:
                    throw new NotSupportedException($"Type of output configuration is not supported: {configuration.GetType()}");
            }
        }

        /// <summary>
        /// This check has to list exactly the types handled by the switch in CreateTarget. Add a
        /// type to both places or to neither.
        /// </summary>
        public bool CanHandle(LoggingOutputConfiguration configuration) =>
            configuration is LoggingOutputConsoleConfiguration ||
            configuration is LoggingOutputRollingFlatFileConfiguration ||
            configuration is LoggingOutputFlatFileConfiguration ||
            configuration is LoggingOutputSyslogConfiguration ||
            configuration is LoggingOutputElasticSearchConfiguration ||
            configuration is LoggingOutputUdpConfiguration ||
            configuration is LoggingOutputWindowsEventLogConfiguration;

        
        #endregion Public Methods

        #region Private Methods

        private Target CreateWindowsEventLogTarget(LoggingOutputWindowsEventLogConfiguration eventLogConfig)
        {
            // EventId is written with the invariant culture, so an id of 1000 always becomes
            // "1000" whatever the current culture.
            return new AsyncTargetWrapper(
                new EventLogTarget
                {
                    Layout = JsonLayoutFactory.GetJsonLayout(),
                    Log = eventLogConfig.EventLogName,
                    Source = eventLogConfig.EventLogSource,
                    EventId = eventLogConfig.EventLogId.ToString(CultureInfo.InvariantCulture)
                }
            );
        }

        private Target CreateUdpTarget(LoggingOutputUdpConfiguration udpConfig)
        {
            return new CalviliaNetworkTarget
            {
                Layout = JsonLayoutFactory.GetJsonLayout(),
                Address = $"udp://{udpConfig.TargetIp}:{udpConfig.TargetPort}",
                Encoding = Encoding.UTF8,
                MaxMessageSize = udpConfig.MaxMessageSize,
                OnOverflow = udpConfig.OnOverflow
            };
        }

        private Target CreateElasticSearchTarget(LoggingOutputElasticSearchConfiguration elkConfiguration, string logType)
        {
            var executingAssemblyName = ExecutingAssemblyNameCache.ExecutingAssemblyName;
            // Elasticsearch needs lowercase index names. For example, machine WEB01, assembly
            // MyApp and log type Traces give "st-logs-web01-myapp-traces", so each machine,
            // application and log type writes to its own index.
            var indexName = string.Format(CultureInfo.InvariantCulture, "st-logs-{0}-{1}-{2}", Environment.MachineName, executingAssemblyName, logType).ToLowerInvariant();

            var target = new ElasticSearchTarget
            {
                Uri = elkConfiguration.Uri,
                Layout = JsonLayoutFactory.GetJsonLayout(),
                Index = indexName,
                DisablePing = elkConfiguration.DisablePing,
                IncludeAllProperties = elkConfiguration.IncludeAllProperties,
                EnableJsonLayout = true,
                DisableCertificateValidation = elkConfiguration.DisableCertificateValidation,
                Username = elkConfiguration.Username,
                Password = elkConfiguration.Password,
                ApiKey = elkConfiguration.ApiKey,
                ApiKeyId = elkConfiguration.ApiKeyId,
                CloudId = elkConfiguration.CloudId,
                DisableAutomaticProxyDetection = elkConfiguration.DisableAutomaticProxyDetection,
                ExcludedProperties = elkConfiguration.ExcludedProperties,
                MaxRecursionLimit = elkConfiguration.MaxRecursionLimit,
                Pipeline = elkConfiguration.Pipeline,
                ProxyAddress = elkConfiguration.ProxyAddress,
                ProxyUserName = elkConfiguration.ProxyUserName,
                ProxyPassword = elkConfiguration.ProxyPassword,
                DocumentType = string.Empty
            };

            // OpCodeCreate is set only when the configuration has a value, so otherwise the target
            // keeps its own default.
            if (elkConfiguration.OpCodeCreate != null)
            {
                target.OpCodeCreate = elkConfiguration.OpCodeCreate.Value;
            }

            return new AsyncTargetWrapper(target);
        }

        private Target CreateSysLogTarget(LoggingOutputSyslogConfiguration syslogConfiguration)
        {
            // The three syslog settings objects are passed through as they are. No layout is
            // assigned here and no asynchronous wrapper is added.
            return new SyslogTarget
            {
                Enforcement = syslogConfiguration.Enforcement,
                MessageCreation = syslogConfiguration.MessageCreation,
                MessageSend = syslogConfiguration.MessageSend
            };
        }

        private Target CreateRollingFileTarget(LoggingOutputRollingFlatFileConfiguration rollingFileConfiguration, string logType)
        {
            Guard.ArgumentNotNull(rollingFileConfiguration, nameof(rollingFileConfiguration));

            var filePath = rollingFileConfiguration.GetFilePath(logType);

            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var fileExtension = Path.GetExtension(filePath);
            // {{###}} in the interpolated string yields the literal "{###}", which NLog replaces
            // with the archive number. Archives go to LogDirectoryPath, not the live file's own
            // folder. Example: a path ending in "App.log" gives "App_Archive_{###}.log" under
            // LogDirectoryPath.
            var archivedFilePath = Path.Combine(rollingFileConfiguration.LogDirectoryPath, $"{fileName}_Archive_{{###}}{fileExtension}");

            // Archiving is triggered by time (ArchiveEvery) or by size (SizeLimit), and
            // MaxArchiveFiles caps how many archives are kept.
            var target = new FileTarget
            {
                FileName = filePath,
                KeepFileOpen = rollingFileConfiguration.KeepFileOpen,
                ConcurrentWrites = rollingFileConfiguration.ConcurrentWrites,
                ConcurrentWriteAttemptDelay = rollingFileConfiguration.ConcurrentWriteAttemptDelay,
                ConcurrentWriteAttempts = rollingFileConfiguration.ConcurrentWriteAttempts,
                ForceMutexConcurrentWrites = rollingFileConfiguration.ForceMutexConcurrentWrites,
                Layout = JsonLayoutFactory.GetJsonLayout(),
                Encoding = rollingFileConfiguration.Encoding,
                ArchiveEvery = rollingFileConfiguration.ArchiveEvery,
                ArchiveFileName = archivedFilePath,
                ArchiveNumbering = rollingFileConfiguration.ArchiveNumbering,
                ArchiveAboveSize = rollingFileConfiguration.SizeLimit,
                MaxArchiveFiles = rollingFileConfiguration.MaxArchiveFiles,
                ArchiveDateFormat = rollingFileConfiguration.ArchiveDateFormat,
            };

            return new AsyncTargetWrapper(target);
        }

        private Target CreateFlatFileTarget(LoggingOutputFlatFileConfiguration flatFileConfiguration, string logType)
        {
            Guard.ArgumentNotNull(flatFileConfiguration, nameof(flatFileConfiguration));

            // The flat file target gets the same writing and concurrency settings as the rolling
            // one, without any archive settings.
            var filePath = flatFileConfiguration.GetFilePath(logType);

            var target = new FileTarget(filePath)
            {
                FileName = filePath,
                KeepFileOpen = flatFileConfiguration.KeepFileOpen,
                ConcurrentWrites = flatFileConfiguration.ConcurrentWrites,
                ConcurrentWriteAttemptDelay = flatFileConfiguration.ConcurrentWriteAttemptDelay,
                ConcurrentWriteAttempts = flatFileConfiguration.ConcurrentWriteAttempts,
                ForceMutexConcurrentWrites = flatFileConfiguration.ForceMutexConcurrentWrites,
                Layout = JsonLayoutFactory.GetJsonLayout(),
                Encoding = flatFileConfiguration.Encoding
            };

            return new AsyncTargetWrapper(target);
        }

        /// <summary>
        /// No layout is assigned here, so unlike the other builders the console output does not use
        /// the JSON layout.
        /// </summary>
        private Target CreateConsoleTarget() => new AsyncTargetWrapper(new ConsoleTarget("ConsoleTarget"));

        #endregion Private Methods
    }
}
