/*
 * Declares the hub contract between the scoring server and the FSM in both directions, plus a
 * response shape that pairs a message with an HTTP status. On the FSM side, every Get call except
 * GetFsmStatus takes a segment id. On the server side, calls aimed at one judge take an int
 * judgeId rather than a JudgeDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    /// <summary>
    /// Hub methods the scoring server invokes on the FSM, by segment id and judge.
    /// </summary>
    public interface IScoringServerToFsm
    {
        Task<List<ElementTypeDto>> GetCustomElementTypes(CategoryGroup categoryGroup, int segmentId);

        Task<string> GetCustomLayout(int segmentId);

        Task<List<ElementGroupDto>> GetElementGroupInformation(CategoryGroup categoryGroup, int segmentId);

        Task<EventDto> GetEventInformation(int segmentId);

        Task<FsmStatusDto> GetFsmStatus();

        Task Help(int judgeId);

        Task<ScoresConfirmedDto> ScoresConfirmed(JudgeDto judge, bool confirmed);

        /// <summary>
        /// UpdateComponents, UpdateDeductions and UpdateElementGoe each take a list plus a JudgeDto
        /// and return a list of the same DTO type.
        /// </summary>
        Task<List<ComponentScoreDto>> UpdateComponents(List<ComponentScoreDto> components, JudgeDto judge);

        Task<EmptyDto> UpdateCutterTimes(List<ElementDto> elements);

        Task<List<DeductionScoreDto>> UpdateDeductions(List<DeductionScoreDto> deductions, JudgeDto judge);

        Task<List<ElementScoreDto>> UpdateElementGoe(List<ElementScoreDto> elementScores, JudgeDto judge);

        /// <summary>
        /// init and verify default to false; because they are optional parameters, those defaults
        /// are compiled into each caller.
        /// </summary>
        Task<List<ElementDto>> UpdateElements(List<ElementDto> elements, bool init = false, bool verify = false);

        Task UpdatePanelStatus(PanelStateDto panelState);
    }

    /// <summary>
    /// Notifications the FSM pushes to the scoring server; none return data.
    /// </summary>
    public interface IScoringServer
    {
        Task BonusChanged(BonusDto bonusDto);

        /// <summary>
        /// isInitDevice defaults to true here, but SegmentChanged gives it no default, so callers
        /// of SegmentChanged must always pass it.
        /// </summary>
        Task CurrentSkaterChanged(int skaterId, bool isInitDevice = true);

        Task CurrentStateChanged(PerformanceState performanceState);

        Task ElementsAuthorized();

        Task EnableFeatures(IDictionary<PermissionForScoringFeatureDto, bool> permissions);

        Task ForceAction(ForceActionDto action, MessageReceiverDto sendTo);

        Task FreeTextMessage(int judgeId, string message);

        Task HelpResolved(int judgeId);

        /// <summary>
        /// HideScreen, LockScreen and HurryUp take a judgeId, while their All forms take none.
        /// </summary>
        Task HideScreen(bool isBackup, int judgeId, bool isHidden);

        Task HideScreenAll(bool isBackup, bool isHidden);

        Task HurryUp(int judgeId);

        Task HurryUpAll();

        Task LockScreen(int judgeId, bool isLocked);

        Task LockScreenAll(bool isLocked);

        Task ResetElementsAuthorized();

        Task ResetScoresConfirmed(int judgeId);

        Task RunningTime(string time);

        Task SecondHalfChanged(bool isSecondHalf);

        Task SegmentChanged(int segmentId, bool isInitDevice);
    }

    public interface IServerResponse
    {
        string Message { get; set; }
        System.Net.HttpStatusCode StatusCode { get; set; }
    }
}
