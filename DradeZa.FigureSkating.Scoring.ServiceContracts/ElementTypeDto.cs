/*
 * Pairs an abbreviation with a type code; GetCustomElementTypes returns a list of these.
 */
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    public class ElementTypeDto
    {
        [DataMember(Name = "Abbreviation")]
        public string Abbreviation { get; set; }
        [DataMember(Name = "TypeCode")]
        public string TypeCode { get; set; }
    }
}
