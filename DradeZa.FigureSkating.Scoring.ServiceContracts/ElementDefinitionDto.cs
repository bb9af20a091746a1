/*
 * Describes one element an ElementGroupDto offers in its ElementList, with a string Id and an int
 * Level. Only Id is marked required, and Level reads 0 when it is absent.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ElementDefinitionDto
    {
        [DataMember(Name = "Id", IsRequired = true)]
        public string Id { get; set; }
        [DataMember(Name = "Name")]
        public string Name { get; set; }
        [DataMember(Name = "UiText")]
        public string UiText { get; set; }
        [DataMember(Name = "Shortname")]
        public string Shortname { get; set; }
        [DataMember(Name = "Level")]
        public int Level { get; set; }
    }
}
