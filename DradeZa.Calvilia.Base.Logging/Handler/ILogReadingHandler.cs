namespace DradeZa.Calvilia.Base.Logging.Handler
{
    using System.Collections.Generic;

    /// <summary>
    /// Interface for readable log handlers.
    /// </summary>
    internal interface ILogReadingHandler
    {
        /// <summary>
        /// Gets the log lines.
        /// </summary>
        IEnumerable<string> GetLogLines();
    }
}
