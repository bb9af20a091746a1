using AutoMapper;
using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.State;

namespace DradeZa.FigureSkating.Scoring.WebService.Hubs;

/// <summary>
/// Transforms the internal <see cref="RecordingState"/> and <see cref="SingleJudgingState"/> objects to the API dtos
/// </summary>
public class ScoringHubMappingProfile : Profile
{
    /// <summary>
    /// The playlist members differ in name, so they are mapped explicitly. All other members map
    /// only where the names match.
    /// </summary>
    public ScoringHubMappingProfile()
    {
        CreateMap<RecordingState, RecordingStateDto>()
            .ForMember(x => x.LivePlaylistUri, opt => opt.MapFrom(x => x.GlobalPlaylistPath))
            .ForMember(x => x.CompetitorPlaylistUri, opt => opt.MapFrom(x => x.CurrentSkaterPlaylistPath));

        // No explicit member rules, so only members with matching names are copied.
        CreateMap<SingleJudgingState, JudgeScoreStateDto>();
    }
}
