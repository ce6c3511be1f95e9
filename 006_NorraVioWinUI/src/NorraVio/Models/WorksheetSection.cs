/*
 * One ordered section of a worksheet, tied to it by WorksheetId and placed by SortOrder. The first
 * group of fields holds stored content and optional limits such as Points and ItemLimit, which are
 * null when unset. The second group holds display strings that all default to empty and are filled
 * in from outside.
 */
namespace NorraVio.Models;

public sealed class WorksheetSection : EntityBase
{
    public string WorksheetId { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string SectionType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Instructions { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? MaterialId { get; set; }
    public int? Points { get; set; }
    public int? ItemLimit { get; set; }
    public string? ItemSelection { get; set; }
    public string? SolutionReferenceId { get; set; }
    public string? SolutionReference { get; set; }
    public bool IsGeneratedCustomSection { get; set; }
    public bool CanSaveAsMaterial { get; set; }

    /// <summary>
    /// These strings are not derived from the fields above. If Points changes, PointsDisplay keeps
    /// its old text until it is reassigned.
    /// </summary>
    public string MaterialDisplayTitle { get; set; } = string.Empty;
    public string MaterialContentDisplay { get; set; } = string.Empty;
    public string ItemsDisplay { get; set; } = string.Empty;
    public string PointsDisplay { get; set; } = string.Empty;
    public string SolutionStatusDisplay { get; set; } = string.Empty;
    public string AiIndicatorText { get; set; } = string.Empty;
    public string AiIndicatorToolTip { get; set; } = string.Empty;
    public string SolutionIndicatorText { get; set; } = string.Empty;
    public string SolutionIndicatorToolTip { get; set; } = string.Empty;
    public string GeneratedRequestedKind { get; set; } = string.Empty;
}
