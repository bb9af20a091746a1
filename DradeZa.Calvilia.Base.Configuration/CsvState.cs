using System.IO;

namespace DradeZa.Calvilia.Base.Configuration
{
    /// <summary>
    /// Represents the state while writing CSV files
    /// </summary>
    internal class CsvState
    {
        /// <summary>
        /// Gets or sets whether the current CSV line already has started (content written to it).
        /// </summary>
        private bool lineStarted { get; set; }

        /// <summary>
        /// Gets target writer to write the CSV file to.
        /// </summary>
        private TextWriter writer { get; }

        /// <summary>
        /// Gets the used separator string. Defaults to a comma.
        /// </summary>
        private string separator { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvState"/> class.
        /// </summary>
        /// <param name="writer">The text writer to write the content to.</param>
        /// <param name="separator">The separator string placed between columns.</param>
        public CsvState(TextWriter writer, string separator = ",")
        {
            this.writer = writer;
            this.separator = separator;
        }

        /// <summary>
        /// Ends the current line.
        /// </summary>
        public void EndLine()
        {
            writer.WriteLine();
            // Resetting here makes the next WriteColumn start a new line without a leading
            // separator.
            this.lineStarted = false;
        }

        /// <summary>
        /// Writes the content delimited by the separator.
        /// </summary>
        /// <param name="content">The content to write.</param>
        public void WriteColumn(string content)
        {
            // Every column is quoted and embedded quotes are doubled, so a value a"b is written as
            // "a""b"; the separator is prepended only from the second column of a line on.
            writer.Write((lineStarted ? separator : string.Empty) +
                $"\"{content.Replace("\"", "\"\"")}\"");
            this.lineStarted = true;
        }

        /// <summary>
        /// Writes the separator line required for Microsoft Excel to automatically detect the separator string.
        /// </summary>
        public void WriteFileHeader()
        {
            // Must be written before any column, since the spreadsheet only honours this hint as
            // the first line of the file.
            writer.WriteLine($"sep={separator}");
        }
    }
}
