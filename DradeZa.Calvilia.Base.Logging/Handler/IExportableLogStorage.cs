namespace DradeZa.Calvilia.Base.Logging.Handler
{
    using System.IO;

    /// <summary>
    /// Interface for a exportable log storage provider.
    /// </summary>
    public interface IExportableLogStorage
    {
        /// <summary>
        /// Export the logs.
        /// </summary>
        /// <returns>The exported logs.</returns>
        Stream ExportLogs();
    }
}
