/*
 * Streams a log file's lines lazily: the file opens when enumeration starts, with read-write
 * sharing so a writer can keep it open, and closes when enumeration ends.
 */
using System.Collections.Generic;
using System.IO;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Logging.Handler
{
    internal class FlatFileReadingHandler : ILogReadingHandler
    {
        readonly string _filePath;

        public FlatFileReadingHandler(string filePath)
        {
            _filePath = filePath;
        }

        public IEnumerable<string> GetLogLines()
        {
            // A missing file gives an empty sequence instead of an error.
            if (File.Exists(_filePath))
            {
                var fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                using (var reader = new StreamReader(fileStream))
                {
                    while (!reader.EndOfStream)
                    {
                        yield return reader.ReadLine();
                    }
                }
            }
        }
    }
}
