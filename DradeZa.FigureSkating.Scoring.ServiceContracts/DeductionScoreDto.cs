/*
 * Records one judge's deduction for one competitor together with a DeductionDtoId, as
 * UpdateDeductions sends and returns it and CompetitorDto.DeductionScores lists it.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "DeductionScore")]
    public class DeductionScoreDto
    {
        [DataMember(Name = "CompetitorId", IsRequired = true)]
        public int CompetitorId { get; set; }

        /// <summary>
        /// Count, FallIn, FallOut and Score are optional value types, so an absent one reads 0 and
        /// cannot be told apart from a 0 that was actually sent.
        /// </summary>
        [DataMember(Name = "Count", IsRequired = false)]
        public int Count { get; set; }

        [DataMember(Name = "DeductionDtoId", IsRequired = true)]
        public int DeductionDtoId { get; set; }

        [DataMember(Name = "FallIn", IsRequired = false)]
        public int FallIn { get; set; }

        [DataMember(Name = "FallOut", IsRequired = false)]
        public int FallOut { get; set; }

        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "JudgeId", IsRequired = true)]
        public int JudgeId { get; set; }

        [DataMember(Name = "Score", IsRequired = false)]
        public double Score { get; set; }
    }
}
