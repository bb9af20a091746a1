using DradeZa.FigureSkating.Scoring.ServiceContracts;

namespace DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;

/// <summary>
/// Interface for ISU auto-tagging functionality.
/// Automatically assigns video tags based on ISU technical rules.
/// </summary>
public interface IAutoTagManager
{
    /// <summary>
    /// Gets whether auto-tagging is enabled.
    /// </summary>
    bool IsAutoTaggingEnabled { get; }

    /// <summary>
    /// Reloads auto-tagging rules from configuration.
    /// </summary>
    /// <returns>True if rules were successfully loaded.</returns>
    bool ReloadConfig();

    /// <summary>
    /// Determines the appropriate tag type for an element.
    /// </summary>
    /// <param name="element">The element to evaluate.</param>
    /// <param name="segment">Optional segment configuration for segment-specific rules.</param>
    /// <returns>Tag type, or null if no tag should be added.</returns>
    string? GetAutoTagType(ElementDto element, SegmentConfiguration? segment = null);

    /// <summary>
    /// Called when an element is modified (createUpdate).
    /// Removes tags from previous element and adds tags to current element if needed.
    /// </summary>
    /// <param name="element">The current element.</param>
    /// <param name="previousElement">The previous element state (before modification).</param>
    /// <param name="segment">Optional segment configuration for segment-specific rules.</param>
    void ProcessElementUpdate(ElementDto element, ElementDto? previousElement, SegmentConfiguration? segment);

    /// <summary>
    /// Enables or disables auto-tagging.
    /// </summary>
    /// <param name="value">True to enable, false to disable.</param>
    void SetAutoTaggingPermitted(bool value);
}
