/*
 * Defines one kind of deduction a segment offers, as SegmentConfiguration.SegmentDeductions lists
 * it: its name and description, who gives it, whether it is a majority deduction, and a list of
 * decimal values. Every member is marked required.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "Deduction")]
    public class DeductionDto
    {
        [DataMember(Name = "Description", IsRequired = true)]
        public string Description { get; set; }

        [DataMember(Name = "GivenBy", IsRequired = true)]
        public GivenBy GivenBy { get; set; }

        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "IsMajorityDeduction", IsRequired = true)]
        public bool IsMajorityDeduction { get; set; }

        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "Values", IsRequired = true)]
        public List<decimal> Values { get; set; }
    }
}
