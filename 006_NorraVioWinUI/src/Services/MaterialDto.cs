namespace NorraVio.WinUI.Services;

public sealed class MaterialDto
{
    public string? Title { get; init; }
    public string? MaterialType { get; init; }
    public string? SourceType { get; init; }
    public string? LanguageCode { get; init; }
    public string? SummaryText { get; init; }
    public string? ContentText { get; init; }
    public IReadOnlyList<string> ChunkSummaries { get; init; } = new List<string>();
    public IReadOnlyList<string> LinkedArtifactTitles { get; init; } = new List<string>();
}
