using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    /// <summary>
    /// Reads log lines back from rolling flat files written under the given configuration and log
    /// type.
    /// </summary>
    internal class RollingFileReadingHandler : ILogReadingHandler
    {
        private readonly LoggingOutputRollingFlatFileConfiguration _config;
        private readonly string _logType;

        public RollingFileReadingHandler(LoggingOutputRollingFlatFileConfiguration config,
                                         string logType)
        {

            _config = config;
            _logType = logType;
        }

        public IEnumerable<string> GetLogLines()
        {
            var dir = _config.LogDirectoryPath;
            var fileName = Path.GetFileNameWithoutExtension(_config.GetFilePath(_logType));

            // Matches every file whose name starts with the configured base name, in all
            // subdirectories of the log directory.
            var files = Directory.GetFiles(dir, $"{fileName}*", SearchOption.AllDirectories);
            // GetFiles has no set order on every file system. Sorted by name, the current file
            // comes first and its archives follow by number, oldest first.
            Array.Sort(files, StringComparer.Ordinal);

            // The current file is read last, after its archives.
            foreach (var file in files.Skip(1).Concat(files.Take(1)))
            {
                // FileShare.ReadWrite allows opening files that are still open for writing.
                var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite);

                // Disposing the reader closes the stream. Because of yield, a file stays open
                // until enumeration moves past it or is disposed.
                using (var reader = new StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                        yield return reader.ReadLine();
                }
            }
        }
    }
}
