/*
 * Contract for writing a settings report for a schema and its profiles to a stream or a file, plus
 * the file extension and MIME type to use when exporting it.
 */
using System.Collections.Generic;
using System.IO;

namespace DradeZa.Calvilia.Base.Configuration.Handler
{
    public interface IConfigurationReportGenerator
    {
        void CreateReport(Stream outputStream, ConfigurationSchemaHandler schemaHandler, IEnumerable<ConfigurationSettingsProfileHandler> profileHandlers);
        void CreateReport(FileInfo outputFile, ConfigurationSchemaHandler schemaHandler, IEnumerable<ConfigurationSettingsProfileHandler> profileHandlers);

        string GetExportFileExtension();
        string GetMimeType();
    }
}
