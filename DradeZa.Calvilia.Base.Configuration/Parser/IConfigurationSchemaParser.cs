/*
 * Contract for schema-level storage of setting item definitions: getting or creating a schema by
 * name and version, creating, updating and querying definitions by name or by tags, and backing a
 * schema up to, or checking it against, a ZipArchive. Profile-level work is reached through
 * SettingsProfileParser.
 */
using System.Collections.Generic;
using System.IO.Compression;
using DradeZa.Calvilia.Base.Configuration.Model;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    public interface IConfigurationSchemaParser
    {
        IConfigurationSettingsProfileParser SettingsProfileParser { get; }

        void Backup(string schemaName, ZipArchive backupArchive);
        bool ValidateBackup(string schemaName, ZipArchive backupArchive);

        SettingItemDefinition CreateOrUpdateSettingItemDefinition(string schemaName, string settingItemName, string defaultValue, string description, IEnumerable<string> tags);
        IEnumerable<SettingItemDefinition> GetAllSettingItemDefinitions(string schemaName);

        SchemaHeader GetOrCreateSchema(string settingsSchemaName, string schemaVersion);

        SettingItemDefinition GetSettingItemDefinition(string schemaName, string settingItemName);
        IEnumerable<string> GetSettingItemNamesByTags(string schemaName, IEnumerable<string> tags);
    }
}
