/*
 * Starts and stops recording and playlist creation for an event and competitor id pair, exports a
 * single skater, and exposes the recording directory and the process state.
 */
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Recording;

public interface IRecordManager
{
    void StartPlaylistCreation(int eventId, int competitorId);
    void StartRecording(int eventId, int competitorId);
    void StopPlaylistCreation();
    void StopRecording(bool force = false);

    /// <summary>
    /// RemoteSyncController calls this with autoExportOnly and cancelPrevious both set to true.
    /// </summary>
    Action ExportSingleSkater(bool autoExportOnly, int eventId, int competitorId, bool cancelPrevious);
    DirectoryInfo DirectoryInfoRecording { get; }
    ProcessStateDto GetProcessState();
}
