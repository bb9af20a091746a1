/*
 * Pairs an option code with its description; ElementGroupDto.OptionList holds these, and neither
 * member is marked required.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ElementOptionDefinitionDto
    {
        [DataMember(Name = "Code")]
        public string Code { get; set; }
        [DataMember(Name = "Description")]
        public string Description { get; set; }
    }
}
