namespace DradeZa.FigureSkating.Scoring.WebService.Recording.AutoTag;

/// <summary>
/// Configuration for automatic video element tagging based on CutIn timing from ISU ScoreSheets
/// </summary>
public class AutoTagConfiguration
{
    /// <summary>
    /// List of element type specifications. Each type can have its own offset timing.
    /// </summary>
    public List<CutInSpec> ElementTypes { get; set; } = [];
    /// <summary>
    /// Default offset in seconds added to CutIn time if no value set by CutInSpec.
    /// Accounts for video buffer delay and ISU registration timing.
    /// </summary>
    public int DefaultOffset { get; set; } = 3;
}
