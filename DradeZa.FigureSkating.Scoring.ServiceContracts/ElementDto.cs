/*
 * Describes one element as it moves between the scoring server and the FSM through UpdateElements
 * and UpdateCutterTimes, and as SegmentConfiguration.SegmentElements and
 * RecordingStateDto.Elements hold it. Only Id is required and every other member is nullable, so
 * for any field the sender left out the receiver sees null, not 0 or false.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ElementDto")]
    public class ElementDto
    {
        [DataMember(Name = "End")]
        public decimal? End { get; set; }

        [DataMember(Name = "ExecutionTime")]
        public decimal? ExecutionTime { get; set; }

        [DataMember(Name = "FallIn")]
        public int? FallIn { get; set; }

        /// <summary>
        /// Both change flags are bool?, so null means the flag was not sent, which is different
        /// from false.
        /// </summary>
        [DataMember(Name = "HasChanged")]
        public bool? HasChanged { get; set; }

        [DataMember(Name = "HasChangedJudgeIceDance")]
        public bool? HasChangedJudgeIceDance { get; set; }

        /// <summary>
        /// Id is a string, as in ElementScoreDto and ElementDefinitionDto, while most other DTOs
        /// here use int ids.
        /// </summary>
        [DataMember(Name = "Id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "Info")]
        public string Info { get; set; }

        [DataMember(Name = "Info1")]
        public string Info1 { get; set; }

        [DataMember(Name = "Info2")]
        public string Info2 { get; set; }

        [DataMember(Name = "Info3")]
        public string Info3 { get; set; }

        [DataMember(Name = "Info4")]
        public string Info4 { get; set; }

        [DataMember(Name = "IsNoValue")]
        public bool? IsNoValue { get; set; }

        [DataMember(Name = "IsSecondHalf")]
        public bool? IsSecondHalf { get; set; }

        [DataMember(Name = "Name")]
        public string Name { get; set; }

        [DataMember(Name = "NameNoLevel")]
        public string NameNoLevel { get; set; }

        [DataMember(Name = "NameNoLevelJudge")]
        public string NameNoLevelJudge { get; set; }

        [DataMember(Name = "Order")]
        public int? Order { get; set; }

        /// <summary>
        /// Null here means the state was not sent, which is different from ElementReviewState.None,
        /// whose value is 0.
        /// </summary>
        [DataMember(Name = "ReviewState")]
        public ElementReviewState? ReviewState { get; set; }

        [DataMember(Name = "Start")]
        public decimal? Start { get; set; }
    }
}
