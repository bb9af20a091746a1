/*
 * Writes a CSV comparison of configuration settings: a header row, then one row per setting item
 * definition from the schema handler, giving its name, its default value, YES flags for whether
 * values agree, and the value held by each profile. Both public CreateReport overloads wrap their
 * target in a StreamWriter and pass it to DoCreateReport, which drives a CsvState through the file
 * header, the column titles, EndLine, and then the data rows, in that order. The set of columns
 * depends on how many profiles there are, so the header and every row are built from the same
 * test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Handler
{
    internal class CsvConfigurationReportGenerator : IConfigurationReportGenerator
    {
        private const string YES = "YES";
        private const string CSV_SEPARATOR = ",";

        /// <summary>
        /// Header used when more than one profile is given; all_identical appears only here,
        /// matching the extra flag column written in each row.
        /// </summary>
        private static readonly string[] _constantColumnsMultiProfiles = new string[]
                                                                         {
                                                                             "setting_name",
                                                                             "default_value",
                                                                             "all_identical_to_default",
                                                                             "all_identical"
        };

        private static readonly string[] _constantColumnsSingleProfile = new string[]
                                                                         {
                                                                             "setting_name",
                                                                             "default_value",
                                                                             "identical_to_default",
        };

        public void CreateReport(Stream outputStream, ConfigurationSchemaHandler schemaHandler, IEnumerable<ConfigurationSettingsProfileHandler> profileHandlers)
        {
            // leaveOpen is true, so disposing the writer flushes it but leaves the caller's stream
            // open; the report is written as UTF-8.
            using (var writer = new StreamWriter(outputStream, Encoding.UTF8, 1024, true))
            {
                DoCreateReport(schemaHandler, profileHandlers, writer);
            }
        }

        public void CreateReport(FileInfo outputFile, ConfigurationSchemaHandler schemaHandler, IEnumerable<ConfigurationSettingsProfileHandler> profileHandlers)
        {
            Guard.ArgumentNotNull(outputFile, nameof(outputFile));
            // FileMode.Create replaces any existing file; the stream is opened through
            // FileFaultHandler with the shared file access timeout constant, and this overload
            // writes with Encoding.Default.
            using (var stream = FileFaultHandler.OpenFileExclusive(outputFile.FullName, Constants.FILE_ACCESS_TIMEOUT, FileMode.Create, FileAccess.ReadWrite))
            using (var writer = new StreamWriter(stream, Encoding.Default, 1024, true))
            {
                DoCreateReport(schemaHandler, profileHandlers, writer);
            }
        }

        public string GetExportFileExtension()
        {
            return ".csv";
        }

        public string GetMimeType()
        {
            return "text/csv";
        }

        private static void DoCreateReport(ConfigurationSchemaHandler schemaHandler, IEnumerable<ConfigurationSettingsProfileHandler> profileHandlers, TextWriter writer)
        {
            var csv = new CsvState(writer, CSV_SEPARATOR);
            csv.WriteFileHeader();

            // The profiles are enumerated several times below: once for the count, once for the
            // header, and once per definition to gather values.
            var profileHandlerBuffer = profileHandlers.Memoize();

            var moreThanOneProfile = profileHandlerBuffer.Count() > 1;
            if (moreThanOneProfile)
            {
                _constantColumnsMultiProfiles.ForEach(oneColumn => csv.WriteColumn(oneColumn));
            }
            else
            {
                _constantColumnsSingleProfile.ForEach(oneColumn => csv.WriteColumn(oneColumn));
            }
            profileHandlerBuffer.ForEach((ConfigurationSettingsProfileHandler oneProfileHandler) => csv.WriteColumn("profile=" + oneProfileHandler.SettingsProfileName));
            csv.EndLine();

            foreach (var def in schemaHandler.GetAllSettingItemDefinitions())
            {
                // Values are gathered in the same profile order used for the header, so each value
                // lands under its own profile column.
                var allValues = profileHandlerBuffer.Select(oneHandler => oneHandler.GetValue(def.Name)).Memoize();

                // Example: values 5 and 5 with default 5 give YES in both flag columns, while 5
                // and 7 leave both flags empty. With no profiles, Distinct is empty, so both flags
                // stay empty, and First is never reached because && stops the evaluation first.
                var allIdenticalInProfiles = allValues.Distinct().Count() == 1;
                var valueIsDefault = allIdenticalInProfiles && allValues.First() == def.DefaultValue;
                var allIdenticalToDefaultValue = valueIsDefault ? YES : string.Empty;

                csv.WriteColumn(def.Name);
                csv.WriteColumn(def.DefaultValue);
                csv.WriteColumn(allIdenticalToDefaultValue);
                if (moreThanOneProfile)
                {
                    csv.WriteColumn(allIdenticalInProfiles ? YES : string.Empty);
                }
                allValues.ForEach(oneValue => csv.WriteColumn(oneValue));
                csv.EndLine();
            }
        }
    }
}
