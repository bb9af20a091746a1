using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;

/// <summary>
/// State for judging stations. Provides events to observe returning state updates.
/// </summary>
public interface IJudgingState
{
    /// <summary>
    /// The current judging state.
    /// </summary>
    JudgingState Item { get; }

    /// <summary>
    /// Raised, when the overall current status has changed.
    /// </summary>
    event EventHandler? CurrentStatusChanged;

    /// <summary>
    /// Can be used to make sure, that there are lists of Element-, Deduction- and ComponentScores initialized
    /// for the respective judge (based on judge order).
    /// </summary>
    /// <param name="judgeOrder"></param>
    void EnsureListsForJudgeOrder(in int judgeOrder);

    /// <summary>
    /// Raised, when the judging state for any judge or expert changes.
    /// </summary>
    event EventHandler<OfficialEventArgs> JudgingStateChanged;

    /// <summary>
    /// Raised, when the overall panel state changes.
    /// </summary>
    event EventHandler<OfficialEventArgs> PanelStateChanged;

    /// <summary>
    /// Replaces the state of another operator console.
    /// </summary>
    /// <param name="judgeOrder"></param>
    /// <param name="state"></param>
    void ReplaceJudgeState(int judgeOrder, SingleJudgingState state);

    /// <summary>
    /// Resets the current sequential mode competitor. Has no effect in start order mode.
    /// </summary>
    void ResetStandaloneCompetitor();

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
    /// <param name="atInit">Signals, that the state is reset due to an initialization</param>
    /// <param name="forwardToRemoteServer">Indicates, that the state should be forwarded to the centralized synchronization service</param>
    void SetCurrentEvent(EventDto? evt, bool atInit, bool forwardToRemoteServer);

    /// <summary>
    /// Updates component scores for a judge.
    /// </summary>
    /// <param name="judge"></param>
    /// <param name="scores"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateComponentScores(JudgeDto judge, List<ComponentScoreDto> scores, bool forwardToRemoteServer);

    /// <summary>
    /// Updates deductions for a judge.
    /// </summary>
    /// <param name="judge"></param>
    /// <param name="scores"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateDeductions(JudgeDto judge, List<DeductionScoreDto> scores, bool forwardToRemoteServer);

    /// <summary>
    /// Updates element goes for a judge.
    /// </summary>
    /// <param name="judge"></param>
    /// <param name="scores"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateElementGoes(JudgeDto judge, List<ElementScoreDto> scores, bool forwardToRemoteServer);

    /// <summary>
    /// Updates the element authorization status.
    /// </summary>
    /// <param name="confirmed"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateElementsAuthorized(bool confirmed, bool forwardToRemoteServer);

    /// <summary>
    /// Updates additional expert deductions.
    /// </summary>
    /// <param name="scores"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateExpertDeductions(List<DeductionScoreDto> scores, bool forwardToRemoteServer);

    /// <summary>
    /// Triggers an audio alert with help request flag on judging stations.
    /// </summary>
    /// <param name="judge"></param>
    /// <param name="requested"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateHelpRequest(JudgeDto judge, bool requested, bool forwardToRemoteServer);

    /// <summary>
    /// Updates the overall panel status.
    /// </summary>
    /// <param name="panelState"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdatePanelStatus(PanelStateDto panelState, bool forwardToRemoteServer);

    /// <summary>
    /// Updates scores confirmation for a judging station.
    /// </summary>
    /// <param name="judge"></param>
    /// <param name="confirmed"></param>
    /// <param name="forwardToRemoteServer"></param>
    void UpdateScoresConfirmed(JudgeDto judge, bool confirmed, bool forwardToRemoteServer);
}
