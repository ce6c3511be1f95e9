namespace NorraVio.WinUI.Services;

/// <summary>
/// Every list defaults to empty, so an unset list reads as empty, not null.
/// </summary>
public sealed class WorksheetDto
{
    public string? Title { get; init; }
    public string? WorksheetMode { get; init; }
    public string? DifficultyLevel { get; init; }
    public string? Status { get; init; }
    public string? PlainTextPreview { get; init; }
    public IReadOnlyList<string> ActivitySummaries { get; init; } = new List<string>();
    public IReadOnlyList<string> FileNames { get; init; } = new List<string>();
    public IReadOnlyList<string> SourceSummaries { get; init; } = new List<string>();
    public IReadOnlyList<string> SolutionSummaries { get; init; } = new List<string>();
    public IReadOnlyList<string> EvaluationTemplateSummaries { get; init; } = new List<string>();
}
