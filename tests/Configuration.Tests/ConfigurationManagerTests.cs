/*
 * Exercises the configuration manager end to end in a fresh folder under the temp path. Tests
 * build managers through NewManager, which ties each one to the shared LoggingManager and to an
 * exception handler that adds every captured exception to one list. Schema defines setting items
 * whose defaults are "default-" plus the name, and ProfileFile gives the XML file a profile is
 * stored in, so tests can check the file text as well as the handler values. Because profile files
 * are written by background threads, Read retries while a file is locked and WaitFor polls a
 * condition until a deadline. Dispose disposes every manager and then the logger, deletes the
 * folder, and fails the test if any exception was captured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using DradeZa.Calvilia.Base.Configuration;
using DradeZa.Calvilia.Base.Configuration.ClientLib.XmlSchema;
using DradeZa.Calvilia.Base.Configuration.Handler;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Configuration.Manager;
using DradeZa.Calvilia.Base.Configuration.Sources;
using DradeZa.Calvilia.Base.ExceptionHandling.Handler;
using DradeZa.Calvilia.Base.Logging.Manager;
using DradeZa.Calvilia.Base.Logging.Model;
using Microsoft.Extensions.Configuration;
using Xunit;
using ConfigurationManager = DradeZa.Calvilia.Base.Configuration.Manager.ConfigurationManager;

namespace Configuration.Tests
{
    /// <summary>
    /// Drives the configuration library as the web service's Startup does, against a temporary configuration
    /// root (the Initialize overload taking a root folder) instead of ~/.dradeza/configuration.
    /// </summary>
    public class ConfigurationManagerTests : IDisposable
    {
        /// <summary>
        /// Every test but the prefix test uses this schema; that test adds one named ENV to check
        /// that this schema's profiles stay apart from it.
        /// </summary>
        private const string SCHEMA = "ENVIRONMENT";
        /// <summary>
        /// A new GUID for each instance; xUnit makes one instance per test, so each test gets its
        /// own root and tests share no files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cfgtests-" + Guid.NewGuid().ToString("N"));
        private readonly LoggingManager _loggingManager;
        private readonly List<Exception> _captured = new List<Exception>();
        /// <summary>
        /// Holds every manager created, including ones a test has already disposed itself, so
        /// Dispose may reach a manager a second time.
        /// </summary>
        private readonly List<ConfigurationManager> _managers = new List<ConfigurationManager>();

        public ConfigurationManagerTests()
        {
            var logging = CalviliaLoggingConfiguration.CloudDefault;
            // Logs go under the test root, so deleting the root also removes them.
            logging.ChangeLoggingFolder(Path.Combine(_root, "logs") + "/");
            _loggingManager = new LoggingManager(logging);
        }

        public void Dispose()
        {
            // Managers are disposed before the logger they write to and before their folder is
            // deleted; those a test already disposed get a second Dispose call here.
            _managers.ForEach(m => m.Dispose());
            _loggingManager.Dispose();
            // Recursive: removes profiles, schemas, logs, zips and reports written by the test.
            Directory.Delete(_root, true);
            // Faults the parsers only hand to the exception handler would pass unseen otherwise.
            Assert.Empty(_captured.Select(e => e.ToString()));
        }

        private ConfigurationManager NewManager()
        {
            // Each manager gets its own handler, but all of them feed the shared _captured list;
            // the lock is needed because captures may arrive from more than one thread.
            var exceptionHandler = new ExceptionHandler(_loggingManager);
            exceptionHandler.ExceptionCaptured += (_, e) => { lock (_captured) _captured.Add(e.OriginalException); };
            var manager = new ConfigurationManager();
            // The root-folder overload keeps every file under _root, in the layout
            // root/CustomAssemblyName/schema/profile.Profile.xml that ProfileFile relies on.
            manager.Initialize(exceptionHandler, _loggingManager, new DirectoryInfo(_root));
            _managers.Add(manager);
            return manager;
        }

        private static ConfigurationSchemaHandler Schema(ConfigurationManager manager, params string[] names)
        {
            // Gets schema ENVIRONMENT at version 1.1, then defines each name with default
            // "default-NAME" and description "about NAME"; for example Schema(m, "a") gives
            // setting a the default "default-a". Calling it on a later manager with other names is
            // how tests change the definitions between runs.
            var schemaHandler = manager.GetOrCreateSchemaHandler(SCHEMA, "1.1");
            foreach (var name in names)
            {
                schemaHandler.CreateOrUpdateSettingItemDefinition(name, "default-" + name, "about " + name);
            }
            return schemaHandler;
        }

        private string ProfileFile(ConfigurationManager manager, string profile) =>
            Path.Combine(_root, manager.CustomAssemblyName, SCHEMA, profile + ".Profile.xml");

        /// <summary>
        /// The parser's background writer holds the file exclusively for a moment.
        /// </summary>
        private static string Read(string path)
        {
            // Up to 60 IOExceptions are caught with a 50 ms pause after each, about 3 seconds in
            // all; when attempt reaches 60 the filter fails and the 61st exception reaches the
            // caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (IOException) when (attempt < 60)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            // Polls every 50 ms until the condition holds or the time is up, then evaluates it
            // once more, so a condition met at the very end still counts; the caller asserts the
            // result.
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void InitializeCanBeRepeatedAfterTheFolderFailed()
        {
            // NewManager is not used here, so the root must be made by hand before a file can be
            // written into it.
            Directory.CreateDirectory(_root);
            var file = Path.Combine(_root, "not-a-folder");
            File.WriteAllText(file, "");
            var manager = new ConfigurationManager();
            _managers.Add(manager);
            // This handler is not subscribed to ExceptionCaptured, so what it captures is not
            // checked in Dispose.
            var exceptionHandler = new ExceptionHandler(_loggingManager);
            // A plain file given as the configuration folder makes the first Initialize throw; the
            // second call on the same manager with a real folder must still succeed and give
            // working schemas and profiles.
            Assert.Throws<ConfigurationStorageException>(() => manager.Initialize(exceptionHandler, _loggingManager, new DirectoryInfo(file)));
            manager.Initialize(exceptionHandler, _loggingManager, new DirectoryInfo(_root));
            Assert.Equal("default-a", Schema(manager, "a").GetOrCreateSettingsProfileHandler("PRODUCTION").GetValue("a"));
        }

        [Fact]
        public void StartupCreatesProfileWithDefaultsAndUpgradesItOnNextRun()
        {
            // First run: the profile file is created holding every defined default, even those
            // never read, such as dropped.
            var first = NewManager();
            IConfigurationSettingsProfileHandler profile = Schema(first, "keep", "dropped").GetOrCreateSettingsProfileHandler("PRODUCTION");
            Assert.Equal("default-keep", profile.GetValue("keep"));
            var file = Read(ProfileFile(first, "PRODUCTION"));
            Assert.Contains("<value>default-keep</value>", file);
            Assert.Contains("<value>default-dropped</value>", file);
            profile.SetValue("keep", "stored");
            profile.Save();
            first.Dispose();

            // Second run defines keep and added but not dropped, so loading upgrades the stored
            // profile: keep keeps its stored value, added gets its default and description, and
            // dropped disappears from both the handler and the file.
            var second = NewManager();
            var profileAgain = Schema(second, "keep", "added").GetOrCreateSettingsProfileHandler("PRODUCTION");
            Assert.Equal("stored", profileAgain.GetValue("keep"));
            Assert.Equal("default-added", profileAgain.GetValue("added"));
            Assert.Equal("about added", profileAgain.GetSettingItem("added").Description);
            // A setting with no definition throws KeyNotFoundException instead of giving null.
            Assert.Throws<KeyNotFoundException>(() => profileAgain.GetValue("dropped"));
            file = Read(ProfileFile(second, "PRODUCTION"));
            Assert.Contains("<value>default-added</value>", file);
            Assert.DoesNotContain("dropped", file);
        }

        [Fact]
        public void HandEditInPlaceOrByRenameIsPickedUpOnceSaveWritesAndCancelDrops()
        {
            // Checks that an in-place edit and a rename over the file each raise ValueChanged
            // once, and that with DirectWrite off SetValue stays in memory until Save, while
            // Cancel restores the last saved value without touching the file.
            var manager = NewManager();
            var profile = Schema(manager, "a", "b").GetOrCreateSettingsProfileHandler("PRODUCTION");
            var path = ProfileFile(manager, "PRODUCTION");
            var changed = new List<string>();
            var reloads = 0;
            profile.ValueChanged += (_, e) => { lock (changed) changed.Add(e.SettingItemName + "=" + e.SettingItem.Value); };
            var parser = manager.DefaultSchemaParser.SettingsProfileParser;
            // Writes the parser queued while creating the profile would overwrite the edit.
            Assert.True(WaitFor(() => !parser.HasPendingWriteChanges(SCHEMA, "PRODUCTION")));
            // Even once nothing is pending, a write already taken by the background writer may
            // still be running; the pause lets it finish before the edit.
            Thread.Sleep(300);
            // Subscribed only now, so the counter sees only loads caused by the edits below and
            // not the creation of the profile.
            parser.ProfileHeaderInitialized += (_, __) => Interlocked.Increment(ref reloads);
            File.WriteAllText(path, Read(path).Replace("<value>default-b</value>", "<value>by hand</value>"));
            Assert.True(WaitFor(() => profile.GetValue("b") == "by hand"));
            // Waits past the point where a late duplicate event or a write-back would appear, so
            // the exact-list checks below also catch extra changes.
            Thread.Sleep(1500);
            Assert.Equal(new[] { "b=by hand" }, changed);
            // Neither reading the file nor writing the picked-up value back counts as a new change.
            Assert.Equal(1, reloads);
            // As sed -i and many editors save: a new file renamed over the profile.
            var temporary = Path.Combine(Path.GetDirectoryName(path), "sedTmp01");
            File.WriteAllText(temporary, Read(path).Replace("<value>by hand</value>", "<value>replaced</value>"));
            // Overwriting move: the profile is replaced by a different file rather than rewritten,
            // as an editor's save-by-rename does.
            File.Move(temporary, path, true);
            Assert.True(WaitFor(() => profile.GetValue("b") == "replaced"));
            Thread.Sleep(500);
            Assert.Equal(new[] { "b=by hand", "b=replaced" }, changed);

            // With DirectWrite off, SetValue changes only the in-memory value until Save writes
            // it.
            profile.DirectWrite = false;
            profile.SetValue("a", "saved");
            Assert.DoesNotContain("<value>saved</value>", Read(path));
            profile.Save();
            Assert.Contains("<value>saved</value>", Read(path));
            profile.SetValue("a", "unsaved");
            // Cancel rolls a back to "saved", the value last saved; the file, written earlier,
            // must still hold b as "replaced".
            profile.Cancel();
            Assert.Equal("saved", profile.GetValue("a"));
            Assert.Contains("<value>replaced</value>", Read(path));
        }

        [Fact]
        public void OnlyPendingOrSavedValuesAreWrittenAtDispose()
        {
            // The first manager only creates the profile file with its defaults and is then
            // disposed, ending its parser before the second manager opens the same file.
            Schema(NewManager(), "a", "b").GetOrCreateSettingsProfileHandler("PRODUCTION");
            _managers[0].Dispose();

            var manager = NewManager();
            var profile = Schema(manager, "a", "b").GetOrCreateSettingsProfileHandler("PRODUCTION");
            var parser = manager.DefaultSchemaParser.SettingsProfileParser;
            var path = ProfileFile(manager, "PRODUCTION");
            // Loaded unchanged: nothing to write.
            Assert.False(parser.HasPendingWriteChanges(SCHEMA, "PRODUCTION"));
            profile.DirectWrite = false;
            profile.SetValue("a", "saved");
            Assert.True(parser.HasPendingWriteChanges(SCHEMA, "PRODUCTION"));
            profile.Save();
            Assert.False(parser.HasPendingWriteChanges(SCHEMA, "PRODUCTION"));
            profile.SetValue("b", "never saved");
            // Dispose must not write b: its value was set after the last Save, so "never saved"
            // must be absent from the file.
            manager.Dispose();
            var file = Read(path);
            Assert.Contains("<value>saved</value>", file);
            Assert.DoesNotContain("never saved", file);
        }

        [Fact]
        public void ProfilesAreListedCopiedAndDeleted()
        {
            var manager = NewManager();
            var schema = manager.GetOrCreateSchemaHandler(SCHEMA, "1.1");
            // Setting a carries tag video, b carries tag fsm, c has none; the copies below select
            // by tag, by a name list, and everything.
            schema.CreateOrUpdateSettingItemDefinition("a", "1", "", new[] { "video" });
            schema.CreateOrUpdateSettingItemDefinition("b", "2", "", new[] { "fsm" });
            schema.CreateOrUpdateSettingItemDefinition("c", "3", "");
            var source = schema.GetOrCreateSettingsProfileHandler("SOURCE");
            var target = schema.GetOrCreateSettingsProfileHandler("TARGET");
            var all = schema.GetOrCreateSettingsProfileHandler("ALL");
            source.SetValue("a", "10");
            source.SetValue("b", "20");
            source.SetValue("c", "30");

            Assert.Equal(new[] { "ALL", "SOURCE", "TARGET" }, schema.GetAllKnownProfileNames().OrderBy(n => n));
            Assert.Equal(new[] { "ALL", "SOURCE", "TARGET" }, schema.GetAllLoadedProfileNames().OrderBy(n => n));
            Assert.Equal(new[] { "fsm", "video" }, schema.GetAllTags().OrderBy(t => t));

            // By tag: only a carries video, so TARGET gets a=10 while b keeps its default 2; with
            // c copied by name next, TARGET reads 10, 2, 30.
            schema.CopySettingItems("SOURCE", "TARGET", "video");
            schema.CopySettingItems("SOURCE", "TARGET", new[] { "c" });
            Assert.Equal(new[] { "10", "2", "30" }, new[] { "a", "b", "c" }.Select(target.GetValue));
            // With no selection every item is copied, so ALL reads 10, 20, 30.
            schema.CopySettingItems("SOURCE", "ALL");
            Assert.Equal(new[] { "10", "20", "30" }, new[] { "a", "b", "c" }.Select(all.GetValue));
            // A target profile that was never created throws instead of being created.
            Assert.Throws<KeyNotFoundException>(() => schema.CopySettingItems("SOURCE", "UNKNOWN"));

            // As in the hand-edit test: the copy's write, once taken by the writer, may still be on its way.
            var parser = manager.DefaultSchemaParser.SettingsProfileParser;
            Assert.True(WaitFor(() => !parser.HasPendingWriteChanges(SCHEMA, "ALL")));
            Thread.Sleep(300);
            // Deleting removes both the file and the name from the known profiles.
            schema.DeleteProfile("ALL");
            Assert.False(File.Exists(ProfileFile(manager, "ALL")));
            Assert.Equal(new[] { "SOURCE", "TARGET" }, schema.GetAllKnownProfileNames().OrderBy(n => n));
        }

        [Fact]
        public void ProfilesOfASchemaThatItsNamePrefixesAreNotListed()
        {
            var manager = NewManager();
            Schema(manager, "a").GetOrCreateSettingsProfileHandler("PRODUCTION");
            // ENV is a prefix of ENVIRONMENT; listing ENV's profiles must give only its own OTHER
            // and not ENVIRONMENT's PRODUCTION.
            var shorter = manager.GetOrCreateSchemaHandler("ENV", "1");
            shorter.CreateOrUpdateSettingItemDefinition("a", "", "");
            shorter.GetOrCreateSettingsProfileHandler("OTHER");
            Assert.Equal(new[] { "OTHER" }, shorter.GetAllKnownProfileNames());
        }

        [Fact]
        public void BackupIsRestoredIntoLoadedProfiles()
        {
            var manager = NewManager();
            var schema = Schema(manager, "a");
            var profile = schema.GetOrCreateSettingsProfileHandler("PRODUCTION");
            profile.SetValue("a", "backed up");
            profile.Save();
            var all = new FileInfo(Path.Combine(_root, "all.zip"));
            var one = new FileInfo(Path.Combine(_root, "schema.zip"));
            // BackupAll and the schema's Backup both capture a="backed up".
            manager.BackupAll(all);
            schema.Backup(one);

            profile.SetValue("a", "later");
            profile.Save();
            // Each restore follows a saved later value and must change the profile handler already
            // loaded, not only the files on disk.
            manager.RestoreAll(all);
            Assert.Equal("backed up", profile.GetValue("a"));

            profile.SetValue("a", "later");
            profile.Save();
            schema.Restore(one);
            Assert.Equal("backed up", profile.GetValue("a"));
        }

        [Fact]
        public void CsvReportListsDefaultsAndProfileValues()
        {
            var manager = NewManager();
            var schema = Schema(manager, "a", "b");
            schema.GetOrCreateSettingsProfileHandler("P1").SetValue("a", "x");
            schema.GetOrCreateSettingsProfileHandler("P2");
            var report = new FileInfo(Path.Combine(_root, "report.csv"));
            // The report has a "sep=," line, a header, then one row per setting: name, default,
            // YES when the profile value equals the default and empty otherwise, then the value;
            // a=x differs so its flag is empty, b=default-b gives YES.
            schema.GenerateReport(new[] { "P1" }, report);
            Assert.Equal(new[] { "sep=,", "\"setting_name\",\"default_value\",\"identical_to_default\",\"profile=P1\"", "\"a\",\"default-a\",\"\",\"x\"", "\"b\",\"default-b\",\"YES\",\"default-b\"" },
                File.ReadAllLines(report.FullName));

            using var stream = new MemoryStream();
            schema.GenerateFullReport(stream);
            // The full report may start with a UTF-8 byte order mark, so it is trimmed before
            // splitting; its rows carry values for both P1 and P2, for a the x of P1 and the
            // default-a of P2.
            var lines = System.Text.Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF').Split(Environment.NewLine);
            Assert.Contains("\"a\",\"default-a\",\"\",\"\",\"x\",\"default-a\"", lines);
            Assert.Contains("\"b\",\"default-b\",\"YES\",\"YES\",\"default-b\",\"default-b\"", lines);
        }

        [Fact]
        public void NamesByTagsStayAsReturnedWhileDefinitionsAreAdded()
        {
            var schema = Schema(NewManager(), "a", "b");
            // An empty tag list selects every name. Adding definitions inside the loop must
            // neither throw nor extend the sequence being walked: only a2 and b2 are added, never
            // a22.
            foreach (var name in schema.GetSettingItemNamesByTags(new string[0]))
            {
                schema.CreateOrUpdateSettingItemDefinition(name + "2", "", "");
            }
            Assert.Equal(new[] { "a", "a2", "b", "b2" }, schema.GetSettingItemNamesByTags(new string[0]).OrderBy(n => n));
        }

        [Fact]
        public void PrefixedJsonAndXmlSettingsAreFoundInAnyCase()
        {
            Directory.CreateDirectory(_root);
            File.WriteAllText(Path.Combine(_root, "s.json"), "{\"Section\":{\"Item\":\"j\"}}");
            File.WriteAllText(Path.Combine(_root, "s.xml"), "<settings><Section><Item>x</Item></Section></settings>");
            // Each source puts its ConfigurationPrefix in front of its keys, so Section:Item in
            // s.json becomes Json:Section:Item; the XML root element adds no key part. The
            // lower-case keys below check that lookup ignores case.
            var configuration = new ConfigurationBuilder().SetBasePath(_root)
                .Add(new CalviliaJsonConfigurationSource { Path = "s.json", ConfigurationPrefix = "Json" })
                .Add(new CalviliaXmlConfigurationSource { Path = "s.xml", ConfigurationPrefix = "Xml" }).Build();
            Assert.Equal("j", configuration["json:section:item"]);
            Assert.Equal("x", configuration["xml:section:item"]);
        }

        [Fact]
        public void SchemasValidateWrittenFilesAndReportBrokenOnes()
        {
            var manager = NewManager();
            Schema(manager, "a").GetOrCreateSettingsProfileHandler("PRODUCTION");
            var profilePath = ProfileFile(manager, "PRODUCTION");
            var schemaPath = Path.Combine(_root, manager.CustomAssemblyName, SCHEMA + ".Schema.xml");
            // Disposed first so both files are fully written before they are validated.
            manager.Dispose();

            Validate(profilePath);
            Validate(schemaPath);
            // Removing the name element from the profile must make validation fail.
            File.WriteAllText(profilePath, Read(profilePath).Replace("<name>a</name>", ""));
            Assert.Throws<XmlSchemaValidationException>(() => Validate(profilePath));
        }

        private static void Validate(string path)
        {
            // XmlResolver null stops the load from fetching anything external; Validate(null)
            // throws XmlSchemaValidationException on the first error because no handler is given.
            var document = new XmlDocument { Schemas = Schemas.ConfigurationSchemas, XmlResolver = null };
            document.Load(path);
            document.Validate(null);
            // A root without a matching schema would pass unchecked (NotKnown).
            Assert.Equal(XmlSchemaValidity.Valid, document.DocumentElement.SchemaInfo.Validity);
        }

        [Fact]
        public void DisposeEndsTheParserWorkerThreads()
        {
            var manager = NewManager();
            Schema(manager, "a").GetOrCreateSettingsProfileHandler("PRODUCTION");
            var profileParser = manager.DefaultSchemaParser.SettingsProfileParser;
            // Finds the profile parser's Thread fields by reflection; exactly two must be alive
            // and foreground.
            var workers = profileParser.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(Thread)).Select(f => (Thread)f.GetValue(profileParser)).ToList();
            Assert.Equal(2, workers.Count(w => w.IsAlive && !w.IsBackground));

            manager.Dispose();
            // Foreground threads would keep the process running, so Dispose must end both within 2
            // seconds.
            Assert.True(WaitFor(() => workers.All(w => !w.IsAlive), 2000));
        }
    }
}
