/*
 * Loads one classroom's workspace summary from the workspace facade and exposes its name, subject,
 * school year and title lists for binding. The classroom id is fixed at construction; LoadAsync
 * fetches the data, replaces the three title lists and reports progress or the exception message
 * through StatusMessage. RefreshCommand reruns LoadAsync and is disabled while IsLoading is true.
 */
using System.Collections.ObjectModel;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// View model for the classroom workspace page.
/// Loads and orchestrates the classroom detail view.
/// </summary>
public sealed class ClassroomWorkspaceViewModel : ViewModelBase
{
    private readonly IWorkspaceFacade _workspaceFacade;
    private readonly string _classroomId;

    private string? _classroomName;
    private string? _subjectDisplayName;
    private string? _schoolYear;
    private bool _isLoading;
    private string? _statusMessage;

    public ObservableCollection<string> SequenceTitles { get; } = [];
    public ObservableCollection<string> ArtifactTitles { get; } = [];
    public ObservableCollection<string> MaterialTitles { get; } = [];

    public ClassroomWorkspaceViewModel(
        IWorkspaceFacade workspaceFacade,
        string classroomId)
    {
        _workspaceFacade = workspaceFacade;
        _classroomId = classroomId;

        // The can-execute check reads IsLoading, which is why the IsLoading setter raises
        // NotifyCanExecuteChanged so buttons re-enable.
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !IsLoading);
    }

    public string? ClassroomName
    {
        get => _classroomName;
        set => SetProperty(ref _classroomName, value);
    }

    public string? SubjectDisplayName
    {
        get => _subjectDisplayName;
        set => SetProperty(ref _subjectDisplayName, value);
    }

    public string? SchoolYear
    {
        get => _schoolYear;
        set => SetProperty(ref _schoolYear, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public RelayCommand RefreshCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading classroom workspace...";

            // If the fetch or any later step throws, properties already assigned keep their new
            // values, the rest keep their old ones, and StatusMessage shows the error text.
            var workspace = await _workspaceFacade.GetClassroomWorkspaceAsync(_classroomId);

            ClassroomName = workspace.ClassroomName;
            SubjectDisplayName = workspace.SubjectDisplayName;
            SchoolYear = workspace.SchoolYear;

            SequenceTitles.Clear();
            foreach (var title in workspace.SequenceTitles)
                SequenceTitles.Add(title);

            ArtifactTitles.Clear();
            foreach (var title in workspace.ArtifactTitles)
                ArtifactTitles.Add(title);

            MaterialTitles.Clear();
            foreach (var title in workspace.MaterialTitles)
                MaterialTitles.Add(title);

            StatusMessage = "Ready.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs after success and failure alike, so the refresh command always becomes
            // available again.
            IsLoading = false;
        }
    }
}
