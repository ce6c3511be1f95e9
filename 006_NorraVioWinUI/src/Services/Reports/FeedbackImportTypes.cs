/*
 * Data types for feedback import. A column mapping records the header row and the column indices
 * holding names and feedback. A mapping request carries the headers and preview rows of one source
 * for which a mapping must be chosen. An import result collects imported sources, warnings,
 * detected structures and those requests.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public sealed class FeedbackColumnMapping
{
    public int HeaderRowIndex { get; set; }

    public int? NameColumnIndex { get; set; }

    public int? FirstNameColumnIndex { get; set; }

    public int? LastNameColumnIndex { get; set; }

    public List<int> FeedbackColumnIndices { get; set; } = [];
}

public sealed class FeedbackImportMappingRequest
{
    public FeedbackSourceKind SourceKind { get; init; }

    public string Locator { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public IReadOnlyList<string> ColumnHeaders { get; init; } = [];

    public IReadOnlyList<IReadOnlyList<string>> PreviewRows { get; init; } = [];

    public int SuggestedHeaderRowIndex { get; init; }
}

public sealed class FeedbackImportResult
{
    public List<FeedbackSource> Sources { get; } = new();

    public List<string> Warnings { get; } = new();

    public List<string> DetectedStructures { get; } = new();

    public List<FeedbackImportMappingRequest> MappingRequests { get; } = new();

    /// <summary>
    /// True whenever at least one mapping request was added, no matter how many sources or warnings
    /// are present.
    /// </summary>
    public bool RequiresMapping => MappingRequests.Count > 0;
}
