/*
 * Base for state objects that save themselves as JSON to a file and can load that file back into
 * the same instance. The constructor reads standalone mode from the settings profile. It also
 * reads the persist and init paths, choosing the keys by whether the runtime type is
 * RecordingState or JudgingState, then creates the persist directory if it is missing. Persist
 * schedules a debounced write, and Restore fills the object from a given file. Both take the same
 * lock, so a write never overlaps a restore.
 */
using System;
using System.IO;
using DebounceThrottle;
using Newtonsoft.Json;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.FigureSkating.Scoring.WebService.Logging;

#nullable enable

namespace DradeZa.FigureSkating.Scoring.WebService.State
{
    public class StateBase
    {
        /// <summary>
        /// Waits for 1000 ms without new calls before running the scheduled write, so a burst of
        /// Persist calls gives a single file write.
        /// </summary>
        private readonly DebounceDispatcher _debounceDispatcher;

        private readonly ILoggingWrapper _loggingWrapper;

        private readonly object _lockObject;

        protected string? InitFilePath;

        protected bool IsStandAlone;

        protected string? PersistFilePath;

        protected IConfigurationSettingsProfileHandler SettingsProfile;

        public StateBase(IConfigurationSettingsProfileHandler settingsProfile, ILoggingWrapper loggingWrapper)
        {
            // Assigned before SetSettingsProfile because that method logs through it.
            _loggingWrapper = loggingWrapper;
            _debounceDispatcher = new DebounceDispatcher(1000);
            _lockObject = new object();
            // The runtime type test in SetSettingsProfile works here even though derived
            // constructors have not run yet. Other subclasses keep a null path, which disables
            // persisting.
            SetSettingsProfile(settingsProfile);
            if (string.IsNullOrEmpty(PersistFilePath))
            {
                loggingWrapper.Info("state persisting disabled");
                return;
            }

            string? directory = Path.GetDirectoryName(PersistFilePath);
            // A bare file name has no directory part, so nothing needs creating. A failure to
            // create the directory is only logged.
            if (string.IsNullOrEmpty(directory)) return;
            if (Directory.Exists(directory)) return;

            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception exp)
            {
                loggingWrapper.Error(exp, "error creating " + directory);
            }
        }

        protected void Persist()
        {
            if (string.IsNullOrEmpty(PersistFilePath)) return;
            // Returns at once; the write runs later on the dispatcher, so a file error is logged
            // and never reaches the caller.
            _debounceDispatcher.Debounce(() => DoPersist());
        }

        protected bool Restore(string? path)
        {
            lock (_lockObject)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    try
                    {
                        string json = File.ReadAllText(path);
                        // Overwrites members of this instance with values from the file using
                        // Json.NET defaults; members missing from the JSON keep their current
                        // values.
                        JsonConvert.PopulateObject(json, this);
                        _loggingWrapper.Info($"Restored state successfully from {path}");
                        return true;
                    }
                    catch (Exception e)
                    {
                        _loggingWrapper.Error(e, $"Error restoring state from {path}");
                    }
                }
                else
                {
                    _loggingWrapper.Info($"No existing state found in {path}");
                }

                // False when the path is empty, the file is missing, or reading or parsing failed.
                return false;
            }
        }

        private void DoPersist()
        {
            lock (_lockObject)
            {
                try
                {
                    // Serializes the whole object as indented JSON and replaces the file's
                    // contents.
                    string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                    File.WriteAllText(PersistFilePath!, json);
                }
                catch (Exception e)
                {
                    _loggingWrapper.Error(e, $"Cannot persist to file {PersistFilePath}");
                }
            }
        }

        private void SetSettingsProfile(IConfigurationSettingsProfileHandler settingsProfile)
        {
            SettingsProfile = settingsProfile;
            try
            {
                // Convert.ToBoolean gives false for null and throws for text other than "true" or
                // "false". When it throws, the flag stays false and the error is logged.
                IsStandAlone = Convert.ToBoolean(settingsProfile.GetValue("standaloneMode"));
            }
            catch (Exception exp)
            {
                _loggingWrapper.Error(exp, "OvrInput.SetSettingsProfile standaloneMode");
            }

            try
            {
                if (this is RecordingState)
                {
                    PersistFilePath = settingsProfile.GetValue("recordingStatePersistPath");
                    InitFilePath = settingsProfile.GetValue("recordingStateInitPath");
                }
                else if (this is JudgingState)
                {
                    PersistFilePath = settingsProfile.GetValue("judgingStatePersistPath");
                    InitFilePath = settingsProfile.GetValue("judgingStateInitPath");
                }
            }
            catch (Exception exp)
            {
                _loggingWrapper.Error(exp, "StateBase.SetSettingsProfile PersistPath / InitPath");
            }
        }
    }
}
