using DradeZa.FigureSkating.Scoring.ServiceContracts;
using DradeZa.FigureSkating.Scoring.WebService.State.Events;

namespace DradeZa.FigureSkating.Scoring.WebService.State.Interfaces;

/// <summary>
/// Wrapper around the client library for accessing the configuration data.
/// </summary>
public interface IFskConfiguration
{
    /// <summary>
    /// Raised, when the element groups in memory change.
    /// </summary>
    event EventHandler<ElementGroupsEventArgs> ElementGroupsChanged;

    /// <summary>
    /// Stores the element groups of another instance to the disk.
    /// </summary>
    /// <param name="catGroup"></param>
    /// <param name="elGroups"></param>
    void SaveElementGroupsToDisk(CategoryGroup catGroup, List<ElementGroupDto> elGroups);

    /// <summary>
    /// Loads the previously persisted element groups and puts them into the memory.
    /// </summary>
    /// <param name="catGroup"></param>
    /// <returns></returns>
    List<ElementGroupDto> LoadElementGroupsFromDisk(CategoryGroup catGroup);

    /// <summary>
    /// Loads the element groups for a segment.
    /// </summary>
    /// <param name="segmentConf"></param>
    /// <returns></returns>
    List<ElementGroupDto> LoadElementGroupsFromDisk(SegmentConfiguration segmentConf);

    /// <summary>
    ///  If enabled, distributes the current element types and element groups via WebSockets to all participants.
    ///  Typically used by the change-make device during remote synchronization.
    /// </summary>
    /// <param name="catGroup"></param>
    /// <param name="elGroups"></param>
    void SendUpdate(CategoryGroup catGroup, List<ElementGroupDto> elGroups);

    /// <summary>
    /// Returns the category group for any given pairing of category type and segment type.
    /// Returns UNKNOWN for unsupported pairings.
    /// </summary>
    /// <param name="categoryType"></param>
    /// <param name="segmentType"></param>
    /// <returns></returns>
    CategoryGroup GetCategoryGroup(CategoryType categoryType, SegmentType segmentType);

    /// <summary>
    /// Returns the category group for a given segment configuration.
    /// </summary>
    /// <param name="segmentConf"></param>
    /// <returns></returns>
    CategoryGroup GetCategoryGroup(SegmentConfiguration segmentConf);

    /// <summary>
    /// Updates the given element types and stores them to disk. Element groups have to be updated separately.
    /// </summary>
    /// <param name="catGroup"></param>
    /// <param name="elTypes"></param>
    void UpdateCustomElementTypes(CategoryGroup catGroup, List<ElementTypeDto> elTypes);

    /// <summary>
    /// Loads persisted element types from file.
    /// </summary>
    /// <param name="catGroup"></param>
    void LoadElementTypesFromDisk(CategoryGroup catGroup);
}
