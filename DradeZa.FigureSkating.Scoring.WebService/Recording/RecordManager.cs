/*
 * Records a network video stream with ffmpeg into HLS segments under a working folder, builds
 * per-skater playlists from segment files as they appear, and exports one skater's recording to an
 * MP4 file with chapter metadata. StartPlaylistCreation starts the global recording if needed and
 * arms a FileSystemWatcher whose new-file events feed CreateSkaterPlaylist. StartRecording polls
 * until ffmpeg has written stream.m3u8 and only then marks the recording as running, applying any
 * skater playlist request made before that point. The cancel actions for the running recording and
 * export live in fields and are swapped under a lock on RecordingState.Item. Settings are read
 * once at construction and updated later through the profile's ValueChanged event.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using FFMpegCore;
using FFMpegCore.Arguments;
using FFMpegCore.Enums;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.Logging;
using DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;
using DradeZa.FigureSkating.Scoring.WebService.Recording.Common;
using DradeZa.FigureSkating.Scoring.WebService.State;
using DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;
using DradeZa.Calvilia.Base.Configuration.Interface;
using DradeZa.Calvilia.Base.Logging.Interface;
using Timer = System.Timers.Timer;

namespace DradeZa.FigureSkating.Scoring.WebService.Recording;
public class RecordManager : IRecordManager
{
    /// <summary>
    /// Passing this id to StartRecording records the whole event into the event folder; any other
    /// id records into an event/competitor subfolder and makes the recording skater-only.
    /// </summary>
    public const int INVALID_COMPETITOR_ID = -1;
    /// <summary>
    /// Written into the skater folder by CreateMp4Playlist and added as a second ffmpeg input when
    /// chapters are exported.
    /// </summary>
    private const string FFMETADATAFILE = "FFMETADATAFILE.txt";

    /// <summary>
    /// Shared by recording and export; ffmpeg lines containing "Opening" are dropped, and every
    /// other output or error line goes to the recording log.
    /// </summary>
    private readonly Action<string> _ffmpegOutputCallback;
    /// <summary>
    /// Runs every 5 s once a recording is confirmed and clears the global flag when no process
    /// named ffmpeg exists; any ffmpeg process, an export included, keeps the flag set.
    /// </summary>
    private readonly Timer _processCheckTimer;
    /// <summary>
    /// Segment names collected by the watcher, in creation order; every access locks on the list
    /// itself.
    /// </summary>
    private readonly List<string> _currentPlaylistFiles = [];
    /// <summary>
    /// Skater playlist path held back when a skater recording is requested before stream.m3u8
    /// exists; StartRecording's polling timer consumes it.
    /// </summary>
    private string _tempPlayListPath;
    private string _binPath;
    private Action _cancelRecording;
    private Action _cancelExport;
    private int _currentCompetitionId;
    private int _currentCompetitorId;
    private string _startSegment = string.Empty;
    /// <summary>
    /// Set per export call and used only by the export path, while DirectoryInfoRecording tracks
    /// the running recording.
    /// </summary>
    private DirectoryInfo _directoryInfoRecording;
    public DirectoryInfo DirectoryInfoRecording { get; private set; }
    private string _streamUrl;
    private string _workingPath;
    private string _exportPath;
    private string _exportVCodec ;
    private string _exportACodec;
    private int _exportVRate;

    private bool _autoExport;
    private string _currentLocalPlaylistPath;
    private bool _forceMulticast;
    private bool _forcePorts;
    private bool _forceTcp;
    /// <summary>
    /// Seconds per segment, as the offset formula in StartRecording multiplies it by 1000; the
    /// default is 1 when the setting cannot be parsed.
    /// </summary>
    private int _hlsTime;
    /// <summary>
    /// Extra milliseconds by which a deferred skater start time is moved back.
    /// </summary>
    private int _addRecordingOffset;

    /// <summary>
    /// When set, a start request during a running skater recording is ignored instead of restarting
    /// that recording.
    /// </summary>
    private bool _isAutoTaggingEnabled; // AutoTag mode flag
    private bool _recordingSkaterOnly;
    private bool _withMetadata;

    private FileSystemWatcher _watcher;
    public ILoggingWrapper LoggingWrapper { get; }

    public IRecordingState RecordingState { get; }

    public IConfigurationSettingsProfileHandler SettingsProfile { get; private set; }

    public RecordManager(ILoggingWrapper loggingWrapper, IRecordingState recordingState,
        IConfigurationSettingsProfileHandler settingsProfile)
    {
        LoggingWrapper = loggingWrapper;
        // Settings must be loaded before the log lines below read the fields.
        SetSettingsProfile(settingsProfile);
        RecordingState = recordingState;
        SettingsProfile.ValueChanged += SettingsProfileOnValueChanged;
        LoggingWrapper.Info($"Read from configuration profile: BinPath={_binPath}");
        LoggingWrapper.Info($"Read from configuration profile: WorkingPath={_workingPath}");
        LoggingWrapper.Info($"Read from configuration profile: AutoExport={_autoExport} ExportPath={_exportPath}");
        _ffmpegOutputCallback =  s => { if(!s.Contains("Opening")) LoggingWrapper.LogRecording(s); };
        _processCheckTimer =new Timer(5000);
        _processCheckTimer.Elapsed += (_, _) =>
        {
            var process = Process.GetProcessesByName("ffmpeg").FirstOrDefault();
            if (RecordingState.Item.IsGlobalRecording && process == null)
            {
                RecordingState.SetGlobalRecordingStatus(false);
            }
        };
        // No cancel action exists yet, so the forced stop kills every process named ffmpeg, for
        // example one left over from an earlier run, and clears the global flag.
        StopRecording(true);
    }


    /// <summary>
    /// Stops any ffmpeg recording or export still tracked when the object is collected.
    /// </summary>
    ~RecordManager()
    {
        CancelRecording();
        CancelExporting();
    }

    /// <summary>
    /// FileCount is the number of .ts segments in the recording folder; CurrentVideoFile is the
    /// newest by creation time, or null when the folder has no segments, because MaxBy returns null
    /// for an empty sequence.
    /// </summary>
    public ProcessStateDto GetProcessState() 
    {
        // Reports an empty state until a recording has been started.
        if (DirectoryInfoRecording == null)
        {
            return new ProcessStateDto();
        }
       var result = new ProcessStateDto
        {
            IsProcessRunning = RecordingState.Item.IsGlobalRecording
        };
        var files = DirectoryInfoRecording?.GetFiles("*.ts");
        result.FileCount = files?.Length ?? 0;
        if (files != null)
        {
            result.CurrentVideoFile = files.MaxBy(f => f.CreationTime)?.Name;
        }
        return result;
    }
    
    /// <summary>
    /// In manual mode a second request during a skater recording ends the current one first; in
    /// AutoTag mode it is refused.
    /// </summary>
    public void StartPlaylistCreation(int eventId,int competitorId)
    {
        if (RecordingState.Item.IsSkaterRecording)
        {
            if (!_isAutoTaggingEnabled)
            {
                // Manual mode: Stop the manual recording
                StopPlaylistCreation();
                RecordingState.Item.IsSkaterRecording = false;
            }
            else
            {
                // AutoTag mode: DO NOT restart - just continue the current recording
                LoggingWrapper.Warn("StartPlaylistCreation: Cannot start new recording while recording is running. In AutoTag mode this is disabled to avoid re-triggering.");
                return;
            }
        }
        if (!RecordingState.Item.IsGlobalRecording)
        {
            // With a real competitor id and no global recording, this starts a skater-only
            // recording into the event/competitor folder, and DirectoryInfoRecording then points
            // at that folder.
            StartRecording(eventId,competitorId);
        }
        try
        {
            _currentCompetitorId = competitorId;
            _currentCompetitionId = eventId;
            // Global recording is running
            if(!DirectoryInfoRecording.Exists)
            {
                DirectoryInfoRecording.Create();
            }
            // Example: event 12, competitor 7. With a global recording running, the playlist is
            // W/12/7/PlayList.m3u8 and the segments stay in W/12; for a skater-only recording, the
            // segments and the playlist share W/12/7.
            var directoryInfoSkating =
                _recordingSkaterOnly ? DirectoryInfoRecording : DirectoryInfoRecording.CreateSubdirectory($"{_currentCompetitorId}");
            _currentLocalPlaylistPath = Path.Combine(directoryInfoSkating.FullName, "PlayList.m3u8");
            // The watcher sees only new .ts files in the recording folder, so the skater playlist
            // holds only segments created after this point. A watcher of an earlier request goes.
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher
            {
                Filter = "*.ts",
                Path = DirectoryInfoRecording.FullName
            };
            _watcher.Created += WatcherOnCreated;
            _watcher.EnableRaisingEvents = true;
            // start immediately, playlist is running
            if (RecordingState.Item.IsGlobalRecording)
            {
                // The path is relative to the working folder, in the same form as the global
                // playlist path.
                RecordingState.SetSkaterRecordingStatus(true, $"/{_currentCompetitionId}/{_currentCompetitorId}/PlayList.m3u8", DateTime.Now, null);

            }
            else
            {
                _tempPlayListPath = $"/{_currentCompetitionId}/{_currentCompetitorId}/PlayList.m3u8";
            }
        }

        catch(Exception e)
        {
            LoggingWrapper.Error($"Error creating Skater playlist: {e.Message}");
        }
    }

    public void StartRecording(int eventId, int competitorId)
    {
        // This flag decides both the recording folder here and the playlist layout in
        // CreateSkaterPlaylist.
        _recordingSkaterOnly = !competitorId.Equals(INVALID_COMPETITOR_ID);
      
        GlobalFFOptions.Configure(new FFOptions { BinaryFolder = _binPath });

        var recordingPath = _recordingSkaterOnly ? $"{eventId}/{competitorId}" : $"{eventId}";
        DirectoryInfoRecording = new DirectoryInfo(Path.Combine(_workingPath, recordingPath));
        // Old segments from an earlier run are removed so they do not mix with the new ones; if
        // the delete fails, the error is logged and recording goes on in the existing folder.
        if (DirectoryInfoRecording.Exists)
        {
            try
            {
                Directory.Delete(DirectoryInfoRecording.FullName, true);
            }
            catch (Exception exception)
            {
                LoggingWrapper.Error(exception, "StartRecording-DeleteDirectory failed");
            }
        }

        DirectoryInfoRecording.Create();

        var globalPlaylistPath = Path.Combine(DirectoryInfoRecording.FullName, "stream.m3u8");
        var args =   FFMpegArguments.FromMinMaxPortUrlInput (new Uri(_streamUrl), _forcePorts, _forceTcp, _forceMulticast)
            .OutputToFile(globalPlaylistPath, true,AddOutputArguments)
            .NotifyOnOutput(_ffmpegOutputCallback).NotifyOnError(_ffmpegOutputCallback);

        LoggingWrapper.Info("Complete Arguments FFMPEG: " + args.Arguments);
        // Stops a previously tracked recording before a new ffmpeg process is started.
        CancelRecording();
        // Polls every 50 ms because the recording only counts as running once ffmpeg has written
        // the global playlist file.
        var timer = new Timer(50);
        timer.Elapsed += (_, _) =>
        {
            var globalPlayList = new FileInfo(globalPlaylistPath);
            if (!globalPlayList.Exists)
                return;
            // start immediately, playlist is running
            RecordingState.SetGlobalPlaylist($"/{recordingPath}/stream.m3u8");
            RecordingState.SetGlobalRecordingStatus(true);

            timer.Stop();
            timer.Dispose();
            timer = null;
            if (!string.IsNullOrEmpty(_tempPlayListPath))
            {
                // Example: hlsTime 1 and offset 0 back-date the start by 1000 ms; hlsTime 0 and
                // offset 200 give 700 ms.
                var recordingOffset = _hlsTime > 0
                    ? TimeSpan.FromMilliseconds(_addRecordingOffset + _hlsTime * 1000)
                    : TimeSpan.FromMilliseconds(500 + _addRecordingOffset);
                RecordingState.SetSkaterRecordingStatus(true, _tempPlayListPath, DateTime.Now - recordingOffset, null);
                _tempPlayListPath = String.Empty;
                LoggingWrapper.Info("Skater playlist initiated.");
            }
            _processCheckTimer.Start();
        };
        timer.Start();
        // The same lock guards every swap of _cancelRecording and _cancelExport.
        lock (RecordingState.Item)
        {
            // DoNothing is an empty placeholder; CancellableThrough replaces it through the out with
            // the real cancel action for this ffmpeg process. The cancel action sends 'q' and gives
            // ffmpeg up to 5 s to close the playlist before it is killed.
            _cancelRecording = DoNothing;
            var start = DateTime.Now;
            var ffmpegTask = args
                .CancellableThrough(out _cancelRecording, 5000)
                .ProcessAsynchronously();
            // Waits for ffmpeg on a pool thread so the caller returns at once.
            Task.Factory.StartNew(() =>

            {
                try
                {
                    _ = ffmpegTask.Result;
                }
                catch (Exception e)
                {
                    // A stop cancels the task; anything else is a failure of ffmpeg.
                    if (e.GetBaseException() is not OperationCanceledException)
                        LoggingWrapper.Error(e, "ffmpeg recording failed");
                    // The timer is still set only when the playlist never appeared, so the pending
                    // skater playlist is also abandoned in that case.
                    if (timer != null)
                    {
                        timer.Stop();
                        timer.Dispose();
                        timer = null;
                        StopPlaylistCreation();
                    }
                }
            });
            // Measures only the launch of the process, not the recording itself.
            var startDuration = DateTime.Now - start;
            LoggingWrapper.Info($"Starting ffmpeg took {startDuration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)} milliseconds.");
        }

        // A new recording stops any export that is still running.
        CancelExporting();
    }

    /// <summary>
    /// Calls the export's cancel action at most once and then forgets it.
    /// </summary>
    private void CancelExporting()
    {
        lock (RecordingState.Item)
        {
            if (_cancelExport == null)
                return;
            _cancelExport();
            _cancelExport = null;
        }
    }

    /// <summary>
    /// Same pattern as CancelExporting, but for the recording process.
    /// </summary>
    private void CancelRecording()
    {
        lock (RecordingState.Item)
        {
            if (_cancelRecording == null)
                return;
            _cancelRecording();
            _cancelRecording = null;
        }
    }

    /// <summary>
    /// Ends the skater playlist; the global recording goes on unless it was started only for this
    /// skater.
    /// </summary>
    public void StopPlaylistCreation()
    {
        if (_watcher != null)
        {
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= WatcherOnCreated;
            _watcher.Dispose();
        }

        // Clearing the pending path prevents a later playlist-ready tick in StartRecording from
        // reopening the skater status.
        _tempPlayListPath = String.Empty;
        lock (_currentPlaylistFiles)
        {
            _currentPlaylistFiles.Clear();
        }
        // Stamps the end time that closes the skater's recording.
        RecordingState.SetSkaterRecordingStatus(false, String.Empty, null, DateTime.Now);
        if (_recordingSkaterOnly)
        {
            // skater only recording not needed anymore
            StopRecording();
        }
    }

    /// <summary>
    /// There are three cases: cancel the tracked process; with force and no tracked process, kill
    /// all ffmpeg processes; otherwise only report.
    /// </summary>
    public void StopRecording(bool force = false) 
    {
        var statusMessage = "Global recording stopped.";

        if (_cancelRecording != null)
        {
            _cancelRecording();
            _cancelRecording = null;
        }
        else if (force)
        {
            // fallback
            // stop not possible, but process could still be running
            var processes = Process.GetProcessesByName("ffmpeg");
            foreach (var process in processes)
            {
                LoggingWrapper.Info("Found process. Trying to kill" + process.Id);
                process.Kill();
            }
        }
        else
        {
            statusMessage = "Global recording already stopped. Use Force Stop if needed.";
        }

        // Without stopping the check timer, it would keep polling after the recording has ended.
        _processCheckTimer.Stop();
        RecordingState.SetGlobalRecordingStatus(false);
        LoggingWrapper.Info(statusMessage);
    }

    /// <summary>
    /// Returns the export's cancel action, or null when auto export is off for an auto-only call, a
    /// skater is being recorded, or the skater folder is missing.
    /// </summary>
    public Action ExportSingleSkater(bool autoExportOnly, int eventId, int competitorId, bool cancelPrevious)
    {
        // cancelPrevious needed to export after automated export has been done before
        if (autoExportOnly)
        {
            if (!_autoExport)
            {
                return null;
            }
        }

        if (RecordingState.Item.IsSkaterRecording)
        {
            LoggingWrapper.Warn("ExportSingleSkater: Cannot export video while recording skater.");
            return null;
        }

        GlobalFFOptions.Configure(new FFOptions { BinaryFolder = _binPath });
        var recordingPath = $"{eventId}/{competitorId}";
        _directoryInfoRecording = new DirectoryInfo(Path.Combine(_workingPath, recordingPath));
        if (!_directoryInfoRecording.Exists)
        {
            LoggingWrapper.Error("ExportSingleSkater: Folder does not exist: " + _directoryInfoRecording.FullName + " ");
            return null;
        }

        // If the chapter file cannot be written, the export runs without metadata instead of
        // failing.
        _withMetadata = CreateMp4Playlist(_directoryInfoRecording.FullName, RecordingState.CurrentCompetitor);

        var outputVideoPath = GetOutputVideoPath(competitorId);
        // Deleting the old file first lets a re-export replace an earlier file.
        if (File.Exists(outputVideoPath))
        {
            File.Delete(outputVideoPath);
        }

        var skaterPlaylistPath = Path.Combine(_directoryInfoRecording.FullName, "PlayList.m3u8");

        var inputArguments = FFMpegArguments.FromFileInput(skaterPlaylistPath, true);
        if (_withMetadata)
        {
            inputArguments = inputArguments.AddFileInput(Path.Combine(_directoryInfoRecording.FullName, FFMETADATAFILE), true);
        }

        var args = inputArguments
            .OutputToFile(outputVideoPath ?? string.Empty, true, AddExportArguments)
                .NotifyOnOutput(_ffmpegOutputCallback).NotifyOnError(_ffmpegOutputCallback);
        LoggingWrapper.Info("Complete Export Arguments FFMPEG: " + args.Arguments);
        lock (RecordingState.Item)
        {
            // When cancelPrevious is false, a running export keeps going and the field is replaced
            // with the new export's cancel action.
            if ((_cancelExport != null) & cancelPrevious)
            {
                _cancelExport();
            }
#pragma warning disable 4014

            _cancelExport = DoNothing;
            args
                .CancellableThrough(out _cancelExport)
                .ProcessAsynchronously();
#pragma warning restore 4014
        }

        // The caller gets the cancel action for this export.
        return _cancelExport;
    }
    /// <summary>
    /// Writes an FFMETADATA chapter file with one chapter per named element and returns false if
    /// anything throws, a null competitor included.
    /// </summary>
    private bool CreateMp4Playlist(string path, CompetitorDto competitor)
    {
        var timeBase = 1000; // 1 unit = 1ms
        try
        {
            // Use signed integers for timestamps
            var ffMetadataContent =   new StringBuilder();
            ffMetadataContent.AppendLine(";FFMETADATA1");
            ffMetadataContent.AppendLine($"title={competitor.Name}");

            foreach (var element in RecordingState.Item.Elements.Where(
                         item => !string.IsNullOrEmpty(item.Name)))
            {
                ffMetadataContent.AppendLine("[CHAPTER]");
                ffMetadataContent.AppendLine("TIMEBASE=1/1000");
                // Element times are seconds scaled to milliseconds and rounded by Convert.ToInt64;
                // for example, 12.5 becomes 12500.
                ffMetadataContent.AppendLine($"START={Convert.ToInt64((element.Start * timeBase))}");
                ffMetadataContent.AppendLine($"END={Convert.ToInt64((element.End * timeBase))}");
                ffMetadataContent.AppendLine($"title={element.Name}");
                ffMetadataContent.AppendLine();
            }
            File.WriteAllText(Path.Combine(path, FFMETADATAFILE), ffMetadataContent.ToString());
        }

        catch (Exception e)
        {
            LoggingWrapper.Error(e, "Could not write mp4 metadata playlist.");
            return false;
        }

        return true;
    }

    private string ValidPathName(string name)
    {
        return name;
    }

    private void AddOutputArguments(FFMpegArgumentOptions options)
    {
        // Sets the HLS options of the global recording from the hlsTime setting.
        options.WithArgument(new HlsArguments(_hlsTime));
    }
    private void AddExportArguments(FFMpegArgumentOptions options)
    { options.WithVideoCodec(_exportVCodec)
            .WithAudioCodec(_exportACodec);
        // A bitrate of zero or less leaves the bitrate choice to ffmpeg.
        if (_exportVRate > 0)
        {
            options.WithVideoBitrate(_exportVRate);
        }

        // Only set when CreateMp4Playlist succeeded, matching the second input added in
        // ExportSingleSkater.
        if (_withMetadata)
        {
            options.WithArgument(new MapMetadataArgument());
        }
    }

    /// <summary>
    /// Rebuilds the whole skater playlist from the collected segment names, giving every entry a
    /// duration of 1 s and closing the list with ENDLIST, so each written version is complete on
    /// its own.
    /// </summary>
    private void CreateSkaterPlaylist()
    {
        var playlistContent = new StringBuilder();
        
        playlistContent.AppendLine("#EXTM3U");
        playlistContent.AppendLine("#EXT-X-VERSION:3");
        playlistContent.AppendLine("#EXT-X-TARGETDURATION:1");
        playlistContent.AppendLine("#EXT-X-MEDIA-SEQUENCE:0");
        playlistContent.AppendLine("#EXT-X-PLAYLIST-TYPE:EVENT");
        foreach (var file in _currentPlaylistFiles)
        {
            playlistContent.AppendLine($"#EXTINF:1.000000,");
            if (_recordingSkaterOnly)
            {
                playlistContent.AppendLine($"{file}");
            }
            else
            {
                // In a global recording the segments sit one folder above the competitor subfolder
                // that holds this playlist.
                playlistContent.AppendLine($"../{file}");
            }
        }
        playlistContent.AppendLine("#EXT-X-ENDLIST");
        // Overwrites the file on every new segment.
        File.WriteAllText(_currentLocalPlaylistPath, playlistContent.ToString());
    }
    /// <summary>
    /// Builds ExportPath/Competition/"Category Segment"/"StartOrder Name NOC.mp4" and creates the
    /// folder if it is missing.
    /// </summary>
    private string GetOutputVideoPath(int competitorId)
    {
        var competitionEvent = RecordingState.Item.CurrentEvent;
        var segment = competitionEvent.SegmentConfiguration;
      
        // The short competition name is preferred when it is set.
        var competitionPath = string.IsNullOrEmpty(segment.CompetitionShortName) ?
            RemoveIllegalFileNameChars(segment.CompetitionName): RemoveIllegalFileNameChars(segment.CompetitionShortName);
        var segmentPath = RemoveIllegalFileNameChars(segment.CategoryName)+" "+RemoveIllegalFileNameChars(segment.SegmentName);
        var directoryInfo = new DirectoryInfo(Path.Combine(_exportPath, competitionPath, segmentPath));
        if (!directoryInfo.Exists)
        {
            directoryInfo.Create();
        }

        var competitor = competitionEvent.StartList.FirstOrDefault(dto => dto.Id == competitorId);
        // Start order 7 gives "07" with up to 99 entries and "007" with more; a slash in the name
        // becomes a dash before invalid characters are stripped. An id not found in the start list
        // leaves all three parts empty.
        var competitorName = (competitionEvent.StartList.Count<=99 ?$"{competitor?.StartOrder:00}":$"{competitor?.StartOrder:000}")
            + " " +
            RemoveIllegalFileNameChars(competitor?.Name.Replace('/', '-')) + " " +
            RemoveIllegalFileNameChars(competitor?.NocCode);
        return Path.Combine(directoryInfo.FullName, competitorName+".mp4");
    }

    /// <summary>
    /// Drops every character the platform rejects in file names; null or empty input gives an empty
    /// string.
    /// </summary>
    private static string RemoveIllegalFileNameChars(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        return new string(input.Where(c => !invalid.Contains(c)).ToArray());
    }

    /// <summary>
    /// Only the listed keys update fields; other names are only logged. bool.Parse and int.Parse
    /// throw on unparsable text, unlike the TryParse used for exportVRate.
    /// </summary>
    private void SettingsProfileOnValueChanged(object sender, SettingItemChangedEventArgs e)
    {
        LoggingWrapper.Info($"Reloaded web server settings for {e.SettingItemName}");
        var value = e.SettingItem.Value;
        switch (e.SettingItemName)
        {
            case "binPath":
                _binPath = Path.GetFullPath(value);
                break;
            case "workingPath":
                _workingPath = Path.GetFullPath(value);
                break;
            case "exportPath":
                _exportPath = Path.GetFullPath(value);
                break;
            case "exportVCodec":
                _exportVCodec = value;
                break;
            case "exportACodec":
                _exportACodec = value;
                break;
            case "exportVRate":
                if (int.TryParse(value, out var bitrate))
                {
                    _exportVRate = bitrate;
                }
                break;
            case "autoExport":
                _autoExport = bool.Parse(value);
                break;
            case "forceTCP":
                _forceTcp =  bool.Parse(value);
                break;
            case "forceMulticast":
                _forceMulticast = bool.Parse(value);
                break;
            case "forceMinMaxPort":
                _forcePorts = bool.Parse(value);
                break;
            case "hlsTime":
                _hlsTime = int.Parse(value);
                break;
            case "addRecordingOffset":
                _addRecordingOffset = int.Parse(value);
                break;
        }
    }

    /// <summary>
    /// Placeholder assigned before CancellableThrough so the field is never left in an undefined
    /// state.
    /// </summary>
    private void DoNothing()
    {
    }

    /// <summary>
    /// Runs on the watcher's thread for each new segment; the lock keeps additions, rewrites and
    /// the clear in StopPlaylistCreation from interleaving.
    /// </summary>
    private void WatcherOnCreated(object sender, FileSystemEventArgs e)
    {
        // Single skater playlist creation
        if(string.IsNullOrEmpty(_startSegment) )
        {
            // Single Skater recording - start segment is first segment recorded for skater
            _startSegment = e.Name;
        }
        lock (_currentPlaylistFiles)
        {
            _currentPlaylistFiles.Add(e.Name);
            LoggingWrapper.Info("File created: " + e.Name);
            CreateSkaterPlaylist();
        }
    }


    /// <summary>
    /// Reads every setting in order; an exception from a Parse call skips the remaining reads, is
    /// only logged and leaves those fields at their defaults.
    /// </summary>
    private void SetSettingsProfile(IConfigurationSettingsProfileHandler settingsProfile)
    {
        SettingsProfile = settingsProfile;
        try
        {
            _workingPath = SettingsProfile.GetValue("workingPath");
            _workingPath = Path.GetFullPath(_workingPath);

            _exportPath = SettingsProfile.GetValue("exportPath");
            _exportPath = Path.GetFullPath(_exportPath);
            _exportVCodec = SettingsProfile.GetValue("exportVCodec");
            _exportACodec = SettingsProfile.GetValue("exportACodec");
            if (int.TryParse(SettingsProfile.GetValue("exportVRate"), out var bitrate))
            {
                _exportVRate = bitrate;
            }
            _autoExport = bool.Parse(SettingsProfile.GetValue("autoExport"));
            _streamUrl = SettingsProfile.GetValue("streamUrl");
            _binPath = Path.GetFullPath(SettingsProfile.GetValue("binPath"));
            _forceMulticast = bool.Parse(SettingsProfile.GetValue("forceMulticast"));
            _forceTcp = bool.Parse(SettingsProfile.GetValue("forceTCP"));
            _forcePorts = bool.Parse(SettingsProfile.GetValue("forceMinMaxPort"));
            // Falls back to 1-second segments, no AutoTag and no extra offset when these values
            // are missing or invalid.
            _hlsTime= int.TryParse(SettingsProfile.GetValue("hlsTime"), out var value) ? value : 1;
            _isAutoTaggingEnabled = bool.TryParse(SettingsProfile.GetValue("autoTag"), out var isAutoTag) && isAutoTag;
            _addRecordingOffset = int.TryParse(SettingsProfile.GetValue("addRecordingOffset"), out var offset) ? offset : 0;

        }
        catch (Exception e)
        {
            LoggingWrapper.Error(e, "RecordManager.SetSettingsProfile");
        }
    }
}
