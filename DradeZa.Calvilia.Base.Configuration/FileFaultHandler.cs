using DradeZa.Calvilia.Base.Utility;
using System;
using System.IO;
using System.Threading;

namespace DradeZa.Calvilia.Base.Configuration
{
    /// <summary>
    /// Provides fault handlers on a file system level. E.g., to support inconsistencies caused by deadlocks of multiple applications.
    /// </summary>
    internal static class FileFaultHandler
    {
        /// <summary>
        /// Opens the file with locking and retries it with a growing delay on I/O failures.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <param name="timeoutMs">Overall maximum timeout (set to zero to disable retries).</param>
        /// <param name="mode">File access mode.</param>
        /// <param name="access">File access type (read, write, etc.).</param>
        public static FileStream OpenFileExclusive(string path, int timeoutMs, FileMode mode, FileAccess access)
        {
            var dir = new FileInfo(path).Directory
                ?? throw new ArgumentException("Missing directory in file path: " + path, nameof(path));
            Guard.ArgumentNotDirectoryNotFound(dir.FullName, nameof(path));

            // DateTime.Now is used for elapsed time; a wall clock change during retries shortens
            // or lengthens the effective timeout.
            var start = DateTime.Now;
            var attempts = 0;
            Exception? lastException = null;
            while (true)
            {
                attempts++;
                try
                {
                    // FileShare.None makes this open fail with an IOException while any other
                    // handle to the file exists, which drives the retry loop.
                    return new FileStream(path, mode, access, FileShare.None);
                }
                catch (IOException e)
                {
                    lastException = e;
                    // Backoff grows by 20 ms per attempt and is capped at 100 ms: 20, 40, 60, 80,
                    // 100, 100, ...
                    Thread.Sleep(Math.Min(100, attempts * 20));
                }

                // The deadline is checked only after a failed attempt and its sleep, so a zero
                // timeout still makes exactly one attempt and the total wait can exceed timeoutMs
                // by up to one sleep.
                if (DateTime.Now.Subtract(start).TotalMilliseconds <= timeoutMs)
                {
                    continue;
                }

                // The last IOException is kept as the inner exception to preserve the actual
                // cause.
                throw new IOException("Failed to open file within the specified time", lastException);
            }
        }
    }
}
