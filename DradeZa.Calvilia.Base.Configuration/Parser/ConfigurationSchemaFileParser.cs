using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Model.Persistency.File;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;
using DradeZa.Calvilia.Base.Utility.Handler;

namespace DradeZa.Calvilia.Base.Configuration.Parser
{
    /// <summary>
    /// Configuration Schema Helper.
    /// </summary>
    internal class ConfigurationSchemaFileParser : IConfigurationSchemaParser, IDisposable
    {
        /// <summary>
        /// Example value: "DradeZa.Calvilia.Base.Configuration.Parser:
        /// ConfigurationSchemaFileParser".
        /// </summary>
        private static readonly string LOG_MESSAGE_PREFIX = typeof(ConfigurationSchemaFileParser).Namespace + ": " + nameof(ConfigurationSchemaFileParser);

        private bool _disposed;

        /// <summary>
        /// Gets the Exception Handler
        /// </summary>
        /// <value>
        /// The Exception Handler
        /// </value>
        private IExceptionHandler ExceptionHandler { get; }

        /// <summary>
        /// Gets the Logging Manager.
        /// </summary>
        /// <value>
        /// The Logging Manager.
        /// </value>
        public ILoggingManager LoggingManager { get; }

        private readonly ConfigurationSettingsProfileFileParser _settingsProfileFileParser;

        /// <summary>
        /// Gets the loaded schema info items.
        /// </summary>
        /// <value>
        /// The loaded schema info items.
        /// </value>
        private Dictionary<string, SchemaInfo> LoadedSchemaInfoItems { get; }

        /// <summary>
        /// Gets the root folder.
        /// </summary>
        /// <value>
        /// The root folder.
        /// </value>
        private DirectoryInfo RootFolder { get; }

        /// <summary>
        /// Gets the schema serializer.
        /// </summary>
        /// <value>
        /// The schema serializer.
        /// </value>
        private System.Runtime.Serialization.DataContractSerializer SchemaSerializer { get; }

        /// <summary>
        /// Gets the settings profile file parser.
        /// </summary>
        /// <value>
        /// The settings profile file parser.
        /// </value>
        public ConfigurationSettingsProfileFileParser SettingsProfileFileParser
        {
            get
            {
                // SettingsProfileParser goes through this getter, so both throw
                // ObjectDisposedException after disposal.
                CheckDisposedState();
                return _settingsProfileFileParser;
            }
        }

        /// <summary>
        /// Gets the settings profile parser. To be used by the SettingsProfileManager
        /// </summary>
        /// <value>
        /// The settings profile parser.
        /// </value>
        public IConfigurationSettingsProfileParser SettingsProfileParser
        {
            get { return SettingsProfileFileParser; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationSchemaFileParser" /> class.
        /// </summary>
        /// <param name="loggingManager">The logging manager.</param>
        /// <param name="exceptionHandler">The exception handler.</param>
        public ConfigurationSchemaFileParser(ILoggingManager loggingManager,  IExceptionHandler exceptionHandler) : this(new DirectoryInfo(Constants.DefaultConfigurationFolder), loggingManager,  exceptionHandler)
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationSchemaFileParser"/> class.
        /// </summary>
        /// <param name="rootFolder">The root folder.</param>
        /// <param name="loggingManager">The logging manager.</param>
        /// <param name="exceptionHandler">The exception handler.</param>
        public ConfigurationSchemaFileParser(DirectoryInfo rootFolder, ILoggingManager loggingManager, IExceptionHandler exceptionHandler) : this(rootFolder, ExecutingAssemblyNameCache.ExecutingAssemblyName, loggingManager, exceptionHandler)
        {}

        /// <summary>
        /// Gets the schema list lock.
        /// </summary>
        /// <value>
        /// The schema list lock.
        /// </value>
        private ReaderWriterLockSlim SchemaListLock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationSchemaFileParser"/> class.
        /// </summary>
        /// <param name="rootFolder">The configuration root folder.</param>
        /// <param name="customAssemblyName">Name of the custom assembly.</param>
        /// <param name="loggingManager">The logging manager.</param>
        /// <param name="exceptionHandler">The exception handler.</param>
        /// <exception cref="System.ArgumentNullException">customAssemblyName</exception>
        public ConfigurationSchemaFileParser(DirectoryInfo rootFolder, string customAssemblyName, ILoggingManager loggingManager, IExceptionHandler exceptionHandler)
        {
            ExceptionHandler = exceptionHandler;
            LoggingManager = loggingManager;
            LoadedSchemaInfoItems = new Dictionary<string, SchemaInfo>();

            Guard.ArgumentNotNull(customAssemblyName, nameof(customAssemblyName));

            // Schema files live in rootFolder\customAssemblyName; CreateDirectory does nothing
            // when the folder already exists.
            RootFolder = new DirectoryInfo(Path.Combine(rootFolder.FullName, customAssemblyName));
            Directory.CreateDirectory(RootFolder.FullName);

            _settingsProfileFileParser = new ConfigurationSettingsProfileFileParser(rootFolder, customAssemblyName,  loggingManager, exceptionHandler);

            // The known types let DataContractSerializer write SettingItemDefinition and
            // HashSet<string> values reachable from Schema.
            SchemaSerializer = new System.Runtime.Serialization.DataContractSerializer(typeof(Schema), new[] { typeof(SettingItemDefinition), typeof(HashSet<string>) });
        }

        /// <summary>
        /// Backups the specified schema to the backup  zip archive
        /// </summary>
        /// <param name="schemaName">The schema name.</param>
        /// <param name="backupArchive">The backup archive.</param>
        public void Backup(string schemaName, ZipArchive backupArchive)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(backupArchive, nameof(backupArchive));
            var schemaInfo = GetSchemaOrThrow(schemaName);
            // Pending deferred work is flushed before the archive copy is written, so the disk
            // file and the archived entry come from the same in-memory schema.
            schemaInfo.DeferrableSaveHandler.Flush();

            // The archive entry name equals the file name under RootFolder, e.g. schema "Main"
            // gives "Main.Schema.xml"; ValidateBackup looks for exactly this name.
            string schemaFileRelativePath = GetSchemaFileRelativePath(schemaName);
            using (var backupStream = backupArchive.CreateEntry(schemaFileRelativePath).Open())
            {
                DoWriteSchema(schemaInfo.Schema, backupStream);
            }
        }

        /// <summary>
        /// Validates the backup.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <param name="backupArchive">The backup archive.</param>
        /// <returns><c>true</c> if the schema file is present in the archive, <c>false</c> otherwise</returns>
        public bool ValidateBackup(string schemaName, ZipArchive backupArchive)
        {
            Guard.ArgumentNotNull(backupArchive, nameof(backupArchive));
            Guard.ArgumentNotNullOrWhiteSpace(schemaName, nameof(schemaName));

            string schemaFileRelativePath = GetSchemaFileRelativePath(schemaName);

            ReadOnlyCollection<ZipArchiveEntry> zipArchiveEntries = backupArchive.Entries;
            // A null Entries collection yields false through "== true". Names must match exactly,
            // using case-sensitive ordinal comparison.
            return zipArchiveEntries?.Any(a => a.FullName == schemaFileRelativePath) == true;
        }

        /// <summary>
        /// Creates of updates the item in the schema.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <param name="settingItemName">The item name.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <param name="description">The item description.</param>
        /// <param name="tags">The tags.</param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException">If no schema exists with the specified name.</exception>
        public SettingItemDefinition CreateOrUpdateSettingItemDefinition(string schemaName, string settingItemName, string defaultValue, string description, IEnumerable<string> tags)
        {
            CheckDisposedState();
            var schemaInfo = GetSchemaOrThrow(schemaName);
            // Two parallel lists are kept: SettingDefinitions is what callers receive, and
            // Schema.SettingItemDefinitions is what gets serialized. Both are updated under this
            // one writer lock so they hold the same names, values and tags.
            schemaInfo.SchemaChangesLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            SettingItemDefinition itemHeader;
            try
            {
                itemHeader = schemaInfo.SettingDefinitions.FirstOrDefault(oneDef => oneDef.Name == settingItemName);
                if (itemHeader == null)
                {
                    itemHeader = new SettingItemDefinition { Name = settingItemName };
                    schemaInfo.SettingDefinitions.Add(itemHeader);
                }

                var item = schemaInfo.Schema.SettingItemDefinitions.FirstOrDefault(oneDef => oneDef.Name == settingItemName);
                if (item == null)
                {
                    item = new FileSettingItemDefinition { Name = settingItemName };
                    schemaInfo.Schema.SettingItemDefinitions.Add(item);
                }

                //Eval tags
                var tagsList = tags.Memoize();

                //Update header
                itemHeader.DefaultValue = defaultValue;
                itemHeader.Description = description;
                itemHeader.tagsSource.Clear();
                var headerTags = new HashSet<string>();
                tagsList.ForEach(oneTag => headerTags.Add(oneTag));
                itemHeader.tagsSource = headerTags;

                //Update item
                item.DefaultValue = defaultValue;
                item.Description = description;
                item.tagsSource.Clear();
                tagsList.ForEach(oneTag => item.tagsSource.Add(oneTag));

                // This only schedules the write; the file is produced later by DoSaveSchema.
                DeferrableSaveSchema(schemaInfo.Schema);
            }
            finally
            {
                schemaInfo.SchemaChangesLock.ExitWriteLock();
            }
            // The returned object is the shared instance held in SettingDefinitions, so later
            // updates to the same name modify it.
            return itemHeader;
        }

        /// <summary>
        /// Gets all item definitions in the schema.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <returns></returns>
        public IEnumerable<SettingItemDefinition> GetAllSettingItemDefinitions(string schemaName)
        {
            CheckDisposedState();
            var schemaInfo = GetSchemaOrThrow(schemaName);
            // A copy of the schema's list, taken under the lock; the definitions are shared.
            schemaInfo.SchemaChangesLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                return schemaInfo.SettingDefinitions.ToList();
            }
            finally
            {
                schemaInfo.SchemaChangesLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the or create schema.
        /// </summary>
        /// <param name="settingsSchemaName">Name of the schema.</param>
        /// <param name="schemaVersion">The schema version.</param>
        /// <returns></returns>
        public SchemaHeader GetOrCreateSchema(string settingsSchemaName, string schemaVersion)
        {
            CheckDisposedState();
            // The upgradeable read lock admits one holder at a time, so two callers asking for the
            // same new name cannot both reach Add, which would throw on a duplicate key; plain
            // readers still proceed until the writer lock is taken.
            SchemaListLock.EnterUpgradeableReadLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            SchemaInfo schemaInfo;
            try
            {
                //Try to get or create this schema manager
                if (!LoadedSchemaInfoItems.TryGetValue(settingsSchemaName, out schemaInfo))
                {
                    SchemaListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    try
                    {
                        var schema = new Schema
                        {
                            ApplicationName = ExecutingAssemblyNameCache.ExecutingAssemblyName,
                            SchemaName = settingsSchemaName,
                            SchemaVersion = schemaVersion
                        };
                        var schemaHeader = new SchemaHeader(settingsSchemaName, schemaVersion);
                        var settingDefinitions = new List<SettingItemDefinition>();
                        // The closure captures this Schema instance, so every deferred save writes
                        // the same object that later updates change in place; 100 ms and 500 ms
                        // are the handler's timing arguments.
                        var deferrableSaveHandler = new DeferredActionHandler(() => DoSaveSchema(schema), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(500));
                        schemaInfo = new SchemaInfo(schema, schemaHeader, settingDefinitions, deferrableSaveHandler);
                        LoadedSchemaInfoItems.Add(settingsSchemaName, schemaInfo);
                    }
                    finally
                    {
                        SchemaListLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                SchemaListLock.ExitUpgradeableReadLock();
            }
            // For a name that is already loaded, schemaVersion is ignored and the existing header
            // is returned unchanged.
            return schemaInfo.Header;
        }

        /// <summary>
        /// Gets the definition of the setting item, throw 
        /// </summary>
        /// <param name="schemaName">Schema name</param>
        /// <param name="settingItemName">Setting item key</param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException">If no setting exist with this key in the specified schema</exception>
        public SettingItemDefinition GetSettingItemDefinition(string schemaName, string settingItemName)
        {
            CheckDisposedState();
            var schemaInfo = GetSchemaOrThrow(schemaName);
            schemaInfo.SchemaChangesLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            SettingItemDefinition settingDefinition;
            try
            {
                settingDefinition = schemaInfo.SettingDefinitions.FirstOrDefault(oneDef => oneDef.Name == settingItemName);
                if(settingDefinition == null)
                {
                    // Thrown inside try so the finally still releases the read lock.
                    throw new KeyNotFoundException("Setting item definition with name "+ settingItemName + " not found in schema "+schemaName);
                }
            }
            finally
            {
                schemaInfo.SchemaChangesLock.ExitReadLock();
            }

            return settingDefinition;
        }

        /// <summary>
        /// Gets the item names by tags.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <param name="tags">The tags.</param>
        /// <returns></returns>
        public IEnumerable<string> GetSettingItemNamesByTags(string schemaName, IEnumerable<string> tags)
        {
            CheckDisposedState();
            var schemaInfo = GetSchemaOrThrow(schemaName);
            schemaInfo.SchemaChangesLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // An item matches only when it carries every requested tag. An empty tag list
                // matches every item, since All is true on an empty sequence. Example: tags
                // {"a","b"} select an item tagged {"a","b","c"} but not one tagged {"a"}. The names
                // are copied while the lock is held.
                return schemaInfo
                    .Schema
                    .SettingItemDefinitions
                    .Where(oneDef => tags.All(oneTag => oneDef.tagsSource.Contains(oneTag)))
                    .Select(oneDef => oneDef.Name)
                    .ToList();
            }
            finally
            {
                schemaInfo.SchemaChangesLock.ExitReadLock();
            }
        }

        #region "Dispose"

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so the profile parser and the schemas are disposed only
            // once.
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                //This is a normal dispose
                _settingsProfileFileParser?.Dispose();
                // Each schema is flushed before _disposed is set below, because DoSaveSchema
                // returns without writing once _disposed is true; flushing after the flag would
                // drop pending changes.
                foreach (var oneItem in LoadedSchemaInfoItems.Values)
                {
                    oneItem.DeferrableSaveHandler.Flush();
                    oneItem.Dispose();
                }
            }
            _disposed = true;
        }

        #endregion

        #region "Private methods"
        /// <summary>
        /// Gets the relative path of the schema file, relative to the root folder
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <returns></returns>
        private static string GetSchemaFileRelativePath(string schemaName) => schemaName + ".Schema.xml";

        /// <summary>
        /// Checks the state of the disposed.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">ConfigurationSchemaFileParser</exception>
        private void CheckDisposedState()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ConfigurationSchemaFileParser));
            }
        }

        /// <summary>
        /// Defers the saving of the specified schema.
        /// </summary>
        /// <param name="schema">The schema.</param>
        private void DeferrableSaveSchema(Schema schema)
        {
            var schemaInfo = GetSchemaOrThrow(schema.SchemaName);
            schemaInfo.DeferrableSaveHandler.Defer();
        }

        /// <summary>
        /// Saves the specified schema into an xml file.
        /// </summary>
        /// <param name="schema">The schema.</param>
        private void DoSaveSchema(Schema schema)
        {
            //If disposed, do not try to save anything
            if (_disposed)
            {
                return;
            }
            try
            {
                //Write file content
                string outputFile = this.GetSchemaFilePath(schema.SchemaName);
                // FileMode.Create truncates any existing file, so each save rewrites the whole
                // schema.
                using (var outputStream = FileFaultHandler.OpenFileExclusive(outputFile, Constants.FILE_ACCESS_TIMEOUT, FileMode.Create, FileAccess.ReadWrite))
                {
                    DoWriteSchema(schema, outputStream);
                }

                LoggingManager.CalviliaFrameworkLoggingApplicationHandler.Info("{0}.{1}: Schema '{2}' saved into file '{3}'", LOG_MESSAGE_PREFIX, nameof(DoSaveSchema), schema.SchemaName, outputFile);
            }
            catch (Exception ex)
            {
                //Write a message to the exception handler
                ExceptionHandler.CaptureAsError(ex, "The configuration schema with name " + schema.SchemaName + " could not be saved to file.");
            }
        }

        /// <summary>
        /// Writes the schema to the specified output stream.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <param name="outputStream">The output stream.</param>
        private void DoWriteSchema(Schema schema, Stream outputStream)
        {
            // Disposing the writer flushes it before the caller disposes the stream; the comment
            // is written ahead of the root element.
            using (var writer = XmlWriter.Create(outputStream, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteComment(
                    "This file is generated automatically: changes made here will not be taken into account and will be undone at next application start.");
                SchemaSerializer.WriteObject(writer, schema);
            }
        }

        /// <summary>
        /// Gets the schema file path.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <returns></returns>
        private string GetSchemaFilePath(string schemaName) => Path.Combine(RootFolder.FullName, GetSchemaFileRelativePath(schemaName));

        /// <summary>
        /// Gets the schema or throw.
        /// </summary>
        /// <param name="schemaName">Name of the schema.</param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        private SchemaInfo GetSchemaOrThrow(string schemaName)
        {
            SchemaListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // The lookup uses the default string comparer, so names are case-sensitive; a null
                // name makes TryGetValue throw ArgumentNullException.
                if (!LoadedSchemaInfoItems.TryGetValue(schemaName, out SchemaInfo schemaInfo))
                {
                    throw new KeyNotFoundException("Schema with name " + schemaName + " could not be found.");
                }

                return schemaInfo;
            }
            finally
            {
                SchemaListLock.ExitReadLock();
            }
        }
        #endregion

        #region "Inner Classes"
        /// <summary>
        /// Holds the per-schema state: the serialized Schema, its header, the definitions list
        /// handed to callers, the deferred save handler, and the lock guarding changes to both
        /// lists.
        /// </summary>
        private sealed class SchemaInfo : IDisposable
        {
            private bool _disposed;

            /// <summary>
            /// Gets the deferrable save handler.
            /// </summary>
            /// <value>
            /// The deferrable save handler.
            /// </value>
            public DeferredActionHandler DeferrableSaveHandler { get; }

            /// <summary>
            /// Gets the header.
            /// </summary>
            /// <value>
            /// The header.
            /// </value>
            public SchemaHeader Header { get; }

            /// <summary>
            /// Gets the schema.
            /// </summary>
            /// <value>
            /// The schema.
            /// </value>
            public Schema Schema { get; }

            /// <summary>
            /// Gets the setting definitions.
            /// </summary>
            /// <value>
            /// The setting definitions.
            /// </value>
            public List<SettingItemDefinition> SettingDefinitions { get; }

            /// <summary>
            /// Gets the schema changes lock.
            /// </summary>
            /// <value>
            /// The schema changes lock.
            /// </value>
            public ReaderWriterLockSlim SchemaChangesLock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

            public SchemaInfo(Schema schema, SchemaHeader header, List<SettingItemDefinition> settingDefinitions, DeferredActionHandler deferrableSaveHandler)
            {
                Schema = schema;
                Header = header;
                SettingDefinitions = settingDefinitions;
                DeferrableSaveHandler = deferrableSaveHandler;
            }

            /// <summary>
            /// Releases unmanaged and - optionally - managed resources.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                // Only the save handler is released here; the owning parser flushes it before
                // calling this.
                DeferrableSaveHandler?.Dispose();
                _disposed = true;
            }
        }
        #endregion
    }
}
