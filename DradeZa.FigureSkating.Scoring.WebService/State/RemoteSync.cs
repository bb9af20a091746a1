/*
 * Plain containers for exchanging state with a remote server. RemoteSyncDto bundles optional parts
 * of the scoring state, and any of them may be null.
 */
namespace DradeZa.FigureSkating.Scoring.WebService.State
{
    using ServiceContracts;

    public class RemoteEventSyncDto
    {
        public EventDto? CurrentEvent { get; set; }

        public CompetitorDto? CurrentCompetitor { get; set; }
    }

    public class RemoteSyncDto
    {
        public SingleJudgingState? SingleJudgingState { get; set; }

        public Events.OfficialEventArgs? OfficialEventArgs { get; set; }

        public List<DeductionScoreDto>? ExpertDeductions { get; set; }

        public PanelStateDto? PanelState { get; set; }
        
        public RecordingStateDto? RecordingState { get; set; }
    }

    /// <summary>
    /// The score and deduction lists start empty rather than null, so a freshly created instance
    /// can be read without null checks.
    /// </summary>
    public class SingleJudgingState
    {
        public List<ComponentScoreDto> ComponentScores { get; set; } = [];

        public CompetitorDto? CurrentCompetitor { get; set; }

        public EventDto? CurrentEvent { get; set; }

        public List<DeductionScoreDto> Deductions { get; set; } = [];

        public List<ElementScoreDto> ElementGoes { get; set; } = [];

        public bool ScoresConfirmed { get; set; }
    }
}
