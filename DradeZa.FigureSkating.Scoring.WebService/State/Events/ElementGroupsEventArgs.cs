/*
 * Event data pairing a category group with its list of element group DTOs. Both are public fields
 * that handlers can replace, and the list is stored as passed.
 */
using System;
using System.Collections.Generic;
using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Events
{
    public class ElementGroupsEventArgs : EventArgs
    {
        public CategoryGroup CategoryGroup;

        public List<ElementGroupDto> ElementGroups;

        public ElementGroupsEventArgs(CategoryGroup catGroup, List<ElementGroupDto> elGroups)
        {
            CategoryGroup = catGroup;
            ElementGroups = elGroups;
        }
    }
}
