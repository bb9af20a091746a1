/*
 * Records one judge's double Score under an Id for one competitor; UpdateComponents sends and
 * returns lists of these, and CompetitorDto.ComponentScores holds them. All four members are
 * required.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ComponentScore")]
    public class ComponentScoreDto
    {
        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "JudgeId", IsRequired = true)]
        public int JudgeId { get; set; }

        [DataMember(Name = "Score", IsRequired = true)]
        public double Score { get; set; }

        [DataMember(Name = "CompetitorId", IsRequired = true)]
        public int CompetitorId { get; set; }
    }
}
