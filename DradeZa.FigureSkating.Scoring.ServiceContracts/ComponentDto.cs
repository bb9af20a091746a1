/*
 * Defines one component a segment scores, by required id, name and description;
 * SegmentConfiguration.SegmentComponents holds a list of these.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "Component")]
    public class ComponentDto
    {
        [DataMember(Name = "Id", IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Name = "Name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "Description", IsRequired = true)]
        public string Description { get; set; }
    }
}
