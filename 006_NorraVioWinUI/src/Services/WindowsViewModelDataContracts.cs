/*
 * Defines a request carrying optional classroom, sequence and lesson identifiers, names and
 * objectives, and a result reporting success, an error message, resolved ids and which of the
 * three levels were created. The continuation service shows a dialog asking whether to plan a
 * lesson, create a worksheet or create material. It then navigates to the matching page, and
 * lesson planning reuses the active lesson when one is set.
 */
namespace NorraVio.WinUI.Services;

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
    /// Failure keeps only the error text: every id is null and no created flag is set.
    /// </summary>
    public static QuickTeachingContextResult Failed(string error) => new(false, error, null, null, null, false, false, false);
}

public sealed class TeachingWorkContinuationService(ShellNavigationService navigation, ActiveTeachingContextService activeContext)
{
    private readonly ShellNavigationService _navigation = navigation;
    private readonly ActiveTeachingContextService _activeContext = activeContext;

    public async Task ShowAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        // Index 0 is preselected, so pressing Continue without choosing goes to "Plan lesson".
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

        // Any result other than Primary, whether "Not now" or dismissing the dialog, leaves
        // navigation untouched.
        if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

        // Cases match the same literal strings as ItemsSource, so a renamed item with no matching
        // case falls to default and plans a lesson.
        switch (list.SelectedItem as string)
        {
            case "Create worksheet":
                _navigation.NavigateToNewWorksheet();
                break;
            case "Create material":
                _navigation.NavigateTo("material", true);
                break;
            // Covers "Plan lesson" and a null selection. With a non-blank active lesson id that
            // lesson opens for editing; otherwise the lesson page opens.
            default:
                if (!string.IsNullOrWhiteSpace(_activeContext.ActiveLessonId))
                    _navigation.NavigateToEditLesson(_activeContext.ActiveLessonId);
                else
                    _navigation.NavigateTo("lesson", true);
                break;
        }
    }
}
