namespace DradeZa.Calvilia.Base.Configuration.Handler
{
 using System;
 using System.Collections.Generic;
 using System.Globalization;
 using System.IO;
 using System.IO.Compression;
 using System.Linq;
 using System.Threading;

 using Configuration.Model;

 using Configuration.Model.Mutation;

 using Interface;

 using Logging.Interface;

 using Parser;

 using Utility;

 /// <summary>
 /// Handling of a single settings schema
 /// </summary>
 public class ConfigurationSchemaHandler : IConfigurationSchemaHandler
 {
  #region Constants and Fields

  /// <summary>
  /// Definition of the log message prefix for this instance.
  /// </summary>
  private static readonly string LOG_MESSAGE_PREFIX = $"{typeof(ConfigurationSchemaHandler).Namespace}: ConfigurationSchemaHandler";

  /// <summary>
  /// Log Schema Name
  /// </summary>
  private KeyValuePair<string, string> _logSchemaName;

  /// <summary>
  /// Log Schema Version
  /// </summary>
  private KeyValuePair<string, string> _logSchemaVersion;

  /// <summary>
  /// Backup for the variable <see cref="DirectWrite"/>
  /// </summary>
  private bool _directWrite;

  #endregion

  #region Properties

  /// <summary>
  /// Gets the header.
  /// </summary>
  private SchemaHeader Header { get; }

  /// <summary>
  /// Gets the settings profile handler object for profile with the provided settings name (already initialized)
  /// </summary>
  public ConfigurationSettingsProfileHandler this[string settingsProfileName]
  {
   get
   {
    return this.GetSettingsProfileHandler(settingsProfileName);
   }
  }

  /// <summary>
  /// Gets the logging manager.
  /// </summary>
  private ILoggingManager LoggingManager { get; }

  /// <summary>
  /// ProfileUpgradeNeeded delegate.
  /// </summary>
  /// <param name="handler">handler of the profile</param>
  /// <param name="oldVersion">old version</param>
  /// <param name="loadedSettingItems">loadedSettingItems</param>
  public delegate void ProfileUpgradeNeededDelegate(ConfigurationSettingsProfileHandler handler, string oldVersion, IEnumerable<LoadedSettingItem> loadedSettingItems);

  /// <summary>
  /// Gets or sets the on profile upgrade needed.
  /// </summary>
  public ProfileUpgradeNeededDelegate OnProfileUpgradeNeeded { get; set; }

  /// <summary>
  /// Gets the profile handlers.
  /// </summary>
  private Dictionary<string, ConfigurationSettingsProfileHandler> ProfileHandlers { get; }

  /// <summary>
  /// Report generator
  /// </summary>
  internal IConfigurationReportGenerator ReportGenerator { get; set; }

  /// <summary>
  /// Gets the profile handler lock.
  /// </summary>
  private ReaderWriterLockSlim ProfileHandlersListLock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

  /// <summary>
  /// Gets the schema name.
  /// </summary>
  public string SchemaName { get; }

  /// <summary>
  /// Gets the schema parser.
  /// </summary>
  internal IConfigurationSchemaParser SchemaParser { get; }

  /// <summary>
  /// Gets or sets a value indicating whether direct write has to be taken into effect including all settings profiles and their setting items.
  /// </summary>
  public bool DirectWrite
  {
   get
   {
    return this._directWrite;
   }
   set
   {
    this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
     new List<KeyValuePair<string, string>>
      {
       this._logSchemaName,
       this._logSchemaVersion,
       new KeyValuePair<string, string>("DirectWrite", value.ToString(CultureInfo.InvariantCulture))
      },
     "{0}.{1}",
     LOG_MESSAGE_PREFIX,
     "DirectWrite");
    this._directWrite = value;
    // Handlers are copied to a list under the read lock and updated outside it, so setting a
    // handler never runs while the lock is held.
    var handlers = this.GetAllSettingsProfileHandlers();
    if (handlers.Any())
    {
     foreach (var handler in handlers)
     {
      handler.DirectWrite = value;
     }
    }
   }
  }
  #endregion

  #region Events

  /// <summary>
  /// Informs if a new profile was added
  /// </summary>
  public event EventHandler<ProfileAddedEventArgs> NewProfileAdded = (_, __) => { };

  /// <summary>
  /// Informs if a profiles was deleted.
  /// </summary>
  public event EventHandler<ProfileDeletedEventArgs> ExistingProfileDeleted = (_, __) => { };

  #endregion

  #region Constructors and Destructors

  /// <summary>
  /// Initializes a new instance of the <see cref="ConfigurationSchemaHandler"/> class and takes over every part of the initialization.
  /// </summary>
  public ConfigurationSchemaHandler(string schemaName, string schemaVersion, IConfigurationSchemaParser schemaParser, IConfigurationReportGenerator reportGenerator, ILoggingManager loggingManager)
  {
   Guard.ArgumentNotNullOrWhiteSpace(schemaName, "schemaName");
   Guard.ArgumentNotNull(schemaParser, "schemaParser");
   Guard.ArgumentNotNull(reportGenerator, "reportGenerator");
   Guard.ArgumentNotNull(schemaVersion, "schemaVersion");
   Guard.ArgumentNotNull(loggingManager, "loggingManager");
   this._logSchemaName = new KeyValuePair<string, string>("schemaName", schemaName);
   this._logSchemaVersion = new KeyValuePair<string, string>("schemaVersion", schemaVersion);

   this.ProfileHandlers = new Dictionary<string, ConfigurationSettingsProfileHandler>();
   this.SchemaName = schemaName;
   this.SchemaParser = schemaParser;

   // The handlers are attached before the schema is fetched, so header and profile events the
   // parser raises during that call already reach this instance.
   this.Header =
    WrapParserExceptions(() =>
                 {
                  // The parser may raise header events for other schemas; the handler filters them
                  // by schema name.
                  this.SchemaParser.SettingsProfileParser.ProfileHeaderInitialized += this.SettingsProfileParserOnProfileHeaderInitialized;
                  this.SchemaParser.SettingsProfileParser.NewProfileAdded += this.SettingsProfileParserOnNewProfileFileAdded;
                  this.SchemaParser.SettingsProfileParser.ExistingProfileDeleted += this.SettingsProfileParserOnExistingProfileFileDeleted;
                  return this.SchemaParser.GetOrCreateSchema(schemaName, schemaVersion);
                 });

   this.ReportGenerator = reportGenerator;
   this.LoggingManager = loggingManager;
   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "ConfigurationSchemaHandler");
   // Setting DirectWrite goes through the property, so it needs LoggingManager to be assigned
   // first. At this point no profiles are loaded, so only the backing field changes.
   this.DirectWrite = true;
  }

  #endregion

  #region Public Methods and Operators

  /// <summary>
  /// Creates or updates the setting item definition inside the provided settings schema parser.
  /// </summary>
  /// <param name="settingItemName">setting item name</param>
  /// <param name="defaultValue">default value (given as string and preformatted for easy parsing)</param>
  /// <param name="description">description of the setting usage in the system</param>
  /// <param name="tags">The tags.</param>
  public void CreateOrUpdateSettingItemDefinition(string settingItemName, string defaultValue, string description, IEnumerable<string> tags = null)
  {
   Guard.ArgumentNotNullOrWhiteSpace(settingItemName, "settingItemName");
   Guard.ArgumentNotNull(defaultValue, "defaultValue");
   Guard.ArgumentNotNull(description, "description");

   tags = tags ?? Enumerable.Empty<string>();

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("settingItemName", settingItemName)
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "CreateOrUpdateSettingItemDefinition");
   // Definitions are frozen once any profile is loaded, because loaded profiles have already been
   // upgraded against the current definitions. The check and the parser call are not atomic; a
   // profile loaded between them is not caught.
   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    if (this.ProfileHandlers.Values.Any())
    {
     throw new InvalidOperationException("Cannot modify a schema for which profiles already have been loaded.");
    }
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }

   // The parser call runs after the read lock is released.
   WrapParserExceptions(() => { return this.SchemaParser.CreateOrUpdateSettingItemDefinition(this.SchemaName, settingItemName, defaultValue, description, tags); });
  }

  /// <summary>
  /// Gets the all profiles names currently known (could have been loaded or not).
  /// </summary>
  public IEnumerable<string> GetAllKnownProfileNames()
  {
   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetAllKnownProfileNames");

   return WrapParserExceptions(() => { return this.SchemaParser.SettingsProfileParser.GetAllKnownProfileNames(this.SchemaName).ToList(); });
  }

  /// <summary>
  /// Gets the all profiles names already loaded.
  /// </summary>
  public IEnumerable<string> GetAllLoadedProfileNames()
  {
   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetAllLoadedProfileNames");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    return this.ProfileHandlers.Keys.ToList();
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }


  /// <summary>
  /// Gets the setting profile handler for the requested settings profile. The handler permits full access to the settings profile and it's setting items.
  /// </summary>
  /// <param name="settingsProfileName">name of the settings profile to be requested</param>
  /// <returns>a settings profile handler</returns>
  IConfigurationSettingsProfileHandler IConfigurationSchemaHandler.GetOrCreateSettingsProfileHandler(string settingsProfileName)
  {
   Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, "settingsProfileName");
   return this.DoGetOrCreateSettingsProfileHandler(settingsProfileName);
  }

  /// <summary>
  /// Gets all setting item tags known to the schema.
  /// </summary>
  public IEnumerable<string> GetAllTags()
  {
   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetAllTags");
   var tags = new List<string>();
   foreach (var definition in this.SchemaParser.GetAllSettingItemDefinitions(this.SchemaName))
   {
    tags.AddRange(definition.Tags);
   }

   // A tag shared by several definitions is returned only once. The result is deferred and
   // evaluated when enumerated.
   return tags.Distinct();
  }

  /// <summary>
  /// Wraps the parser exceptions.
  /// </summary>
  /// <param name="parserAction">The parser action.</param>
  private static void WrapParserExceptions(Action parserAction)
  {
   try
   {
    parserAction();
   }
   catch (KeyNotFoundException)
   {
    throw;
   }
   catch (InvalidOperationException)
   {
    throw;
   }
   catch (InvalidDataException)
   {
    throw;
   }
   catch (ConfigurationStorageException)
   {
    throw;
   }
   catch (Exception e)
   {
    throw new ConfigurationStorageException(e);
   }
  }

  /// <summary>
  /// Wraps the parser exceptions.
  /// </summary>
  /// <param name="parserFunc">The parser function.</param>
  private static T WrapParserExceptions<T>(Func<T> parserFunc)
  {
   try
   {
    return parserFunc();
   }
   catch (KeyNotFoundException)
   {
    throw;
   }
   catch (InvalidOperationException)
   {
    throw;
   }
   catch (InvalidDataException)
   {
    throw;
   }
   catch (ConfigurationStorageException)
   {
    throw;
   }
   catch (Exception e)
   {
    throw new ConfigurationStorageException(e);
   }
  }

  /// <summary>
  /// Backups the complete settings schema (settings schema at version, setting item definitions) with all setting profiles.
  /// </summary>
  /// <param name="outputStream">output stream (must be writeable and empty)</param>
  public void Backup(Stream outputStream)
  {
   Guard.ArgumentNotNull(outputStream, "outputStream");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "Backup");

   // Length must be readable on the stream. An unseekable stream throws here instead of being
   // rejected as non-empty.
   if (outputStream.Length != 0)
   {
    throw new ArgumentException("outputStream provided for schema backup must be empty.", "outputStream");
   }

   // The archive leaves the stream open so the caller keeps ownership. Disposing the archive is
   // what writes the zip central directory.
   using (var output = new ZipArchive(outputStream, ZipArchiveMode.Create, true))
   {
    this.BackupWithoutValidityCheck(output);
   }
  }

  /// <summary>
  /// Backups the complete settings schema (settings schema at version, setting item definitions) with all setting profiles.
  /// </summary>
  /// <param name="backupFileInfo">file info of the file to be written to</param>
  public void Backup(FileInfo backupFileInfo)
  {
   Guard.ArgumentNotNull(backupFileInfo, "backupFileInfo");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("backupFileInfo", backupFileInfo.FullName)
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "Backup");

   // The archive is fully written and closed before the file is reopened. Validation therefore
   // reads the finished file from disk, not buffered data.
   using (var outputStream = FileFaultHandler.OpenFileExclusive(backupFileInfo.FullName, Constants.FILE_ACCESS_TIMEOUT, FileMode.Create, FileAccess.ReadWrite))
   {
    using (var output = new ZipArchive(outputStream, ZipArchiveMode.Create, true))
    {
     this.BackupWithoutValidityCheck(output);
    }
   }

   using (var input = new FileStream(backupFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
   {
    using (var validate = new ZipArchive(input, ZipArchiveMode.Read, true))
    {
     // A failed validation throws after the file has been written, so the invalid backup file is
     // left on disk.
     if (!this.SchemaParser.ValidateBackup(this.SchemaName, validate))
     {
      throw new ApplicationException("The validation of the backup file has failed, which checking the '" + this.SchemaName + "' schema.");
     }
    }
   }
  }

  /// <summary>
  /// Generates a report for the current schema with all its settings profiles and write it into the output stream.
  /// </summary>
  /// <param name="outputStream"></param>
  public void GenerateFullReport(Stream outputStream)
  {
   Guard.ArgumentNotNull(outputStream, "outputStream");

   if (outputStream.Length != 0)
   {
    throw new ArgumentException("The provided output stream was not empty and could not be written to.");
   }

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GenerateFullReport");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    this.ReportGenerator.CreateReport(outputStream, this, this.ProfileHandlers.Values);
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Generates a report for the current schema with all its settings profiles and write it into the output stream.
  /// </summary>
  /// <param name="outputFileInfo">output file info</param>
  public void GenerateFullReport(FileInfo outputFileInfo)
  {
   Guard.ArgumentNotNull(outputFileInfo, "outputFileInfo");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("outputFileInfo", outputFileInfo.FullName)
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GenerateFullReport");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    this.ReportGenerator.CreateReport(outputFileInfo, this, this.ProfileHandlers.Values);
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Generates a report for selected settings profiles (part of the schema) and write it into the output stream.
  /// </summary>
  /// <param name="settingProfileNames">The setting profile names.</param>
  /// <param name="outputStream">output stream</param>
  public void GenerateReport(IEnumerable<string> settingProfileNames, Stream outputStream)
  {
   Guard.ArgumentNotNull(settingProfileNames, "settingProfileNames");
   // Memoizing lets the empty check, the log text and the handler lookup all share a single
   // enumeration of the caller's sequence.
   var names = settingProfileNames.Memoize();
   Guard.ArgumentNotNullOrEmpty(names, "settingProfileNames");
   Guard.ArgumentNotNull(outputStream, "outputStream");

   if (outputStream.Length != 0)
   {
    throw new ArgumentException("The provided output stream was not empty and could not be written to.");
   }

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("settingProfileNames", string.Join(";", settingProfileNames))
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GenerateReport");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    // The lookup is lazy and runs inside the report generator while the read lock is held. An
    // unknown name throws KeyNotFoundException from inside CreateReport. The lock is recursive, so
    // the nested read lock taken by each lookup is allowed.
    this.ReportGenerator.CreateReport(outputStream, this, names.Select(this.GetSettingsProfileHandler));
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Generates a report exactly for the requested profile names.
  /// </summary>
  /// <param name="settingProfileNames">names of the profiles</param>
  /// <param name="outputFileInfo">output file info</param>
  public void GenerateReport(IEnumerable<string> settingProfileNames, FileInfo outputFileInfo)
  {
   Guard.ArgumentNotNull(settingProfileNames, "settingProfileNames");
   var names = settingProfileNames.Memoize();
   Guard.ArgumentNotNullOrEmpty(names, "settingProfileNames");
   Guard.ArgumentNotNull(outputFileInfo, "outputFileInfo");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("outputFileInfo", outputFileInfo.FullName),
      new KeyValuePair<string, string>("settingProfileNames", string.Join(";", settingProfileNames))
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GenerateReport");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    // The lookup calls the lock-free variant directly, because this method already holds the read
    // lock.
    this.ReportGenerator.CreateReport(outputFileInfo, this, names.Select(this.DoGetSettingsProfileHandler));
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Gets all setting item definitions inside the provided settings schema.
  /// </summary>
  public IEnumerable<SettingItemDefinition> GetAllSettingItemDefinitions()
  {
   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetAllSettingItemDefinitions");

   return WrapParserExceptions(() => { return this.SchemaParser.GetAllSettingItemDefinitions(this.SchemaName); });
  }

  /// <summary>
  /// Gets the settings profile handlers for all profiles already loaded on the schema handler
  /// </summary>
  public IEnumerable<ConfigurationSettingsProfileHandler> GetAllSettingsProfileHandlers()
  {
   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetAllSettingsProfileHandlers");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    // A snapshot is returned, so callers can enumerate it after the lock is released.
    return this.ProfileHandlers.Values.ToList();
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Gets the setting profile handler for the requested settings profile. The handler permits full access to the settings profile and it's setting items.
  /// </summary>
  /// <param name="settingsProfileName">name of the settings profile to be requested</param>
  /// <returns>a settings profile handler</returns>
  public ConfigurationSettingsProfileHandler GetOrCreateSettingsProfileHandler(string settingsProfileName)
  {
   Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, "settingsProfileName");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("settingsProfileName", settingsProfileName)
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetOrCreateSettingsProfileHandler");
   return this.DoGetOrCreateSettingsProfileHandler(settingsProfileName);
  }

  /// <summary>
  /// Gets the setting item definition inside the provided settings schema.
  /// </summary>
  /// <param name="settingItemName">setting item name</param>
  public SettingItemDefinition GetSettingItemDefinition(string settingItemName)
  {
   Guard.ArgumentNotNullOrWhiteSpace(settingItemName, "settingItemName");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("settingItemName", settingItemName)
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetSettingItemDefinition");
   return this.DoGetSettingItemDefinition(settingItemName);
  }

  /// <summary>
  /// Search all settingItems having one of the tags
  /// </summary>
  /// <param name="tags">Tags of the item to search</param>
  public IEnumerable<string> GetSettingItemNamesByTags(IEnumerable<string> tags)
  {
   Guard.ArgumentNotNull(tags, "tags");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("tags", string.Join(";", tags))
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "GetSettingItemNamesByTags");

   return WrapParserExceptions(() => { return this.SchemaParser.GetSettingItemNamesByTags(this.SchemaName, tags); });
  }

  /// <summary>
  /// Gets the setting profile handler for the requested settings profile. The handler permits full access to the settings profile and it's setting items.
  /// </summary>
  /// <param name="settingsProfileName">name of the settings profile to be requested</param>
  /// <returns>a settings profile handler</returns>
  public ConfigurationSettingsProfileHandler GetSettingsProfileHandler(string settingsProfileName)
  {
   Guard.ArgumentNotNullOrWhiteSpace(settingsProfileName, "settingsProfileName");

   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    return this.DoGetSettingsProfileHandler(settingsProfileName);
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Imports a complete settings schema (settings schema at version, setting item definitions) with all setting profiles.
  /// </summary>
  /// <param name="inputStream">input stream (must not be empty)</param>
  public void Restore(Stream inputStream)
  {
   Guard.ArgumentNotNullOrEmpty(inputStream, "inputStream");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "Restore");
   this.DoRestore(inputStream);
  }

  /// <summary>
  /// Imports a complete settings schema (settings schema at version, setting item definitions) with all setting profiles.
  /// </summary>
  /// <param name="inputFileInfo">file info of the file to be read from</param>
  public void Restore(FileInfo inputFileInfo)
  {
   Guard.ArgumentNotFileNotFound(inputFileInfo, "inputFileInfo");

   this.LoggingManager.CalviliaFrameworkLoggingTraceHandler.Message(
    new List<KeyValuePair<string, string>>
     {
      this._logSchemaName,
      this._logSchemaVersion,
      new KeyValuePair<string, string>("inputFileInfo", inputFileInfo.FullName)
     },
    "{0}.{1}",
    LOG_MESSAGE_PREFIX,
    "Restore");
   using (var inputStream = FileFaultHandler.OpenFileExclusive(inputFileInfo.FullName, Constants.FILE_ACCESS_TIMEOUT, FileMode.Open, FileAccess.Read))
   {
    this.DoRestore(inputStream);
   }
  }

  /// <summary>
  /// Deletes the profile with provided profileName
  /// </summary>
  /// <param name="settingsProfileName">Profile to be deleted</param>
  public void DeleteProfile(string settingsProfileName)
  {
   // Deleting a name that is not loaded does nothing, even if a profile file exists for it. The
   // parser deletes the file first, and the cache entry is removed only if that delete succeeds.
   this.ProfileHandlersListLock.EnterUpgradeableReadLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    if (this.ProfileHandlers.ContainsKey(settingsProfileName))
    {
     this.ProfileHandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
     try
     {
      // Any delete event the parser raises here re-enters this class on the same thread. The
      // recursive lock allows that, and the entry is still present at that point.
      WrapParserExceptions(() => this.SchemaParser.SettingsProfileParser.DeleteProfile(this.SchemaName, settingsProfileName));
      this.ProfileHandlers.Remove(settingsProfileName);
     }
     finally
     {
      this.ProfileHandlersListLock.ExitWriteLock();
     }
    }
   }
   finally
   {
    this.ProfileHandlersListLock.ExitUpgradeableReadLock();
   }

  }

  /// <summary>
  /// Copies all setting items from the source profile to the destination profile
  /// </summary>
  /// <param name="sourceProfileName">Source profile</param>
  /// <param name="destinationProfileName">The destination profile to copy to.</param>
  public void CopySettingItems(string sourceProfileName, string destinationProfileName)
  {
   Guard.ArgumentNotNullOrWhiteSpace(sourceProfileName, "sourceProfileName");
   Guard.ArgumentNotNullOrWhiteSpace(destinationProfileName, "destinationProfileName");

   // Both profiles must already be loaded. Copying never creates a profile.
   var sourceProfileHandler = this.GetExistingSettingsProfileHandlerOrThrow(sourceProfileName, "The profile '" + sourceProfileName + "' you are trying to copy setting items from does not exist.");
   var destinationProfileHandler = this.GetExistingSettingsProfileHandlerOrThrow(destinationProfileName, "The profile '" + destinationProfileName + "' you are trying to copy setting items to does not exist.");

   var settingItems = sourceProfileHandler.GetAllSettingItems();

   foreach (var settingItem in settingItems)
   {
    // Values are set one by one and persisted once. A failing SetValue leaves earlier values set
    // but unsaved.
    destinationProfileHandler.SetValue(settingItem.SettingItemName, settingItem.Value);
   }

   destinationProfileHandler.Save();
  }

  /// <summary>
  /// Copies a specified list of setting items from the source profile to the destination profile
  /// </summary>
  /// <param name="sourceProfileName">Source profile</param>
  /// <param name="destinationProfileName">The destination profile to copy to.</param>
  /// <param name="settingItemsNames">Specified List of settings to move</param>
  public void CopySettingItems(string sourceProfileName, string destinationProfileName, IEnumerable<string> settingItemsNames)
  {
   Guard.ArgumentNotNullOrWhiteSpace(sourceProfileName, "sourceProfileName");
   Guard.ArgumentNotNullOrWhiteSpace(destinationProfileName, "destinationProfileName");
   Guard.ArgumentNotNullOrEmpty(settingItemsNames, "settingItemsNames");

   var sourceProfileHandler = this.GetExistingSettingsProfileHandlerOrThrow(sourceProfileName, "The profile '" + sourceProfileName + "' you are trying to copy setting items from does not exist.");
   var destinationProfileHandler = this.GetExistingSettingsProfileHandlerOrThrow(destinationProfileName, "The profile '" + destinationProfileName + "' you are trying to copy setting items to does not exist.");

   foreach (var settingItemsName in settingItemsNames)
   {
    // Each name must exist in the source profile. A failed lookup stops the copy before Save runs.
    var settingItem = sourceProfileHandler.GetSettingItem(settingItemsName);
    destinationProfileHandler.SetValue(settingItem.SettingItemName, settingItem.Value);
   }

   destinationProfileHandler.Save();
  }

  /// <summary>
  /// Copies all setting items with the given tag from the source profile into the destination profile
  /// </summary>
  /// <param name="sourceProfileName">Source profile</param>
  /// <param name="destinationProfileName">The destination profile to copy to.</param>
  /// <param name="settingItemTag">The tag of the settings to be copied</param>
  public void CopySettingItems(string sourceProfileName, string destinationProfileName, string settingItemTag)
  {
   Guard.ArgumentNotNullOrWhiteSpace(sourceProfileName, "sourceProfileName");
   Guard.ArgumentNotNullOrWhiteSpace(destinationProfileName, "destinationProfileName");
   Guard.ArgumentNotNullOrWhiteSpace(settingItemTag, "settingItemTag");

   var sourceProfileHandler = this.GetExistingSettingsProfileHandlerOrThrow(sourceProfileName, "The profile '" + sourceProfileName + "' you are trying to copy setting items from does not exist.");
   var destinationProfileHandler = this.GetExistingSettingsProfileHandlerOrThrow(destinationProfileName, "The profile '" + destinationProfileName + "' you are trying to copy setting items to does not exist.");

   var tags = new List<string>();
   tags.Add(settingItemTag);
   var allSettingItems = sourceProfileHandler.GetSettingItemsByTags(tags);

   foreach (var settingItem in allSettingItems)
   {
    destinationProfileHandler.SetValue(settingItem.SettingItemName, settingItem.Value);
   }

   destinationProfileHandler.Save();
  }

  #endregion

  #region Methods

  /// <summary>
  /// Backups the complete schema with all profiles but does not check if the write was complete and correct afterwards
  /// </summary>
  /// <param name="backupArchive">backup archive</param>
  internal void BackupWithoutValidityCheck(ZipArchive backupArchive)
  {
   WrapParserExceptions(() =>
                {
                 // The schema and definitions are written before the profiles, into the same
                 // archive.
                 this.SchemaParser.Backup(this.SchemaName, backupArchive);
                 this.SchemaParser.SettingsProfileParser.BackupAllProfiles(this.SchemaName, backupArchive);
                });
  }

  /// <summary>
  /// Restores all profiles of the schema from the backup archive
  /// </summary>
  /// <param name="backupArchive">backup archive</param>
  internal void Restore(ZipArchive backupArchive)
  {
   // Only the profiles are restored. The schema definitions in the archive are not applied here,
   // and handlers already cached are not reloaded by this method.
   WrapParserExceptions(() => { this.SchemaParser.SettingsProfileParser.RestoreAllProfiles(this.SchemaName, backupArchive); });
  }

  /// <summary>
  /// Gets an existing profile handler within this schema or throws an exception if the profile does not exist.
  /// </summary>
  /// <param name="profileName">The name of the profile.</param>
  /// <param name="errorMessage">The error message which will be used if an exception is thrown.</param>
  /// <returns>A ConfigurationSettingsProfileHandler which possibly already has been loaded or has been loaded now</returns>
  /// <exception cref="KeyNotFoundException">If a profile with the given name is not existing</exception>
  private ConfigurationSettingsProfileHandler GetExistingSettingsProfileHandlerOrThrow(string profileName, string errorMessage)
  {
   // Only loaded profiles are in the dictionary, so a profile that is known but not yet loaded is
   // reported as missing.
   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    if (!this.ProfileHandlers.ContainsKey(profileName))
    {
     throw new KeyNotFoundException(errorMessage);
    }
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }

   return this.DoGetOrCreateSettingsProfileHandler(profileName);
  }

  /// <summary>
  /// Dos the get or create settings profile handler.
  /// </summary>
  /// <param name="settingsProfileName">Name of the settings profile.</param>
  private ConfigurationSettingsProfileHandler DoGetOrCreateSettingsProfileHandler(string settingsProfileName)
  {
   // Upgradeable read lets the common path, where the handler is already cached, run alongside
   // readers. Only one thread at a time may hold it, so two callers cannot both build a handler
   // for the same name.
   this.ProfileHandlersListLock.EnterUpgradeableReadLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   ConfigurationSettingsProfileHandler result;
   try
   {
    if (!this.ProfileHandlers.TryGetValue(settingsProfileName, out result))
    {
     // The write lock is taken only on a cache miss. Initialization and upgrade run under it, so
     // no reader ever sees a half-initialized handler in the dictionary.
     this.ProfileHandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
     try
     {
      result =
       WrapParserExceptions(
        () =>
        {
         var profileHandler = new ConfigurationSettingsProfileHandler(this.SchemaName, settingsProfileName, this.SchemaParser.SettingsProfileParser, this.UpgradeProfile, this.LoggingManager);
         var data = profileHandler.Initialize(this.DirectWrite);
         // Loading counts as the initial upgrade. When the same method runs through the delegate
         // passed into the handler, it is a later upgrade.
         this.UpgradeProfile(profileHandler, data.ProfileHeader, data.LoadedSettingItems.ToList(), true);

         return profileHandler;
        });
      // The handler is added only after initialization and upgrade succeed. A failure leaves no
      // entry, so the next request tries again.
      this.ProfileHandlers.Add(settingsProfileName, result);
     }
     finally
     {
      this.ProfileHandlersListLock.ExitWriteLock();
     }
    }
   }
   finally
   {
    this.ProfileHandlersListLock.ExitUpgradeableReadLock();
   }

   return result;
  }

  /// <summary>
  /// Dos the get setting item definition.
  /// </summary>
  /// <param name="settingItemName">Name of the setting item.</param>
  private SettingItemDefinition DoGetSettingItemDefinition(string settingItemName)
  {
   return WrapParserExceptions(() => this.SchemaParser.GetSettingItemDefinition(this.SchemaName, settingItemName));
  }

  /// <summary>
  /// Dos the get settings profile handler.
  /// </summary>
  /// <param name="settingsProfileName">Name of the settings profile.</param>
  private ConfigurationSettingsProfileHandler DoGetSettingsProfileHandler(string settingsProfileName)
  {
   if (!this.ProfileHandlers.TryGetValue(settingsProfileName, out var result))
   {
    throw new KeyNotFoundException("Settings profile " + settingsProfileName + " not found for settings schema " + this.SchemaName + ".");
   }

   return result;
  }

  /// <summary>
  /// Dos the restore.
  /// </summary>
  /// <param name="inputStream">The input stream.</param>
  private void DoRestore(Stream inputStream)
  {
   using (var backupArchive = new ZipArchive(inputStream, ZipArchiveMode.Read, true))
   {
    this.Restore(backupArchive);
   }
  }

  /// <summary>
  /// Sets the schema version on a profile header of this schema once it has been initialized.
  /// </summary>
  /// <param name="sender">The sender.</param>
  /// <param name="settingsProfileHeader">The initialized profile header.</param>
  private void SettingsProfileParserOnProfileHeaderInitialized(object sender, SettingsProfileHeader settingsProfileHeader)
  {
   if (settingsProfileHeader.SchemaName == this.SchemaName)
   {
    // The version comes from this schema's header, so every profile header this schema initializes
    // is stamped with the current schema version.
    settingsProfileHeader.SchemaVersion = this.Header.SchemaVersion;
   }
  }

  /// <summary>
  /// Handles event that a new profile file was added.
  /// </summary>
  private void SettingsProfileParserOnNewProfileFileAdded(object sender, ProfileAddedEventArgs e)
  {
   var schemaName = e.SchemaName;
   var profileName = e.ProfileName;
   this.ProfileHandlersListLock.EnterReaderLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    // A newly added file is reported only when it is not already loaded. This keeps this
    // instance's own loads from being announced as new profiles.
    if (this.SchemaName.Equals(schemaName, StringComparison.Ordinal) && !this.ProfileHandlers.ContainsKey(profileName))
    {
     this.NewProfileAdded?.Invoke(this, e);
    }
   }
   finally
   {
    this.ProfileHandlersListLock.ExitReadLock();
   }
  }

  /// <summary>
  /// Handles event that an existing profile file was deleted.
  /// </summary>
  private void SettingsProfileParserOnExistingProfileFileDeleted(object sender, ProfileDeletedEventArgs e)
  {
   var schemaName = e.SchemaName;
   var profileName = e.ProfileName;
   this.ProfileHandlersListLock.EnterUpgradeableReadLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
   try
   {
    if (this.SchemaName.Equals(schemaName, StringComparison.Ordinal) && this.ProfileHandlers.ContainsKey(profileName))
    {
     this.ProfileHandlersListLock.EnterWriterLockOrThrow(Constants.LISTS_LOCK_TIMEOUT);
     try
     {
      this.ProfileHandlers.Remove(profileName);
      // The event fires while the write lock is held. A subscriber that calls back into this
      // handler from another thread blocks until the handler returns, and the lock calls above
      // throw after waiting 1000 ms.
      this.ExistingProfileDeleted?.Invoke(this, e);
     }
     finally
     {
      this.ProfileHandlersListLock.ExitWriteLock();
     }
    }
   }
   finally
   {
    this.ProfileHandlersListLock.ExitUpgradeableReadLock();
   }
  }

  /// <summary>
  /// Upgrades the profile if needed
  /// </summary>
  /// <param name="profileHandler">profile to be upgraded</param>
  /// <param name="preloadedHeader">profile header</param>
  /// <param name="preloadedSettingItems">the preload setting </param>
  private void UpgradeProfile(ConfigurationSettingsProfileHandler profileHandler, SettingsProfileHeader preloadedHeader, IEnumerable<LoadedSettingItem> preloadedSettingItems)
  {
   // This overload matches the upgrade delegate handed to each profile handler and marks those
   // upgrades as non-initial.
   this.UpgradeProfile(profileHandler, preloadedHeader, preloadedSettingItems, false);
  }

  /// <summary>
  /// Upgrades the profile if needed
  /// </summary>
  /// <param name="profileHandler">profile to be upgraded</param>
  /// <param name="preloadedHeader">profile header</param>
  /// <param name="preloadedSettingItems">the preload setting </param>
  /// <param name="isInitialUpgrade">true if the profile has just been created on disk or opened for the first time</param>
  private void UpgradeProfile(ConfigurationSettingsProfileHandler profileHandler, SettingsProfileHeader preloadedHeader, IEnumerable<LoadedSettingItem> preloadedSettingItems, bool isInitialUpgrade)
  {
   // Three working copies of the loaded items. The first becomes the upgraded item set, the second
   // stays untouched for the upgrade callback, and the third ends up holding only items that have
   // no definition any more. Each copy can be mutated without disturbing the others.
   var preloadedMutableList = preloadedSettingItems.ToList();
   var preloadedOriginalList = preloadedMutableList.ToList();
   var obsoleteItems = preloadedMutableList.ToList();
   // Definitions and current item values are memoized because both are scanned once per definition
   // inside the loop below.
   var itemDefinitions = this.GetAllSettingItemDefinitions().Memoize();
   var settingItems = profileHandler.GetAllSettingItems().Memoize();

   var changed = false;
   foreach (var definition in itemDefinitions)
   {
    // Names are matched with ordinal string equality. An item loaded under a name that differs
    // only in case from its definition counts as missing, and the loaded item counts as obsolete.
    var item = preloadedMutableList.FirstOrDefault(oneItem => oneItem.SettingItemName == definition.Name);
    if (item == null)
    {
     // With no loaded value, the value the handler already holds is preferred over the definition
     // default, so an item set in memory survives the upgrade.
     var settingItem = settingItems.FirstOrDefault(oneItem => oneItem.SettingItemName == definition.Name);
     if (settingItem == null)
     {
      //this is a new setting, add default value
      preloadedMutableList.Add(new LoadedSettingItem(definition.Name, definition.DefaultValue, SettingItem.DEFAULT_VALUE_COMMENT));
     }
     else
     {
      //add currently active setting
      preloadedMutableList.Add(new LoadedSettingItem(definition.Name, settingItem.Value, settingItem.Comment));
     }

     // Any added item marks the profile as changed, so the upgraded set differs from what was
     // stored.
     changed = true;
    }
    else
    {
     // A matched item is struck from the third copy. After the loop, that copy holds only items
     // whose definition no longer exists in the schema.
     obsoleteItems.Remove(item);
    }
   }

   //remove to be deleted ones
   foreach (var item in obsoleteItems)
   {
    // Items without a definition are dropped. Removing even one also marks the profile as changed.
    preloadedMutableList.Remove(item);
    changed = true;
   }

   // Every remaining item now has a definition, so the lookup below finds each one. The projection
   // is lazy, so each lookup runs only when the profile handler enumerates it.
   var validatedSettings = preloadedMutableList.Select(oneItem => new ValidatedLoadedSettingItem(this.DoGetSettingItemDefinition(oneItem.SettingItemName), oneItem));
   // The old version is captured before the upgrade call, in case that call rewrites the preloaded
   // header.
   var oldVersion = preloadedHeader.ProfileVersion;
   profileHandler.UpgradeFromPreloaded(this.Header.SchemaVersion, preloadedHeader, validatedSettings, changed, isInitialUpgrade);

   // A null profile version means there is no prior version to compare, so the callback is
   // skipped. The callback receives the items exactly as loaded, not the upgraded set.
   if (oldVersion != null && oldVersion != this.Header.SchemaVersion)
   {
    this.OnProfileUpgradeNeeded?.Invoke(profileHandler, oldVersion, preloadedOriginalList);
   }
  }
  #endregion
 }
}
