using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using NLog.Targets;
using DradeZa.Calvilia.Base.Logging.Handler;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// Output to a single log file.
    /// </summary>
    [PublicAPI]
    public class LoggingOutputFlatFileConfiguration : LoggingOutputConfiguration
    {
        /// <summary>
        /// Gets the default log folder.
        /// </summary>
        /// <value>
        /// The default log folder.
        /// </value>
        [PublicAPI]
        public static string DefaultLogFolder
        {
            get
            {
                // Read again on every access. Any OS other than Windows gets the second path. Both
                // paths end with a separator.
                return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"C:\DradeZa\Log\" : @"/var/log/dradeza/";
            }
        }

        /// <summary>
        /// Gets or sets the log directory path.
        /// </summary>
        /// <value>
        /// The log directory path.
        /// </value>
        public string LogDirectoryPath { get; set; }

        /// <summary>
        /// Gets or sets the name of the log file.
        /// </summary>
        /// <value>
        /// The name of the log file.
        /// </value>
        public string LogFileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the file is kept open.
        /// </summary>
        /// <value>
        /// <c>true</c> to keep the file open; otherwise, <c>false</c>.
        /// </value>
        [CanBeNull]
        public bool KeepFileOpen { get; set; } = true;

        /// <summary>
        /// Gets or sets the concurrent writes.
        /// </summary>
        /// <value>
        /// The concurrent writes.
        /// </value>
        public bool ConcurrentWrites { get; set; } = true;

        /// <summary>
        /// Gets or sets the concurrent write attempt delay.
        /// </summary>
        /// <value>
        /// The concurrent write attempt delay.
        /// </value>
        public int ConcurrentWriteAttemptDelay { get; set; } = 20;

        /// <summary>
        /// Gets or sets the concurrent write attempts.
        /// </summary>
        /// <value>
        /// The concurrent write attempts.
        /// </value>
        public int ConcurrentWriteAttempts { get; set; } = 50;

        /// <summary>
        /// Gets or sets the concurrent write mutex use.
        /// </summary>
        /// <value>
        /// The concurrent write mutex use.
        /// </value>
        public bool ForceMutexConcurrentWrites { get; set; } = true;

        /// <summary>
        /// Gets or sets the encoding.
        /// </summary>
        /// <value>
        /// The encoding.
        /// </value>
        public System.Text.Encoding Encoding { get; set; } = System.Text.Encoding.UTF8;

        public LoggingOutputFlatFileConfiguration()
        {
            LogDirectoryPath = DefaultLogFolder;
        }

        /// <summary>
        /// Gets the file path.
        /// </summary>
        /// <returns></returns>
        public string GetFilePath(string logType)
        {
            string assemblyName = ExecutingAssemblyNameCache.ExecutingAssemblyName;

            // With no LogFileName set, machine "SRV01", assembly "App" and logType "Journal" give
            // "SRV01-App-Journal.log".
            string fileName = string.IsNullOrEmpty(LogFileName) ? string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}.log", Environment.MachineName, assemblyName, logType) : LogFileName;
            // A rooted LogFileName replaces the directory entirely. A null LogDirectoryPath makes
            // Path.Combine throw.
            return Path.Combine(LogDirectoryPath, fileName);
        }


        /// <inheritdoc />
        public override LoggingOutputConfiguration DeepClone()
        {
            return new LoggingOutputFlatFileConfiguration()
            {
                ConcurrentWriteAttemptDelay = ConcurrentWriteAttemptDelay,
                ConcurrentWriteAttempts = ConcurrentWriteAttempts,
                ConcurrentWrites = ConcurrentWrites,
                Encoding = Encoding,
                ForceMutexConcurrentWrites = ForceMutexConcurrentWrites,
                KeepFileOpen = KeepFileOpen,
                LogDirectoryPath = LogDirectoryPath,
                LogFileName = LogFileName
            };
        }


        /// <inheritdoc />
        public override bool IsValid()
        {
            validationErrorMessages.Clear();
            // All three checks run, so a single call can record several messages. An unusable path
            // can fail both of the first two checks.
            if (!IsValidDirectoryPath(LogDirectoryPath)) { validationErrorMessages.Add($"The provided path \"{LogDirectoryPath}\" is not valid."); }
            if (!IsLogDirectoryAccessessible(LogDirectoryPath)) { validationErrorMessages.Add($"The provided path \"{LogDirectoryPath}\" is not accessessible."); }
            // The file name is checked only when one is set, because an empty name falls back to
            // the generated one.
            if (!string.IsNullOrWhiteSpace(LogFileName) && !IsValidFileName(LogFileName)) { validationErrorMessages.Add($"The file name \"{LogFileName}\" is not valid."); }

            return validationErrorMessages.IsEmpty();
        }

        private bool IsValidDirectoryPath(string path)
        {
            // Rejects null, whitespace and characters the platform forbids in paths.
            return string.IsNullOrWhiteSpace(path) == false && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }

        private bool IsValidFileName(string fileName)
        {
            return string.IsNullOrWhiteSpace(fileName) == false && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }


        /// <summary>
        /// Determines whether this instance is log directory accessessible. File can be Read and Write
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <returns></returns>
        internal static bool IsLogDirectoryAccessessible(string directory)
        {
            // Never throws. Any failure, including a null directory, ends up returning false.
            try
            {
                if (!Directory.Exists(directory))
                {
                    // Validation has a side effect: it creates the directory when it is missing.
                    Directory.CreateDirectory(directory);
                }

                // Creating a uniquely named file with read/write access proves the folder is
                // writable. DeleteOnClose removes the file when the stream closes.
                using (FileStream fs = new FileStream(Path.Combine(directory, string.Format("{0}.touch", ThreadSafeRandom.Next())), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.DeleteOnClose))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                global::NLog.Common.InternalLogger.Error(ex, "Cannot write to the log folder");
                try
                {
                    // The failure is reported through outputs that do not write to the file
                    // system, since the folder itself is what failed.
                    using (LoggingApplicationHandler loggingApplicationHandler = new LoggingApplicationHandler("CALVILIA-Logging", Enumerable.Empty<ITargetFactory>(), new LoggingOutputConfiguration[] { new LoggingOutputUdpConfiguration(), new LoggingOutputConsoleConfiguration() }))
                    {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            loggingApplicationHandler.AddOutputConfiguration(new LoggingOutputWindowsEventLogConfiguration());
                        }
                        else
                        {
                            loggingApplicationHandler.AddOutputConfiguration(new LoggingOutputSyslogConfiguration());
                        }

                        loggingApplicationHandler.Error(ex);
                    }
                }
                catch (Exception inner)
                {
                    // A failure of the fallback report is only logged internally, so validation
                    // can still return false.
                    global::NLog.Common.InternalLogger.Error(inner, "Exception try to log permissions issue");
                }
                return false;
            }
        }
    }
}
