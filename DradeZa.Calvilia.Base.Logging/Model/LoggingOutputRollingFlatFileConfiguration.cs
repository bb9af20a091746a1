using JetBrains.Annotations;
using NLog.Targets;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// A file output that archives old files. By default it archives every day and keeps 30
    /// archives.
    /// </summary>
    [PublicAPI]
    public class LoggingOutputRollingFlatFileConfiguration : LoggingOutputFlatFileConfiguration
    {
        /// <summary>
        /// Gets or sets the archive numbering.
        /// </summary>
        /// <value>
        /// The archive numbering.
        /// </value>
        [CanBeNull]
        public ArchiveNumberingMode ArchiveNumbering { get; set; }

        /// <summary>
        /// Gets or sets the archive every.
        /// </summary>
        /// <value>
        /// The archive every.
        /// </value>
        [PublicAPI]
        [CanBeNull]
        public FileArchivePeriod ArchiveEvery { get; set; } = FileArchivePeriod.Day;

        /// <summary>
        /// Gets or sets the maximum archive files.
        /// </summary>
        /// <value>
        /// The maximum archive files.
        /// </value>
        public int MaxArchiveFiles { get; set; } = 30;

        /// <summary>
        /// Gets or sets the size limit.
        /// </summary>
        /// <value>
        /// The size limit.
        /// </value>
        [PublicAPI]
        public long SizeLimit
        {
            get
            {
                return _sizeLimit;
            }

            set
            {
                // Values are clamped instead of rejected. Setting 100 stores 204,800, and setting
                // 1 GB stores 524,288,000.
                if (value < MIN_SIZE)
                {
                    _sizeLimit = MIN_SIZE;
                }
                else if (value > MAX_SIZE)
                {
                    _sizeLimit = MAX_SIZE;
                }
                else
                {
                    _sizeLimit = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the archive date format.
        /// </summary>
        /// <value>
        /// The archive date format.
        /// </value>
        public string ArchiveDateFormat { get; set; } = "yyyy-MM-dd";

        public LoggingOutputRollingFlatFileConfiguration()
        {
            LogDirectoryPath = DefaultLogFolder;
        }

        /// <inheritdoc />
        public override LoggingOutputConfiguration DeepClone()
        {
            // Copies every base file setting as well as the archive settings. Keep this in step
            // with the base DeepClone when adding members.
            return new LoggingOutputRollingFlatFileConfiguration()
            {
                Encoding = Encoding,
                ForceMutexConcurrentWrites = ForceMutexConcurrentWrites,
                KeepFileOpen = KeepFileOpen,
                LogDirectoryPath = LogDirectoryPath,
                LogFileName = LogFileName,
                ArchiveDateFormat = ArchiveDateFormat,
                ArchiveEvery = ArchiveEvery,
                ArchiveNumbering = ArchiveNumbering,
                ConcurrentWriteAttemptDelay = ConcurrentWriteAttemptDelay,
                ConcurrentWriteAttempts = ConcurrentWriteAttempts,
                ConcurrentWrites = ConcurrentWrites,
                MaxArchiveFiles = MaxArchiveFiles,
                SizeLimit = SizeLimit
            };
        }

        /// <summary>
        /// MIN_SIZE is 200 KB = 204,800 bytes, and MAX_SIZE is 500 MB = 524,288,000 bytes. The
        /// limit starts at the maximum.
        /// </summary>
        private const long KB_SIZE = 1024;
        private const long MB_SIZE = KB_SIZE * KB_SIZE;
        private const long MIN_SIZE = 200 * KB_SIZE;
        private const long MAX_SIZE = 500 * MB_SIZE;

        private long _sizeLimit = MAX_SIZE;
    }
}
