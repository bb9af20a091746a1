using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;

/// <summary>
/// State for recording stations. Provides events to observe returning state updates.
/// State can only be changed locally, but the service offers methods to establish a replica of another recording station.
/// </summary>
public interface IRecordingState
{
    /// <summary>
    /// The current competitor.
    /// </summary>
    CompetitorDto? CurrentCompetitor { get; set; }

    /// <summary>
    /// The current event.
    /// </summary>
    EventDto? CurrentEvent { get; set; }

    /// <summary>
    /// The current recording state.
    /// </summary>
    RecordingState Item { get; }

    /// <summary>
    /// Indicates, whether the scoring hot backup is active.
    /// </summary>
    bool ScoringHotBackup { get; }

    /// <summary>
    /// Indicates, whether the FSM hot backup is active.
    /// </summary>
    bool FsmHotBackup { get; }

    /// <summary>
    /// Raised, when the overall current status has changed.
    /// </summary>
    event EventHandler? CurrentStatusChanged;

    /// <summary>
    /// Raised, when the recording state changes.
    /// </summary>
    event EventHandler<OfficialEventArgs> StateChanged;

    /// <summary>
    /// Enables given features without touching the other features.
    /// </summary>
    /// <param name="permissions">The features to enable</param>
    void EnableFeatures(IDictionary<PermissionForScoringFeatureDto, bool> permissions);

    /// <summary>
    /// Orders elements by their starting time.
    /// </summary>
    /// <param name="forwardToRemoteServer"></param>
    void OrderElements(bool forwardToRemoteServer);

    /// <summary>
    /// Resets the current sequential mode competitor. Has no effect in start order mode.
    /// </summary>
    void ResetStandaloneCompetitor();

    /// <summary>
    /// Saves the current recording state as a reusable segment template.
    /// </summary>
    void SaveAsSegmentTemplate();

    /// <summary>
    /// Sets the current competitor. If another competitor is selected, the state is reset.
    /// </summary>
    /// <param name="competitor"></param>
    /// <param name="forwardToRemoteServer"></param>
    void SetCurrentCompetitor(CompetitorDto? competitor, bool forwardToRemoteServer);

    /// <summary>
    /// Sets the current event. If another event is selected, the state is reset.
    /// </summary>
    /// <param name="evt"></param>
    /// <param name="forwardToRemoteServer"></param>
    void SetCurrentEvent(EventDto? evt, bool forwardToRemoteServer);

    /// <summary>
    /// Sets the overall performance state.
    /// </summary>
    /// <param name="performanceState"></param>
    /// <param name="forwardToRemoteServer"></param>
    void SetPerformanceState(PerformanceState performanceState, bool forwardToRemoteServer);

    /// <summary>
    /// Sets the state from a remote sync source.
    /// </summary>
    /// <param name="data"></param>
    void SetFromRemoteSync(RecordingStateDto data);

    /// <summary>
    /// Persists a playlist path for future browser playlist restoration.
    /// </summary>
    /// <param name="path"></param>
    void SetGlobalPlaylist(string path);

    /// <summary>
    /// Sets, whether recording or replay is going on.
    /// </summary>
    /// <param name="status"></param>
    void SetGlobalRecordingStatus(bool status);

    /// <summary>
    /// Sets, whether this is an init device for syncing.
    /// </summary>
    /// <param name="isInitDevice">Yes, ot not.</param>
    void SetIsInitDevice(bool isInitDevice);

    /// <summary>
    /// Sets, whether the given skater is "recording", i.e. skating or not.
    /// </summary>
    /// <param name="status"></param>
    /// <param name="playlistPath"></param>
    /// <param name="startTime"></param>
    /// <param name="endTime"></param>
    void SetSkaterRecordingStatus(bool status, string playlistPath, DateTime? startTime, DateTime? endTime);

    /// <summary>
    /// Updates an element, e.g. to start the recording.
    /// </summary>
    /// <param name="element"></param>
    void UpdateElement(ElementDto element);

    /// <summary>
    /// Update the element list. The order of the list is taken as new order.
    /// </summary>
    /// <param name="elements"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateElements(IList<ElementDto> elements, bool forwardToRemoteServer);

    /// <summary>
    /// Loads a previously saved segment template.
    /// </summary>
    /// <param name="catGroup"></param>
    /// <param name="segType"></param>
    /// <param name="level"></param>
    void LoadSegmentTemplate(CategoryGroup catGroup, SegmentType segType, CategoryLevel level);
}
