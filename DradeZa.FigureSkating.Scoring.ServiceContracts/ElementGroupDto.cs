/*
 * Describes one group of elements as GetElementGroupInformation returns it for a category group
 * and segment. It carries a required CategoryGroup and Shortname, display texts, an
 * ElementGroupType, the segment types and category levels it applies to, and its element and
 * option definitions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.FigureSkating.Scoring.ServiceContracts
{
    [DataContract(Name = "ElementGroupDto")]
    public class ElementGroupDto
    {
        [DataMember(Name = "CategoryGroup", IsRequired = true)]
        public CategoryGroup CategoryGroup { get; set; }

        [DataMember(Name = "Dance")]
        public string Dance { get; set; }

        [DataMember(Name = "Name")]
        public string Name { get; set; }

        [DataMember(Name = "UiText")]
        public string UiText { get; set; }

        [DataMember(Name = "Shortname", IsRequired = true)]
        public string Shortname { get; set; }

        /// <summary>
        /// ElementGroupType is not required; an absent value reads Simple, the enum's member 0.
        /// </summary>
        [DataMember(Name = "ElementGroupType")]
        public ElementGroupType ElementGroupType { get; set; }

        [DataMember(Name = "Sort")]
        public string Sort { get; set; }

        [DataMember(Name = "UiGroup")]
        public string UiGroup { get; set; }

        /// <summary>
        /// SegmentTypes, CategoryLevels, ElementList and OptionList are all optional and have no
        /// initializer, so a group that omits them holds null lists, not empty ones.
        /// </summary>
        [DataMember(Name = "SegmentTypes")]
        public List<SegmentType> SegmentTypes { get; set; }

        [DataMember(Name = "CategoryLevels")]
        public List<CategoryLevel> CategoryLevels { get; set; }

        [DataMember(Name = "ElementList")]
        public List<ElementDefinitionDto> ElementList { get; set; }

        [DataMember(Name = "OptionList")]
        public List<ElementOptionDefinitionDto> OptionList { get; set; }
    }
}
