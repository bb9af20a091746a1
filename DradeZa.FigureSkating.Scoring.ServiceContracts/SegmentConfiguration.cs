/*
 * Describes one segment's setup as EventDto and ScoringServerStateDto carry it. It holds the
 * required category level, category type, segment type and verification rule, optional names, and
 * the components, deductions, elements and dance short names the segment uses.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{

    public class SegmentConfiguration
    {
        /// <summary>
        /// A new instance holds Junior, Men, Short and Isu in its four required enums until they
        /// are set, since each of those is member 0 of its enum.
        /// </summary>
        [DataMember(Name = "CategoryLevel", IsRequired = true)]
        public CategoryLevel CategoryLevel { get; set; }

        [DataMember(Name = "CategoryName", IsRequired = false)]
        public string CategoryName { get; set; }

        [DataMember(Name = "CategoryType", IsRequired = true)]
        public CategoryType CategoryType { get; set; }

        [DataMember(Name = "CompetitionName", IsRequired = false)]
        public string CompetitionName { get; set; }

        [DataMember(Name = "CompetitionShortName", IsRequired = false)]
        public string CompetitionShortName { get; set; }

        /// <summary>
        /// The four optional lists have no initializer, so each reads null, not empty, when
        /// omitted.
        /// </summary>
        [DataMember(Name = "DanceShortNames", IsRequired = false)]
        public List<string> DanceShortNames { get; set; }

        [DataMember(Name = "SegmentComponents", IsRequired = false)]
        public List<ComponentDto> SegmentComponents { get; set; }

        [DataMember(Name = "SegmentDeductions", IsRequired = false)]
        public List<DeductionDto> SegmentDeductions { get; set; }

        [DataMember(Name = "SegmentElements", IsRequired = false)]
        public List<ElementDto> SegmentElements { get; set; }

        [DataMember(Name = "SegmentName", IsRequired = false)]
        public string SegmentName { get; set; }

        [DataMember(Name = "SegmentType", IsRequired = true)]
        public SegmentType SegmentType { get; set; }

        [DataMember(Name = "VerificationRule", IsRequired = true)]
        public VerificationRule VerificationRule { get; set; }
    }
}
