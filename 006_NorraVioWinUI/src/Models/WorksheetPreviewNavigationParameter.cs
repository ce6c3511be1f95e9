/*
 * Mutable bundle of worksheet data handed to the preview page on navigation: ids, descriptive
 * text, sections, and source references with a flag for including them.
 */
using System.Collections.Generic;
using NorraVio.Models;
using NorraVio.WinUI.Services.DocumentOutput;

namespace NorraVio.WinUI.Models;

public sealed class WorksheetPreviewNavigationParameter
{
    /// <summary>
    /// Each string defaults to empty and each list to a new empty list, so readers get non-null
    /// values unless a caller assigns null.
    /// </summary>
    public string WorksheetId { get; set; }
        = string.Empty;

    /// <summary>
    /// This is the only string that may be null.
    /// </summary>
    public string? ReturnWorksheetId { get; set; }

    public string Title { get; set; }
        = string.Empty;

    public string WorksheetType { get; set; }
        = string.Empty;

    public string LearningObjectives { get; set; }
        = string.Empty;

    public string EvaluationObjectives { get; set; }
        = string.Empty;

    public List<WorksheetSection> Sections { get; set; }
        = new();

    public bool IncludeSources { get; set; }

    public List<WorksheetSourceReference> SourceReferences { get; set; }
        = new();
}
