using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using DradeZa.Calvilia.Base.Configuration.Handler;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Model;
using DradeZa.Calvilia.Base.Configuration.Parser;
using DradeZa.Calvilia.Base.ExceptionHandling.Interface;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Utility;

namespace DradeZa.Calvilia.Base.Configuration.Manager
{
    /// <summary>   
    /// The default implementation of the <see cref="IConfigurationManager"/>.
    /// 
    /// This implementation is designed as a singleton, because the assumption is that it handles environment variables,
    /// so there should only be one implementation per application.
    ///    
    /// This singleton class acts as a root access gateway for the configuration API. It provides access to all previously registered settings schemas.
    /// When this class is initialized, it keeps a list of all known schema handlers. This list can be queried and each schema handler keeps a list of
    /// settings profile handlers. While schema handlers are running, no schema can be deleted. Settings profiles can be deleted at any time, but cannot
    /// be recovered.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager, IDisposable
    {
        /// <summary>
        /// Prefix for every trace message of this class. Namespace
        /// "DradeZa.Calvilia.Base.Configuration.Manager" gives
        /// "DradeZa.Calvilia.Base.Configuration.Manager: ConfigurationManager", and with the
        /// "{0}.{1}" format a call logs, for example, "DradeZa.Calvilia.Base.Configuration.Manager:
        /// ConfigurationManager.BackupAll".
        /// </summary>
        private static readonly string LOG_MESSAGE_PREFIX = typeof(ConfigurationManager).Namespace + ": " + nameof(ConfigurationManager);

        /// <summary>   
        /// Name of the environment schema, which is supplied by a this <see cref="ConfigurationManager"/>.
        /// 
        /// This schema must exist in the configuration folder as folder "Environment", which must contain folders "Profiles" and "Backup".
        /// </summary>
        private const string ENVIRONMENT_SCHEMA_NAME = "Environment";

        /// <summary>   
        /// Location of the folder containing all configuration schema
        /// </summary>
        private DirectoryInfo _configurationRootFolder;

        /// <summary>   
        /// Name of the current custom assembly name. If this is empty, the executing assemblies name is used.
        /// </summary>
        private string _customAssemblyName;

        /// <summary>   
        /// Lazily initialized member containing the default environment schema handler.
        /// </summary>
        private ConfigurationSchemaHandler _defaultEnvironmentSchema;

        /// <summary>   
        /// Lazily initialized member containing the default report generator.
        /// </summary>
        private IConfigurationReportGenerator _defaultReportGenerator;

        /// <summary>   
        /// Lazily initialized member containing the default schema parser.
        /// </summary>
        private IConfigurationSchemaParser _defaultSchemaParser;

        /// <summary>   
        /// Flag to determine whether the object is disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>   
        /// 0, if this <see cref="ConfigurationManager"/> object was not yet initialized. 
        /// 1, if it was initialized exactly once. 
        /// Initializing it more than once results in an exception.
        /// </summary>
        private int _isInitialized;

        /// <summary>   
        /// Initialized log member containing the <see cref="_configurationRootFolder"/> as a log dictionary.
        /// </summary>
        private KeyValuePair<string, string> _logConfigurationRootFolder;

        /// <summary>   
        /// Initialized log member containing the <see cref="_customAssemblyName"/> as a log string.
        /// </summary>
        private KeyValuePair<string, string> _logCustomAssemblyName;

        /// <summary>   
        /// Location of the folder containing all configuration schema
        /// </summary>
        public DirectoryInfo ConfigurationRootFolder
        {
            // The getter requires an initialized and undisposed manager. The setter checks only
            // disposal, because DoInitialize assigns the value after it has set the initialized
            // flag.
            get
            {
                CheckDisposedState();
                CheckInitializedState();
                return _configurationRootFolder;
            }
            private set
            {
                CheckDisposedState();
                _configurationRootFolder = value;
            }
        }

        /// <summary>
        /// Name of the current custom assembly name. If this is empty, the executing assemblies name is used.
        /// </summary>
        public string CustomAssemblyName
        {
            // Same rule as ConfigurationRootFolder: read only after initialization, written only
            // from DoInitialize.
            get
            {
                CheckDisposedState();
                CheckInitializedState();
                return _customAssemblyName;
            }
            private set
            {
                CheckDisposedState();
                _customAssemblyName = value;
            }
        }


        /// <summary>
        /// The default environment schema. This function calls <see cref="DefaultEnvironmentSchema"/>.
        /// </summary>
        IConfigurationSchemaHandler IConfigurationManager.DefaultEnvironmentSchema
        {
            get
            {
                return DefaultEnvironmentSchema;
            }
        }

        /// <summary>
        /// The default environment schema.
        /// </summary>
        public ConfigurationSchemaHandler DefaultEnvironmentSchema
        {
            get
            {
                CheckDisposedState();
                CheckInitializedState();
                return _defaultEnvironmentSchema;
            }

            set
            {
                CheckDisposedState();
                CheckInitializedState();
                Guard.ArgumentNotNull(value, nameof(value));

                // Enter the lock to finally guard the add/remove operation.
                HandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                try
                {
                    // The write lock excludes readers such as BackupAll and RestoreAll, so they
                    // never see the dictionary between the remove and the add below.
                    // Remove the old default schema... but only if it was registered before. 
                    // It's possible that this method is called before the environment manager is initialized... and the environment manager too defines a default report generator, which is then initialized.
                    if (_defaultEnvironmentSchema != null && _defaultEnvironmentSchema.SchemaName != value.SchemaName)
                    {
                        // Only a different name removes the old entry. Example: replacing an
                        // "Environment" handler with one named "Env2" removes "Environment" and
                        // adds "Env2". With equal names the indexer assignment below simply
                        // overwrites the entry.
                        KnownSchemaHandlers.Remove(_defaultEnvironmentSchema.SchemaName);
                    }

                    // Also set the new default schema to the list of known schemas for the case that it has already been. This will override the same objects registered before 
                    //      and make sure it is the one which can find the name later on.
                    KnownSchemaHandlers[value.SchemaName] = value;
                    _defaultEnvironmentSchema = value;
                }
                finally
                {
                    HandlersListLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// The default report generator for newly created schema handlers.
        /// </summary>
        public IConfigurationReportGenerator DefaultReportGenerator
        {
            get
            {
                CheckDisposedState();
                CheckInitializedState();
                return _defaultReportGenerator;
            }

            set
            {
                CheckDisposedState();
                Guard.ArgumentNotNull(value, nameof(value));

                // The lock is needed such that this setter and the set-all functions (which both read from this variable) are mutually exclusive.
                lock (_reportGeneratorInitializationLock)
                {
                    // Enter the read lock in order to finally guard the read-only access to the member only.
                    HandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    // The lock order is always _reportGeneratorInitializationLock first, then
                    // HandlersListLock, the same as in SetReportGeneratorToAllSchemaHandlers.
                    // Keeping one order means the two cannot block each other in a cycle. Only the
                    // field is replaced; handlers created earlier keep their generator until one
                    // of the set-all methods runs.
                    try
                    {
                        _defaultReportGenerator = value;
                    }
                    finally
                    {
                        HandlersListLock.ExitReadLock();
                    }
                }
            }
        }

        /// <summary>
        /// This function sets the <see cref="DefaultReportGenerator" /> at the time of the function call to each currently known <see cref="ConfigurationSchemaHandler"/>.
        /// </summary>
        public void SetDefaultReportGeneratorToAllSchemaHandlers()
        {
            // The getter is evaluated before the lock inside the called method is taken. The
            // generator applied is therefore the default at the moment of this call, even if the
            // setter replaces it right afterwards.
            SetReportGeneratorToAllSchemaHandlers( DefaultReportGenerator );
        }

        /// <summary>
        /// This function sets the <see cref="reportGenerator" /> at the time of the function call to each currently known <see cref="ConfigurationSchemaHandler"/>.
        /// </summary>
        public void SetReportGeneratorToAllSchemaHandlers( IConfigurationReportGenerator reportGenerator )
        {
            CheckDisposedState();
            CheckInitializedState();
            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( SetReportGeneratorToAllSchemaHandlers ));

            // This lock is needed to be sure that either the set-the-report-generator function or this function is executed. It must not happen that they are executed at the same time.
            lock ( _reportGeneratorInitializationLock)
            {
                // The read lock is needed for the KnownSchemaHandlers access below to not access it at the same time as for example a schema is added (meaning it is modified).
                HandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                // Handlers are only modified, not added or removed, so a read lock is enough on
                // KnownSchemaHandlers. This assigns to every registered handler, including the
                // environment schema.
                try
                {
                    KnownSchemaHandlers.Values.ForEach(oneHandler => oneHandler.ReportGenerator = reportGenerator);

                }
                finally
                {
                    HandlersListLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// The default parser for creating new or updating existing schema handlers.
        /// </summary>
        public IConfigurationSchemaParser DefaultSchemaParser
        {
            get
            {
                CheckDisposedState();
                CheckInitializedState();
                return _defaultSchemaParser;
            }

            set
            {
                CheckDisposedState();
                Guard.ArgumentNotNull(value, nameof(value));

                // This lock guards the current read from and the future write access to the scehma parser.
                lock (_schemaParserLock)
                {
                    // The manager owns its default parser. A replaced parser is disposed, but
                    // setting the same instance again leaves it alive. The reference check must
                    // come before the disposal for that reason.
                    if (_defaultSchemaParser != null && !ReferenceEquals(_defaultSchemaParser, value))
                    {
                        (_defaultSchemaParser as IDisposable)?.Dispose();
                    }

                    _defaultSchemaParser = value;
                }
            }
        }

        /// <summary>
        /// Whether this object was already initialized. Once initialized, it cannot be initialized again.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                // The flag reads as true as soon as DoInitialize's CompareExchange succeeds,
                // before folder, logger and parser are assigned. It is an int because
                // Interlocked.CompareExchange has no bool overload.
                return _isInitialized != 0;
            }
        }

        /// <summary>
        /// Provides shorter syntax for executing all known schema handlers.
        /// </summary>
        /// <param name="schemaName">
        /// Name of the schema handler.
        /// </param>
        /// <returns>
        /// The schema handler for this name.
        /// </returns>
        public ConfigurationSchemaHandler this[string schemaName]
        {
            // Throws KeyNotFoundException for an unknown schema name, through GetSchemaHandler.
            get
            {
                return GetSchemaHandler(schemaName);
            }
        }

        /// <summary>
        /// Provides shorter syntax for executing all known schema handlers.
        /// </summary>
        /// <param name="schemaName">
        /// Name of the schema.
        /// </param>
        /// <param name="profileName">
        /// Name of the profile.
        /// </param>
        /// <returns>
        /// The <see cref="ConfigurationSettingsProfileHandler"/>.
        /// </returns>
        public ConfigurationSettingsProfileHandler this[string schemaName, string profileName]
        {
            get
            {
                // The schema lookup throws first for an unknown schema. The profile lookup behaves
                // as the schema handler's own indexer does.
                return this[schemaName][profileName];
            }
        }

        /// <summary>
        /// Provides shorter syntax for executing all known schema handlers.
        /// </summary>
        /// <param name="schemaName">
        /// Name of the schema.
        /// </param>
        /// <param name="profileName">
        /// Name of the profile.
        /// </param>
        /// <param name="settingItemName">
        /// Name of the setting item.
        /// </param>
        /// <returns>
        /// The <see cref="SettingItem"/>.
        /// </returns>
        public SettingItem this[string schemaName, string profileName, string settingItemName]
        {
            get
            {
                return this[schemaName, profileName][settingItemName];
            }
        }

        /// <summary>   
        /// Dictionary containing all known schema handlers.
        /// </summary>
        private Dictionary<string, ConfigurationSchemaHandler> KnownSchemaHandlers { get; }

        /// <summary>   
        /// Logging manager to use for logging checks of the environment.
        /// </summary>
        private ILoggingManager LoggingManager { get; set; }

        /// <summary>   
        /// The lock for the initialization of the report generator. This lock prevents<para/> 
        /// 1) <see cref="SetDefaultReportGeneratorToAllSchemaHandlers()"/> and <see cref="SetReportGeneratorToAllSchemaHandlers(IConfigurationReportGenerator)"/> to be carried out at the same time..<para/>  
        /// 2) to be able to set the report genrator to all schema handlers, while the manager adds a new schema handler.<para/>
        /// This is necessary, because each schema handler has a reference to this report generator. If the manager sets the report generator as above, while the configuration manager generates a new scehma handler with a default generator, then the reference is overridden with the outdated default report generator.<para/>
        /// This lock does not need to be used by the default report generator property getter.
        /// </summary>
        private readonly object _reportGeneratorInitializationLock = new object();

        /// <summary>   
        /// The lock for the default schema parser. It serves to lock the access to the defulat schema parser getter and setter.
        /// </summary>
        private readonly object _schemaParserLock = new object();

        /// <summary>   
        /// The lock for the access to the <see cref="KnownSchemaHandlers" />. We make sure that only one manager will ever exist.
        /// </summary>
        private ReaderWriterLockSlim HandlersListLock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Default constructor. It only defines dictionaries and does not really build up anything.
        /// </summary>
        public ConfigurationManager()
        {
            // The dictionary is keyed by the exact schema name with the default string comparer,
            // so names differing only in case are separate schemas.
            KnownSchemaHandlers = new Dictionary<string, ConfigurationSchemaHandler>();
            // A generator exists before Initialize, so the setters never meet a null default.
            // DoInitialize replaces it with a fresh instance.
            _defaultReportGenerator = new CsvConfigurationReportGenerator();
        }

        /// <summary>
        /// Dispose routine.
        /// </summary>
        public void Dispose()
        {
            // Call the sub dispose method with clean-up code.
            Dispose(true);

            // Tell the garbage collector that this method was just cleaned up. This will prevent the visiting of the deconstructor... although it is not defined here... and the garbage collector would visit it.
            GC.SuppressFinalize(this);

            // No other dispose-methods are needed.
        }

        /// <summary>
        /// Sub-dispose method.
        /// </summary>
        /// <param name="disposing">
        /// Whether to dispose.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // If there is nothing to do, quit here.
            if (_disposed || !IsInitialized)
            {
                // An uninitialized manager is not marked disposed here. It can still be
                // initialized after a Dispose call, and a later Dispose will then do the work.
                return;
            }

            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message( new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Dispose ));

            // Check whether this call is genuine or a finalizer call by the garage collector
            if (disposing)
            {
                (_defaultSchemaParser as IDisposable)?.Dispose();
            }

            // Keep track of whether the current object was disposed.
            _disposed = true;
        }

        /// <summary>
        /// Builds the default schema parser with wrapped exceptions. A parser that could not be
        /// built leaves the manager uninitialized, so that Initialize can be called again.
        /// </summary>
        private ConfigurationSchemaFileParser CreateDefaultSchemaParser(Func<ConfigurationSchemaFileParser> parserFunc)
        {
            try
            {
                return WrapParserExceptions(parserFunc);
            }
            catch
            {
                _isInitialized = 0;
                throw;
            }
        }

        /// <summary>
        /// Helper function to separate custom exceptions from all other exceptions.
        /// </summary>
        /// <param name="parserFunc">
        /// This function call's exceptions are wrapped.
        /// </param>
        private static T WrapParserExceptions<T>(Func<T> parserFunc)
        {
            // Catch order matters: ConfigurationStorageException comes first so that it is
            // rethrown as it is and never wrapped a second time. ObjectDisposedException derives
            // from InvalidOperationException, so it also passes through unwrapped.
            try
            {
                return parserFunc();
            }
            catch (ConfigurationStorageException)
            {
                throw;
            }
            catch (KeyNotFoundException) // For Linq Sequence Contain check
            {
                throw;
            }
            catch (InvalidOperationException) // For Linq Single/First checks
            {
                throw;
            }
            catch (InvalidDataException) // For malformed schema... format errors
            {
                throw;
            }
            catch (Exception exception)
            {
                // Every other exception is wrapped, with the original as its cause, so callers can
                // catch a single storage exception type for I/O and other unexpected failures.
                throw new ConfigurationStorageException(exception);
            }
        }

        /// <summary>
        /// Creates a backup archive of all known schema handlers and their settings profiles and validates it afterwards.
        /// </summary>
        public void BackupAll( FileInfo backupFileInfo )
        {
            CheckDisposedState();
            CheckInitializedState();
            Guard.ArgumentNotNull(backupFileInfo, nameof(backupFileInfo));

            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( BackupAll ));

            // One read lock covers both writing and validating. This way the set of handlers that
            // is validated is exactly the set that was written, and no schema can be added in
            // between.
            HandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // Create the backup.
                using ( 
                    // 3s are more than adequate to wait for the lock.
                    FileStream fileStream = FileFaultHandler.OpenFileExclusive( backupFileInfo.FullName, Constants.FILE_ACCESS_TIMEOUT , FileMode.Create, FileAccess.ReadWrite ))
                using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create, true))
                {
                    // For each schema handler, ...
                    KnownSchemaHandlers.Values.ForEach(oneHandler => oneHandler.BackupWithoutValidityCheck(archive));
                }

                // Reopen the file for validity checking.
                using (FileStream fileStream = new FileStream(backupFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive zipFile = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    // For each schema handler, ...
                    KnownSchemaHandlers.Values.ForEach(
                        oneHandler =>
                        {
                            // .. the handler must not be null.
                            if (oneHandler != null)
                            {
                                // If the backup file is not valid, reject the whole backup procedure and remove it. This should never happen... a self check, nonetheless... actually a catastrophic error concerning the file system, e.g. wrong encoding on hard drive.
                                if (!oneHandler.SchemaParser.ValidateBackup(oneHandler.SchemaName, zipFile))
                                {
                                    // The exception leaves through ForEach. The finally block
                                    // below still releases the read lock, and the remaining
                                    // handlers are not validated.
                                    throw new ApplicationException("The validation of the backup file has failed, which checking the '" + oneHandler.SchemaName + "' schema.");
                                }

                                // If there are no settings profile handlers, stop here.
                                IEnumerable<ConfigurationSettingsProfileHandler> profileHandlers = oneHandler.GetAllSettingsProfileHandlers();
                                // A null profile list returns from this lambda only, so validation
                                // continues with the next schema handler.
                                if (profileHandlers == null)
                                {
                                    return;
                                }

                                // For all settings profile handlers: Check that the backup file has valid content.
                                profileHandlers.ForEach(
                                    oneProfileHandler =>
                                    {
                                        // If the backup file is not valid, reject the whole backup procedure and remove it. This should never happen... a self check, nonetheless... actually a catastrophic error concerning the file system, e.g. wrong encoding on hard drive.
                                        if (!oneHandler.SchemaParser.SettingsProfileParser.ValidateBackup(oneHandler.SchemaName, oneProfileHandler.SettingsProfileName, zipFile))
                                        {
                                            throw new ApplicationException("The validation of the backup file has failed, which checking the '" + oneHandler.SchemaName + "' schema and '" + oneProfileHandler.SettingsProfileName + "' profile.");
                                        }
                                    }
                                );
                            }
                        }
                    );
                }
            }
            finally
            {
                HandlersListLock.ExitReadLock();
            }
        }

        /// <summary>   
        /// Retrieves a list of all known schema handlers managed in this configuration manager.
        /// </summary>
        public IEnumerable<ConfigurationSchemaHandler> GetAllSchemaHandlers()
        {
            CheckDisposedState();
            CheckInitializedState();

            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( GetAllSchemaHandlers ));

            HandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // ToList copies the values while the read lock is held. Callers can enumerate the
                // result after the lock is released, and a schema added meanwhile neither appears
                // in it nor breaks the enumeration.
                return KnownSchemaHandlers.Values.ToList();
            }
            finally
            {
                HandlersListLock.ExitReadLock();
            }
        }

        /// <summary>
        /// This function redirects to <see cref="GetOrCreateSchemaHandler(string, string, IConfigurationSchemaParser)"/> with the default schema parser defined in this manager (<see cref="DefaultSchemaParser"/>).
        /// </summary>
        /// <param name="schemaName">
        /// The schema name.
        /// </param>
        /// <param name="schemaVersion">
        /// The schema version.
        /// </param>
        /// <returns>
        /// The <see cref="IConfigurationSchemaHandler"/>.
        /// </returns>
        public ConfigurationSchemaHandler GetOrCreateSchemaHandler(string schemaName, string schemaVersion)
        {
            // The DefaultSchemaParser getter throws if the manager is disposed or uninitialized,
            // before the overload's own checks run.
            return GetOrCreateSchemaHandler(schemaName, schemaVersion, DefaultSchemaParser);
        }

        /// <summary>
        /// Returns the known schema handler of the given name or creates and registers a new one using the given schema parser.
        /// </summary>
        /// <param name="schemaName">
        /// The schema name.
        /// </param>
        /// <param name="schemaVersion">
        /// The schema version.
        /// </param>
        /// <param name="schemaParser">
        /// The schema parser.
        /// </param>
        /// <returns>
        /// The <see cref="IConfigurationSchemaHandler"/>.
        /// </returns>
        public ConfigurationSchemaHandler GetOrCreateSchemaHandler(string schemaName, string schemaVersion, IConfigurationSchemaParser schemaParser)
        {
            CheckDisposedState();
            CheckInitializedState();
            // The schema name must contain a non-whitespace character. The version must not be
            // null but may be empty.
            Guard.ArgumentNotNullOrWhiteSpace(schemaName, nameof(schemaName));
            Guard.ArgumentNotNull(schemaVersion, nameof(schemaVersion));
            Guard.ArgumentNotNull(schemaParser, nameof(schemaParser));

            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName, new KeyValuePair<string, string>(nameof(schemaName), schemaName), new KeyValuePair<string, string>(nameof(schemaVersion), schemaVersion) }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( GetOrCreateSchemaHandler ));

            // The upgradeable read lock can be held by only one thread at a time, while plain
            // readers still run. So the TryGetValue miss and the Add below are atomic against
            // other callers of this method. Two threads asking for the same new name cannot both
            // miss, and Add never meets a duplicate key from this path.
            HandlersListLock.EnterUpgradeableReadLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // if there is no schema handler yet, ...
                if (!KnownSchemaHandlers.TryGetValue(schemaName, out ConfigurationSchemaHandler schemaHandler))
                {
                    // Upgrading from the upgradeable read lock to the write lock waits until
                    // current readers leave. Creation therefore never overlaps a backup, restore
                    // or list snapshot.
                    HandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    try
                    {
                        // ... create a new one, but...
                        schemaHandler = new ConfigurationSchemaHandler(schemaName, schemaVersion, schemaParser, DefaultReportGenerator, LoggingManager);
                        // The new handler receives the default report generator current at this
                        // moment and the logging manager given at initialization.
                        KnownSchemaHandlers.Add(schemaName, schemaHandler);
                    }
                    finally
                    {
                        HandlersListLock.ExitWriteLock();
                    }
                }

                // If a handler of this name already exists, it is returned as it is. The given
                // schemaVersion and schemaParser are then ignored and not compared with the
                // registered handler's values.
                return schemaHandler;
            }
            finally
            {
                HandlersListLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>   
        /// Gets the schema handler of a settings schema from this configuration manager.
        /// </summary>
        /// <param name="schemaName">This parameter specifies the schema name for which the schema handler shall be returned.</param>
        /// <returns>The found configuration schema handler.</returns>
        /// <exception cref="KeyNotFoundException">If no schema handler of the given name is known.</exception>
        public ConfigurationSchemaHandler GetSchemaHandler(string schemaName)
        {
            CheckDisposedState();
            CheckInitializedState();
            Guard.ArgumentNotNullOrWhiteSpace(schemaName, nameof(schemaName));

            HandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                if (!KnownSchemaHandlers.TryGetValue(schemaName, out ConfigurationSchemaHandler resultHandler))
                {
                    // Unlike GetOrCreateSchemaHandler, this method never registers anything. An
                    // unknown name is an error.
                    throw new KeyNotFoundException("No configuration schema found matching schema name " + schemaName);
                }
                return resultHandler;
            }
            finally
            {
                HandlersListLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Initializes this configuration API with a given <see cref="exceptionHandler"/>, a given configuration folder <see cref="configurationRootFolder"/> and the executing assemblies name as custom name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>       
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        public void Initialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, DirectoryInfo configurationRootFolder)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(configurationRootFolder, nameof(configurationRootFolder));
            Guard.ArgumentNotNull(exceptionHandler, nameof(exceptionHandler));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            // The log fields are written before the once-only check in DoInitialize. A second
            // Initialize call therefore changes what later trace messages show, even though it
            // then throws. Overloads without a custom assembly name log an empty string here,
            // while DoInitialize stores the executing assembly's name.
            _logConfigurationRootFolder = new KeyValuePair<string, string>( nameof(ConfigurationRootFolder), configurationRootFolder.FullName );
            _logCustomAssemblyName = new KeyValuePair<string, string>( nameof(CustomAssemblyName), string.Empty );
            loggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Initialize ));

            DoInitialize(exceptionHandler, loggingManager, configurationRootFolder);
        }

        /// <summary>
        /// Initializes this configuration API with a given <see cref="exceptionHandler"/>, a given configuration folder <see cref="configurationRootFolder"/> and a given <see cref="customAssemblyName" />.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param> 
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        /// <param name="customAssemblyName">
        /// Name of the current custom assembly name. If this is empty, the executing assemblies name is used.
        /// </param>
        public void Initialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, DirectoryInfo configurationRootFolder, string customAssemblyName)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(configurationRootFolder, nameof(configurationRootFolder));
            Guard.ArgumentNotNull(exceptionHandler, nameof(exceptionHandler));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            // The custom assembly name is logged and passed on unchanged. It is not checked for
            // null or empty here.
            _logConfigurationRootFolder = new KeyValuePair<string, string>( nameof( ConfigurationRootFolder ), configurationRootFolder.FullName );
            _logCustomAssemblyName = new KeyValuePair<string, string>( nameof( CustomAssemblyName ), customAssemblyName );
            loggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Initialize ));

            DoInitialize(exceptionHandler, loggingManager, configurationRootFolder, customAssemblyName);
        }

        /// <summary>
        /// Initializes this configuration API with a given <see cref="exceptionHandler"/>, a given default schema version, a given configuration folder and the executing assemblies name as custom name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="defaultSchemaVersion">
        /// The version of the default environment schema.
        /// </param>
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        public void Initialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, string defaultSchemaVersion, DirectoryInfo configurationRootFolder)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(configurationRootFolder, nameof(configurationRootFolder));
            Guard.ArgumentNotNull(exceptionHandler, nameof(exceptionHandler));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            // The version is passed on without a null check and becomes the environment schema's
            // version.
            _logConfigurationRootFolder = new KeyValuePair<string, string>( nameof( ConfigurationRootFolder ), configurationRootFolder.FullName );
            _logCustomAssemblyName = new KeyValuePair<string, string>( nameof( CustomAssemblyName ), string.Empty );
            loggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Initialize ));

            DoInitialize(exceptionHandler, loggingManager, defaultSchemaVersion, configurationRootFolder);
        }

        /// <summary>
        /// Initializes this configuration API with a given <see cref="exceptionHandler"/>, a given default schema version, a given configuration folder and a given custom assembly name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="defaultSchemaVersion">
        /// The version of the default environment schema.
        /// </param>
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        /// <param name="customAssemblyName">
        /// Name of the current custom assembly name. If this is empty, the executing assemblies name is used.
        /// </param>
        public void Initialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, string defaultSchemaVersion, DirectoryInfo configurationRootFolder, string customAssemblyName)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(configurationRootFolder, nameof(configurationRootFolder));
            Guard.ArgumentNotNull(exceptionHandler, nameof(exceptionHandler));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            _logConfigurationRootFolder = new KeyValuePair<string, string>( nameof( ConfigurationRootFolder ), configurationRootFolder.FullName );
            _logCustomAssemblyName = new KeyValuePair<string, string>( nameof( CustomAssemblyName ), customAssemblyName );
            loggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Initialize ));

            DoInitialize(exceptionHandler, loggingManager, defaultSchemaVersion, configurationRootFolder, customAssemblyName);
        }

        /// <summary>
        /// Initializes this configuration API with a given <see cref="exceptionHandler"/>, a given default schema version, the default configuration folder (absolut path of '.\Configuration') and the executing assemblies name as custom name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="defaultSchemaVersion">
        /// The version of the default environment schema.
        /// </param>
        public void Initialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, string defaultSchemaVersion)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(exceptionHandler, nameof(exceptionHandler));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            // The default folder constant is logged as it is. The DirectoryInfo built from it
            // below resolves any relative path against the process's current directory.
            _logConfigurationRootFolder = new KeyValuePair<string, string>( nameof(ConfigurationRootFolder), Constants.DefaultConfigurationFolder );
            _logCustomAssemblyName = new KeyValuePair<string, string>( nameof(CustomAssemblyName), string.Empty );
            loggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Initialize ));

            DoInitialize(exceptionHandler, loggingManager, defaultSchemaVersion, new DirectoryInfo(Constants.DefaultConfigurationFolder));
        }

        /// <summary>
        /// Initializes this configuration API with a given <see cref="exceptionHandler"/>, the default configuration folder (absolut path of '.\Configuration') and the executing assemblies name as custom name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        public void Initialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager)
        {
            CheckDisposedState();
            Guard.ArgumentNotNull(exceptionHandler, nameof(exceptionHandler));
            Guard.ArgumentNotNull(loggingManager, nameof(loggingManager));

            _logConfigurationRootFolder = new KeyValuePair<string, string>( nameof(ConfigurationRootFolder), Constants.DefaultConfigurationFolder );
            _logCustomAssemblyName = new KeyValuePair<string, string>( nameof(CustomAssemblyName), string.Empty );
            loggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( Initialize ));

            DoInitialize(exceptionHandler, loggingManager, new DirectoryInfo(Constants.DefaultConfigurationFolder));
        }

        /// <summary>
        /// This method restores everything of a in a previous function call created complete backup given by its archive file <see cref="backupFileInfo"/>.
        /// </summary>
        /// <param name="backupFileInfo">
        /// The archive file info of the previously created backup.
        /// </param>
        public void RestoreAll(FileInfo backupFileInfo)
        {
            CheckDisposedState();
            CheckInitializedState();
            // The file must already exist. The archive is only opened for reading here, never
            // created.
            Guard.ArgumentNotFileNotFound(backupFileInfo, nameof(backupFileInfo));

            LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(new List<KeyValuePair<string, string>> { _logConfigurationRootFolder, _logCustomAssemblyName, new KeyValuePair<string, string>(nameof( backupFileInfo ), backupFileInfo.FullName) }, "{0}.{1}", LOG_MESSAGE_PREFIX, nameof( RestoreAll ));

            // The read lock keeps the handler set fixed during the restore. Only schemas
            // registered in KnownSchemaHandlers are restored. Entries in the archive for any other
            // schema name are not touched by this loop. Dictionary value order is not specified,
            // so handlers must not depend on restore order.
            HandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
            try
            {
                // Reopen the file for validity checking.
                using (FileStream fileStream = new FileStream(backupFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive zipFile = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    // Simply hand the logic over to the schema handlers, which in turn will do more checks.
                    KnownSchemaHandlers.Values.ForEach(oneHandler => oneHandler.Restore(zipFile));
                }
            }
            finally
            {
                HandlersListLock.ExitReadLock();
            }
        }

        /// <summary>   
        /// Check for Disposed state and throw Exception if already disposed.
        /// </summary>
        private void CheckDisposedState()
        {
            if (_disposed)
            {
                // Every public member except IsInitialized and the Dispose methods calls this
                // check first, so calls after disposal fail with ObjectDisposedException.
                throw new ObjectDisposedException(nameof(ConfigurationManager));
            }
        }

        /// <summary>
        /// Check for uninitialized state and throw <see cref="InvalidOperationException" /> if not yet initialized.
        /// </summary>
        private void CheckInitializedState()
        {
            if (!IsInitialized)
            {
                // Raised for any use before one of the Initialize overloads has run. Only
                // IsInitialized, the property setters and Dispose work without initialization.
                throw new InvalidOperationException("An attempt to use an uninitialized configuration manager was made. The manager must be initialized first.");
            }
        }

        /// <summary>
        /// Method to initialize the configuration API with a given configuration root folder and the executing assemblies name as custom name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        private void DoInitialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, DirectoryInfo configurationRootFolder)
        {
            // Allow initialization only once
            if (Interlocked.CompareExchange(ref _isInitialized, 1, 0) == 0)
            {
                // Save Values
                ConfigurationRootFolder = configurationRootFolder;
                // Without a custom name, the executing assembly's name is stored, and the parser
                // is built by the constructor overload that takes no assembly name.
                CustomAssemblyName = ExecutingAssemblyNameCache.ExecutingAssemblyName;
                LoggingManager = loggingManager;

                // Create default report generator and schema parser.
                // The CSV configuration report generator is a default one for now... no other reason.
                DefaultReportGenerator = new CsvConfigurationReportGenerator();
                // The parser constructor may throw anything. WrapParserExceptions lets the listed
                // exception types through unchanged and turns every other exception into a
                // ConfigurationStorageException.
                DefaultSchemaParser = CreateDefaultSchemaParser( () => new ConfigurationSchemaFileParser( configurationRootFolder, LoggingManager, exceptionHandler ) );

                try
                {
                    // The write lock is needed because IsInitialized is already true. Other
                    // threads may pass the state checks and read KnownSchemaHandlers while the
                    // environment schema is added. Overloads without a version argument register
                    // the environment schema with version "1".
                    HandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    // Create default environment schema
                    _defaultEnvironmentSchema = new ConfigurationSchemaHandler( ENVIRONMENT_SCHEMA_NAME, "1", DefaultSchemaParser, DefaultReportGenerator, LoggingManager );
                    KnownSchemaHandlers.Add( ENVIRONMENT_SCHEMA_NAME, _defaultEnvironmentSchema );
                }
                finally
                {
                    HandlersListLock.ExitWriteLock();
                }
            }
            else
            {
                // Any second Initialize call ends here, whichever overload was used first.
                throw new InvalidOperationException("An attempt to initialize the same configuration manager twice was made. This operation is only allowed once.");
            }
        }

        /// <summary>
        /// Method to initialize the configuration API with a given configuration root folder and a given custom assembly name.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        /// <param name="customAssemblyName">
        /// Name of the current custom assembly name. If this is empty, the executing assemblies name is used.
        /// </param>
        private void DoInitialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, DirectoryInfo configurationRootFolder, string customAssemblyName)
        {
            // Allow initialization only once
            if (Interlocked.CompareExchange(ref _isInitialized, 1, 0) == 0)
            {
                // Save Values
                ConfigurationRootFolder = configurationRootFolder;
                CustomAssemblyName = customAssemblyName;
                LoggingManager = loggingManager;

                // Create default report generator and schema parser.
                // The CSV configuration report generator is a default one for now... no other reason.
                DefaultReportGenerator = new CsvConfigurationReportGenerator();
                // The custom assembly name is handed to the parser as well, so schema files are
                // resolved for that name instead of the executing assembly's.
                DefaultSchemaParser = CreateDefaultSchemaParser( () => new ConfigurationSchemaFileParser( configurationRootFolder, customAssemblyName, loggingManager, exceptionHandler ) );

                // Create default environment schema
                try
                {
                    HandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    _defaultEnvironmentSchema = new ConfigurationSchemaHandler( ENVIRONMENT_SCHEMA_NAME, "1", DefaultSchemaParser, DefaultReportGenerator, LoggingManager );
                    KnownSchemaHandlers.Add( ENVIRONMENT_SCHEMA_NAME, _defaultEnvironmentSchema );
                }
                finally
                {
                    HandlersListLock.ExitWriteLock();
                }
            }
            else
            {
                throw new InvalidOperationException("An attempt to initialize the same configuration manager twice was made. This operation is only allowed once.");
            }
        }

        /// <summary>
        /// Method to initialize the configuration API with the default schema version and a given configuration root folder.
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        /// <param name="customAssemblyName">
        /// Name of the current custom assembly name. If this is empty, the executing assemblies name is used.
        /// </param>
        private void DoInitialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, string defaultSchemaVersion, DirectoryInfo configurationRootFolder, string customAssemblyName)
        {
            // Allow initialization only once
            if (Interlocked.CompareExchange(ref _isInitialized, 1, 0) == 0)
            {
                // Save Values
                ConfigurationRootFolder = configurationRootFolder;
                CustomAssemblyName = customAssemblyName;
                LoggingManager = loggingManager;

                // Create default report generator and schema parser.
                // The CSV configuration report generator is a default one for now... no other reason.
                DefaultReportGenerator = new CsvConfigurationReportGenerator();
                // Both the explicit version and the custom assembly name are used: the version for
                // the environment schema, the name for the parser.
                DefaultSchemaParser = CreateDefaultSchemaParser( () => new ConfigurationSchemaFileParser(configurationRootFolder, customAssemblyName, LoggingManager, exceptionHandler ) );

                // Create default environment schema
                try
                {
                    HandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
                    _defaultEnvironmentSchema = new ConfigurationSchemaHandler(ENVIRONMENT_SCHEMA_NAME, defaultSchemaVersion, DefaultSchemaParser, DefaultReportGenerator, LoggingManager);
                    KnownSchemaHandlers.Add(ENVIRONMENT_SCHEMA_NAME, _defaultEnvironmentSchema);
                }
                finally
                {
                    HandlersListLock.ExitWriteLock();
                }
            }
            else
            {
                throw new InvalidOperationException("An attempt to initialize the same configuration manager twice was made. This operation is only allowed once.");
            }
        }

        /// <summary>
        /// Method to initialize the configuration API with the default schema version and a given configuration root folder..
        /// </summary>
        /// <param name="exceptionHandler">
        /// The exception handler to use.
        /// </param>
        /// <param name="loggingManager">
        /// The logging manager to use for logging checks of the environment.
        /// </param>
        /// <param name="configurationRootFolder">  
        /// Location of the folder containing all configuration schema
        /// </param>
        private void DoInitialize(IExceptionHandler exceptionHandler, ILoggingManager loggingManager, string defaultSchemaVersion, DirectoryInfo configurationRootFolder)
        {
            // Allow initialization only once
            if (Interlocked.CompareExchange(ref _isInitialized, 1, 0) == 0)
            {
                // Save Values
                ConfigurationRootFolder = configurationRootFolder;
                CustomAssemblyName = ExecutingAssemblyNameCache.ExecutingAssemblyName;
                LoggingManager = loggingManager;

                // Create default report generator and schema parser.
                // The CSV configuration report generator is a default one for now... no other reason.
                DefaultReportGenerator = new CsvConfigurationReportGenerator();
                // The parser gets no assembly name, matching the executing assembly name stored in
                // CustomAssemblyName above.
                DefaultSchemaParser = CreateDefaultSchemaParser( () => new ConfigurationSchemaFileParser(configurationRootFolder, loggingManager, exceptionHandler ) );

                // Create default environment schema
                try
                {
                    HandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);

                    _defaultEnvironmentSchema = new ConfigurationSchemaHandler( ENVIRONMENT_SCHEMA_NAME, defaultSchemaVersion, DefaultSchemaParser, DefaultReportGenerator, LoggingManager );
                    KnownSchemaHandlers.Add( ENVIRONMENT_SCHEMA_NAME, _defaultEnvironmentSchema );
                }
                finally
                {
                    HandlersListLock.ExitWriteLock();
                }
            }
            else
            {
                throw new InvalidOperationException("An attempt to initialize the same configuration manager twice was made. This operation is only allowed once.");
            }
        }
    }
}
