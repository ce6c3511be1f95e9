namespace NorraVio.WinUI.Services;

/// <summary>
/// Every field is nullable; this type does not itself require any id or name.
/// </summary>
public sealed record QuickTeachingContextRequest(
    string? ClassroomId,
    string? ClassroomName,
    string? Subject,
    string? SequenceId,
    string? SequenceName,
    string? SequenceObjective,
    string? LessonId,
    string? LessonName,
    string? LessonObjective);

/// <summary>
/// The Created flags tell a newly created classroom, sequence or lesson apart from one that already
/// existed.
/// </summary>
public sealed record QuickTeachingContextResult(
    bool Success,
    string? Error,
    string? ClassroomId,
    string? SequenceId,
    string? LessonId,
    bool ClassroomCreated,
    bool SequenceCreated,
    bool LessonCreated)
{
    /// <summary>
    /// A failure carries no ids and reports nothing as created, so callers must check Success
    /// before reading ids or the Created flags.
    /// </summary>
    public static QuickTeachingContextResult Failed(string error) => new(false, error, null, null, null, false, false, false);
}

/// <summary>
/// Asks what to do next and opens the matching screen, reusing the active lesson when one is set.
/// </summary>
public sealed class TeachingWorkContinuationService(ShellNavigationService navigation, ActiveTeachingContextService activeContext)
{
    private readonly ShellNavigationService _navigation = navigation;
    private readonly ActiveTeachingContextService _activeContext = activeContext;

    public async Task ShowAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        // SelectedIndex 0 preselects "Plan lesson", so pressing Continue at once plans a lesson.
        var list = new Microsoft.UI.Xaml.Controls.ListView
        {
            SelectionMode = Microsoft.UI.Xaml.Controls.ListViewSelectionMode.Single,
            ItemsSource = new[] { "Plan lesson", "Create worksheet", "Create material" },
            SelectedIndex = 0,
            MinWidth = 320,
            MaxHeight = 220
        };

        var result = await new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "What would you like to do?",
            Content = list,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Not now",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary
        }.ShowAsync();

        // Only Continue proceeds; Not now, Escape or any other dismissal returns without
        // navigating.
        if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

        // The cases match the literal ItemsSource strings, so renaming an item there without
        // changing its case here silently sends it to the lesson branch.
        switch (list.SelectedItem as string)
        {
            case "Create worksheet":
                _navigation.NavigateToNewWorksheet();
                break;
            case "Create material":
                _navigation.NavigateTo("material", true);
                break;
            // Covers "Plan lesson" and also a null selection, because SelectedItem is null if the
            // user clears the single selection before pressing Continue.
            default:
                // Whitespace-only ids count as absent, so an active lesson id of "  " opens a new
                // lesson instead of an edit.
                if (!string.IsNullOrWhiteSpace(_activeContext.ActiveLessonId))
                    _navigation.NavigateToEditLesson(_activeContext.ActiveLessonId);
                else
                    _navigation.NavigateTo("lesson", true);
                break;
        }
    }
}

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

public sealed class HomeRecentContextDto
{
    /// <summary>
    /// Defaults to an empty string, not null; an empty Id does not mark an item as missing.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string? ClassroomId { get; init; }
    /// <summary>
    /// A context without a classroom shows "No classroom" rather than an empty name.
    /// </summary>
    public string ClassroomName { get; init; } = "No classroom";
    public string? Subject { get; init; }
    public string? GradeLevel { get; init; }
    public string? SequenceId { get; init; }
    public string? SequenceTitle { get; init; }
    public string? LessonId { get; init; }
    public string? LessonTitle { get; init; }
    public string? LastWorkspaceTag { get; init; }
    public DateTime LastUsedAt { get; init; }
}

public sealed class HomeRecentItemDto
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public DateTime UpdatedAt { get; init; }
}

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

public sealed class SequenceWorkspaceDto
{
    public string? SequenceTitle { get; init; }
    public string? Theme { get; init; }
    public string? SchoolYear { get; init; }
    public IReadOnlyList<string> ArtifactTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> MaterialTitles { get; init; } = new List<string>();
}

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

public sealed class ClassroomWorkspaceDto
{
    public string? ClassroomName { get; init; }
    public string? SubjectDisplayName { get; init; }
    public string? SchoolYear { get; init; }
    public IReadOnlyList<string> SequenceTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> ArtifactTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> MaterialTitles { get; init; } = new List<string>();
}
