namespace NorraVio.WinUI.Services;

public sealed class HomeScreenDto
{
    public string? UserDisplayName { get; init; }
    public string? LastClassroomName { get; init; }
    public string? LastSequenceTitle { get; init; }
    /// <summary>
    /// The counts are nullable so that an unknown count stays distinct from zero.
    /// </summary>
    public int? ClassroomCount { get; init; }
    public int? MaterialCount { get; init; }
    public int? WorksheetCount { get; init; }
    public bool DatabaseInitialized { get; init; }
    /// <summary>
    /// Collections default to empty lists, so consumers can enumerate them without null checks
    /// unless an initializer sets one to null.
    /// </summary>
    public IReadOnlyList<string> RecentArtifactTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> RecentMaterialTitles { get; init; } = new List<string>();
    public IReadOnlyList<HomeRecentContextDto> RecentContexts { get; init; } = new List<HomeRecentContextDto>();
    public IReadOnlyList<HomeRecentItemDto> RecentMaterials { get; init; } = new List<HomeRecentItemDto>();
    public IReadOnlyList<HomeRecentItemDto> RecentWorksheets { get; init; } = new List<HomeRecentItemDto>();
    public IReadOnlyList<HomeRecentItemDto> RecentEvaluations { get; init; } = new List<HomeRecentItemDto>();
}
