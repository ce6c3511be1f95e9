namespace NorraVio.WinUI.Services;

public sealed class SequenceWorkspaceDto
{
    public string? SequenceTitle { get; init; }
    public string? Theme { get; init; }
    public string? SchoolYear { get; init; }
    public IReadOnlyList<string> ArtifactTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> MaterialTitles { get; init; } = new List<string>();
}
