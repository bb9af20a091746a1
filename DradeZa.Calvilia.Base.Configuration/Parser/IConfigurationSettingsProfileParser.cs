/*
 * Contract for per-profile storage of setting items within a schema: loading or creating profiles,
 * reading and writing items, and pending-change queries alongside Save and Cancel. Events report
 * header initialization and profile additions and deletions. Backup and restore move either a
 * single profile or all profiles of a schema through a ZipArchive. CreateMissingSettingItem and
 * RemoveObsoleteSettingItem let callers bring a profile into line with its schema's definitions.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Mutation;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    public interface IConfigurationSettingsProfileParser
    {
        event EventHandler<SettingsProfileHeader> ProfileHeaderInitialized;
        event EventHandler<ProfileAddedEventArgs> NewProfileAdded;
        event EventHandler<ProfileDeletedEventArgs> ExistingProfileDeleted;

        /// <summary>
        /// directWrite is also a parameter of GetOrLoadOrCreateProfile; this member sets it for a
        /// whole schema by name.
        /// </summary>
        void SetDirectWrite(string settingsSchemaName, bool directWrite);

        /// <summary>
        /// Pending-change checks come at three widths: one profile, every profile of one schema, or
        /// any schema.
        /// </summary>
        bool HasPendingWriteChanges(string settingsSchemaName, string settingsProfileName);
        bool HasPendingWriteChangesInAnyProfile(string settingsSchemaName);
        bool HasPendingWriteChangesInAnySchema();

        void Backup(string settingsSchemaName, string settingsProfileName, ZipArchive backupArchive);
        bool ValidateBackup(string settingsSchemaName, string settingsProfileName, ZipArchive backupArchive);

        void BackupAllProfiles(string settingsSchemaName, ZipArchive backupArchive);

        SettingItem CreateMissingSettingItem(string settingsSchemaName, string settingsProfileName, LoadedSettingItem loadedItem);
        void RemoveObsoleteSettingItem(string settingsSchemaName, string settingsProfileName, string settingItemName);

        IEnumerable<string> GetAllKnownProfileNames(string schemaName);

        IEnumerable<SettingItem> GetAllSettingItems(string settingsSchemaName, string settingsProfileName);
        LoadedProfileData GetOrLoadOrCreateProfile(string schemaName, string profileName, bool directWrite);

        void DeleteProfile(string settingsSchemaName, string settingsProfileName);


        SettingItem GetSettingItem(string settingsSchemaName, string settingsProfileName, string settingItemName);
        IEnumerable<SettingItem> GetSettingItemsByTags(string settingsSchemaName, string settingsProfileName, IEnumerable<string> tags);

        /// <summary>
        /// Restore names both the target profile and the source profile to read from the archive.
        /// </summary>
        void Restore(string settingsSchemaName, string settingsProfileName, string sourceSettingsProfileName, ZipArchive backupArchive);
        void RestoreAllProfiles(string settingsSchemaName, ZipArchive backupArchive);

        void SetProfileHeader(SettingsProfileHeader header);

        void SetSettingItem(SettingItem settingItem);

        void Save(string settingsSchemaName, string settingsProfileName);
        void SaveAllProfiles(string settingsSchemaName);

        void Cancel(string settingsSchemaName, string settingsProfileName);
    }
}
