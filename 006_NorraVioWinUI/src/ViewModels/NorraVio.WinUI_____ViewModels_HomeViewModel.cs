/*
 * Home screen view model that fetches a workspace snapshot from the shell facade, maps it into
 * bindable status texts and recent-item collections, and turns user choices into context changes
 * and navigation. LoadAsync is the central path: RefreshCommand runs it, and SetActiveContextAsync
 * runs it again after changing the active teaching context. The command is disabled while
 * IsLoading is true. The Visibility properties are computed on read from collection counts and the
 * _hasNoClassrooms flag, so they only refresh when RaiseRecentVisibilityChanged or
 * SetHasNoClassrooms raises notifications. Activate and Deactivate subscribe and unsubscribe the
 * context-change handler, which rewrites only the welcome text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class HomeViewModel : ViewModelBase
{
    private readonly IAppShellFacade _appShellFacade;
    private readonly ShellNavigationService _navigationService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly AppPreferencesRepository _preferencesRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private string _lastClassroomName;
    private string _lastSequenceTitle;
    private bool _isLoading;
    private string _statusMessage;
    /// <summary>
    /// Tracks the ContextChanged subscription so that repeated Activate or Deactivate calls never
    /// add or remove the handler twice.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Holds the result of the last load's non-archived classroom check. Only SetHasNoClassrooms
    /// writes it, so CreateFirstClassroomVisibility is notified on each change, and the
    /// context-change handler reads it as the last known state without querying again.
    /// </summary>
    private bool _hasNoClassrooms;
    /// <summary>
    /// These defaults are what the view shows before the first load completes. DatabaseStatusText
    /// starts as "Not initialized", but the failure path writes "Not available yet".
    /// </summary>
    private string _userStatusText = "No user selected";
    private string _classroomStatusText = "No classroom selected";
    private string _databaseStatusText = "Not initialized";
    private string _materialCountText = "Not available yet";
    private string _worksheetCountText = "Not available yet";
    private string _classroomCountText = "Not available yet";
    private string _lastWorkspaceText = "No active workspace";
    private string _aiModuleStatusText = "Not connected yet";
    private string _welcomeGreetingText = "Welcome!";
    private string _welcomeContextText = "Create your first classroom, or start preparing material right away.";

    public HomeViewModel(
        IAppShellFacade appShellFacade,
        ShellNavigationService navigationService,
        ActiveTeachingContextService activeTeachingContextService,
        UserProfileRepository userProfileRepository,
        AppPreferencesRepository preferencesRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository)
    {
        ApplicationLifecycleDiagnostics.Write("home-vm-construction-begin");
        _appShellFacade = appShellFacade;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        _userProfileRepository = userProfileRepository;
        _preferencesRepository = preferencesRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;

        // The command reloads the screen and can execute only while no load is running. The
        // IsLoading setter re-raises CanExecuteChanged, so a bound button disables and re-enables
        // itself.
        RefreshCommand = new RelayCommand(
            async () => await LoadAsync(),
            () => !IsLoading);
        ApplicationLifecycleDiagnostics.Write("home-vm-construction-end");
    }

    public string LastClassroomName
    {
        get => _lastClassroomName;
        set => SetProperty(ref _lastClassroomName, value);
    }

    public string LastSequenceTitle
    {
        get => _lastSequenceTitle;
        set => SetProperty(ref _lastSequenceTitle, value);
    }

    public string UserStatusText
    {
        get => _userStatusText;
        set => SetProperty(ref _userStatusText, value);
    }

    public string ClassroomStatusText
    {
        get => _classroomStatusText;
        set => SetProperty(ref _classroomStatusText, value);
    }

    public string DatabaseStatusText
    {
        get => _databaseStatusText;
        set => SetProperty(ref _databaseStatusText, value);
    }

    public string MaterialCountText
    {
        get => _materialCountText;
        set => SetProperty(ref _materialCountText, value);
    }

    public string WorksheetCountText
    {
        get => _worksheetCountText;
        set => SetProperty(ref _worksheetCountText, value);
    }

    public string ClassroomCountText
    {
        get => _classroomCountText;
        set => SetProperty(ref _classroomCountText, value);
    }

    public string LastWorkspaceText
    {
        get => _lastWorkspaceText;
        set => SetProperty(ref _lastWorkspaceText, value);
    }

    public string AiModuleStatusText
    {
        get => _aiModuleStatusText;
        set => SetProperty(ref _aiModuleStatusText, value);
    }

    public string WelcomeGreetingText
    {
        get => _welcomeGreetingText;
        private set => SetProperty(ref _welcomeGreetingText, value);
    }

    public string WelcomeContextText
    {
        get => _welcomeContextText;
        private set => SetProperty(ref _welcomeContextText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // SetProperty returns true only when the value actually changes, so CanExecuteChanged
            // is raised on real transitions only.
            if (SetProperty(ref _isLoading, value))
            {
                RefreshCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public ObservableCollection<string> RecentArtifactTitles { get; } = new();

    public ObservableCollection<string> RecentMaterialTitles { get; } = new();

    public ObservableCollection<HomeRecentContextViewModel> RecentContexts { get; } = new();

    public ObservableCollection<HomeRecentItemViewModel> RecentMaterials { get; } = new();

    public ObservableCollection<HomeRecentItemViewModel> RecentWorksheets { get; } = new();

    public ObservableCollection<HomeRecentItemViewModel> RecentEvaluations { get; } = new();

    /// <summary>
    /// Computed on read, so it updates only when SetHasNoClassrooms raises the notification, not
    /// when _hasNoClassrooms is assigned directly.
    /// </summary>
    public Visibility CreateFirstClassroomVisibility => _hasNoClassrooms ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each pair is computed from the collection's Count, and Clear or Add on the collections does
    /// not notify these properties. RaiseRecentVisibilityChanged must run after any change to a
    /// collection.
    /// </summary>
    public Visibility RecentContextsVisibility => RecentContexts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentContextsEmptyVisibility => RecentContexts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentMaterialsVisibility => RecentMaterials.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentMaterialsEmptyVisibility => RecentMaterials.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentWorksheetsVisibility => RecentWorksheets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentWorksheetsEmptyVisibility => RecentWorksheets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentEvaluationsVisibility => RecentEvaluations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RecentEvaluationsEmptyVisibility => RecentEvaluations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public RelayCommand RefreshCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            ApplicationLifecycleDiagnostics.Write("home-data-load-begin");
            // Setting IsLoading before the await disables RefreshCommand, so a second click cannot
            // start an overlapping load.
            IsLoading = true;
            StatusMessage = "Loading workspace...";
            var data = await _appShellFacade.GetHomeScreenAsync();

            LastClassroomName = data.LastClassroomName;
            LastSequenceTitle = data.LastSequenceTitle;
            UserStatusText = string.IsNullOrWhiteSpace(data.UserDisplayName) ? "No user selected" : data.UserDisplayName;
            ClassroomStatusText = string.IsNullOrWhiteSpace(data.LastClassroomName) ? "No classroom selected" : data.LastClassroomName!;
            DatabaseStatusText = data.DatabaseInitialized ? "Initialized" : "Not initialized";
            // The count text comes from the facade snapshot, while the first-classroom prompt is
            // decided separately from the repository, counting only classrooms whose IsArchived is
            // false. For example, two archived classrooms and no active ones show "2 classrooms"
            // if the snapshot's count includes them, and the prompt is still shown.
            ClassroomCountText = FormatCount(data.ClassroomCount, "classroom", "classrooms");
            var hasClassrooms = _classroomRepository.GetAll(false).Any(classroom => !classroom.IsArchived);
            SetHasNoClassrooms(!hasClassrooms);
            MaterialCountText = FormatCount(data.MaterialCount, "material", "materials");
            WorksheetCountText = FormatCount(data.WorksheetCount, "worksheet", "worksheets");
            // Reads ClassroomStatusText, which was set a few lines above, so this must stay after
            // that assignment. With no sequence title and no classroom name, it shows "No
            // classroom selected".
            LastWorkspaceText = string.IsNullOrWhiteSpace(data.LastSequenceTitle) ? ClassroomStatusText : data.LastSequenceTitle!;
            // Gets hasClassrooms directly rather than reading _hasNoClassrooms back, although both
            // now hold the same value.
            RefreshWelcomeText(hasClassrooms);
            AiModuleStatusText = "Not connected yet";

            // The collections are get-only and bound, so they are cleared and refilled in place
            // instead of being replaced.
            RecentArtifactTitles.Clear();
            foreach (var title in data.RecentArtifactTitles)
            {
                RecentArtifactTitles.Add(title);
            }

            RecentMaterialTitles.Clear();
            foreach (var title in data.RecentMaterialTitles)
            {
                RecentMaterialTitles.Add(title);
            }

            // Each Replace call raises all eight visibility notifications, so the view ends up
            // consistent after the last call whatever order they run in.
            ReplaceRecentContexts(data.RecentContexts);
            ReplaceRecentItems(RecentMaterials, data.RecentMaterials, "material");
            ReplaceRecentItems(RecentWorksheets, data.RecentWorksheets, "worksheet");
            ReplaceRecentItems(RecentEvaluations, data.RecentEvaluations, "evaluation");
            StatusMessage = "Ready.";
            ApplicationLifecycleDiagnostics.Write("home-data-load-end");
        }
        catch (InvalidOperationException exception)
        {
            ApplicationLifecycleDiagnostics.Write("home-data-load-unavailable", exception: exception);
            ApplyUnavailableState();
            StatusMessage = "Status unavailable: " + exception.Message;
        }
        finally
        {
            // Runs on both the success and the failure path, so RefreshCommand is always
            // re-enabled.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Calls must be paired with Deactivate. While subscribed, the service's event keeps a
    /// reference to this view model and refreshes its welcome text on every context change.
    /// </summary>
    public void Activate()
    {
        if (_isActive)
        {
            return;
        }

        _isActive = true;
        _activeTeachingContextService.ContextChanged += ActiveTeachingContextService_ContextChanged;
    }

    public void Deactivate()
    {
        if (!_isActive)
        {
            return;
        }

        _isActive = false;
        _activeTeachingContextService.ContextChanged -= ActiveTeachingContextService_ContextChanged;
    }

    /// <summary>
    /// Reuses the classroom state from the last load and does not reload counts or collections.
    /// </summary>
    private void ActiveTeachingContextService_ContextChanged(object? sender, EventArgs e)
    {
        RefreshWelcomeText(!_hasNoClassrooms);
    }

    /// <summary>
    /// The greeting comes from the trimmed preferred name, for example "  Ana " becomes "Welcome
    /// back, Ana!". The context line comes from the active classroom, sequence and lesson ids, each
    /// looked up only when its id is non-blank.
    /// </summary>
    private void RefreshWelcomeText(bool hasClassrooms)
    {
        var preferredName = _preferencesRepository.Get().PreferredName?.Trim();
        WelcomeGreetingText = string.IsNullOrWhiteSpace(preferredName)
            ? "Welcome!"
            : $"Welcome back, {preferredName}!";

        var classroom = string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId)
            ? null
            : _classroomRepository.GetById(_activeTeachingContextService.ActiveClassroomId!);

        // This branch is taken when no classroom id is active or the lookup yields null. The text
        // then depends only on whether any non-archived classroom exists.
        if (classroom == null)
        {
            WelcomeContextText = hasClassrooms
                ? "Choose what you'd like to prepare, or change your context."
                : "Create your first classroom, or start preparing material right away.";
            return;
        }

        var classroomName = classroom.Name?.Trim();
        // A classroom with a blank name is shown as "Your classroom".
        var contextClassroom = string.IsNullOrWhiteSpace(classroomName) ? "Your classroom" : classroomName;
        var sequence = string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveSequenceId)
            ? null
            : _sequenceRepository.GetById(_activeTeachingContextService.ActiveSequenceId!);
        var lesson = string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId)
            ? null
            : _lessonRepository.GetById(_activeTeachingContextService.ActiveLessonId!);
        var sequenceTitle = sequence?.Title?.Trim();
        var lessonTitle = lesson?.Title?.Trim();

        // Both titles give "5B is ready for you. Continue with Fractions · Week 1.". A sequence
        // without a lesson drops the lesson part. A lesson without a sequence title falls to the
        // last branch, so the lesson is not shown.
        WelcomeContextText = !string.IsNullOrWhiteSpace(sequenceTitle) && !string.IsNullOrWhiteSpace(lessonTitle)
            ? $"{contextClassroom} is ready for you. Continue with {sequenceTitle} · {lessonTitle}."
            : !string.IsNullOrWhiteSpace(sequenceTitle)
                ? $"{contextClassroom} is ready for you. Continue with {sequenceTitle}, or change your context."
                : $"{contextClassroom} is ready for you. Choose what you'd like to prepare, or change your context.";
    }

    /// <summary>
    /// Raises the notification only on an actual change, so repeated loads with the same result
    /// stay quiet.
    /// </summary>
    private void SetHasNoClassrooms(bool value)
    {
        if (_hasNoClassrooms == value)
        {
            return;
        }

        _hasNoClassrooms = value;
        RaisePropertyChanged(nameof(CreateFirstClassroomVisibility));
    }

    /// <summary>
    /// A null count means the facade could not supply a number. Examples: null gives "Not available
    /// yet", 1 gives "1 worksheet", and 0 or 3 give "0 worksheets" or "3 worksheets".
    /// </summary>
    private static string FormatCount(int? count, string singular, string plural)
    {
        if (count == null)
        {
            return "Not available yet";
        }

        return count == 1 ? $"1 {singular}" : $"{count} {plural}";
    }

    /// <summary>
    /// Resets the display after a failed load. It hides the first-classroom prompt even though the
    /// welcome text uses the no-classroom wording. LastClassroomName, LastSequenceTitle and
    /// StatusMessage are left for the caller to handle.
    /// </summary>
    private void ApplyUnavailableState()
    {
        UserStatusText = "No user selected";
        ClassroomStatusText = "No classroom selected";
        DatabaseStatusText = "Not available yet";
        ClassroomCountText = "Not available yet";
        MaterialCountText = "Not available yet";
        WorksheetCountText = "Not available yet";
        LastWorkspaceText = "No active workspace";
        WelcomeGreetingText = "Welcome!";
        WelcomeContextText = "Create your first classroom, or start preparing material right away.";
        SetHasNoClassrooms(false);
        AiModuleStatusText = "Not connected yet";
        RecentArtifactTitles.Clear();
        RecentMaterialTitles.Clear();
        RecentContexts.Clear();
        RecentMaterials.Clear();
        RecentWorksheets.Clear();
        RecentEvaluations.Clear();
        RaiseRecentVisibilityChanged();
    }

    /// <summary>
    /// Stores the classroom and sequence on the first user profile, if there is one, but not the
    /// lesson. The context service still gets all three ids, so an active subscription also
    /// refreshes the welcome text before the reload. LoadAsync soon replaces the status message set
    /// here with its own messages.
    /// </summary>
    public async Task SetActiveContextAsync(HomeRecentContextViewModel context)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile != null)
        {
            profile.LastClassroomId = context.ClassroomId;
            profile.LastSequenceId = context.SequenceId;
            profile.UpdatedAt = DateTime.UtcNow;
            _userProfileRepository.Update(profile);
        }

        _activeTeachingContextService.SetActiveContext(context.ClassroomId, context.SequenceId, context.LessonId);
        StatusMessage = "Active teaching context updated.";
        await LoadAsync();
    }

    /// <summary>
    /// Navigation waits for the context update and reload, then opens the most specific target
    /// available: lesson, then sequence, then classroom, and home as the last resort.
    /// </summary>
    public async Task ContinueContextAsync(HomeRecentContextViewModel context)
    {
        await SetActiveContextAsync(context);
        if (!string.IsNullOrWhiteSpace(context.LessonId))
        {
            _navigationService.NavigateToEditLesson(context.LessonId!);
            return;
        }

        if (!string.IsNullOrWhiteSpace(context.SequenceId))
        {
            _navigationService.NavigateToEditSequence(context.SequenceId!);
            return;
        }

        if (!string.IsNullOrWhiteSpace(context.ClassroomId))
        {
            _navigationService.NavigateToEditClassroom(context.ClassroomId!);
            return;
        }

        _navigationService.NavigateTo("home", true);
    }

    /// <summary>
    /// Kind comes from the string passed to ReplaceRecentItems, so these cases must match those
    /// strings exactly. Any other kind does nothing.
    /// </summary>
    public void OpenRecentItem(HomeRecentItemViewModel item)
    {
        switch (item.Kind)
        {
            case "material":
                _navigationService.NavigateToMaterialWizardForMaterial(item.Id);
                break;
            case "worksheet":
                _navigationService.NavigateToEditWorksheet(item.Id);
                break;
            case "evaluation":
                _navigationService.NavigateToEditEvaluation(item.Id);
                break;
        }
    }

    private void ReplaceRecentContexts(IReadOnlyList<HomeRecentContextDto> contexts)
    {
        RecentContexts.Clear();
        foreach (var context in contexts)
        {
            RecentContexts.Add(new HomeRecentContextViewModel(context));
        }

        RaiseRecentVisibilityChanged();
    }

    private void ReplaceRecentItems(ObservableCollection<HomeRecentItemViewModel> collection, IReadOnlyList<HomeRecentItemDto> items, string kind)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(new HomeRecentItemViewModel(item, kind));
        }

        RaiseRecentVisibilityChanged();
    }

    private void RaiseRecentVisibilityChanged()
    {
        RaisePropertyChanged(nameof(RecentContextsVisibility));
        RaisePropertyChanged(nameof(RecentContextsEmptyVisibility));
        RaisePropertyChanged(nameof(RecentMaterialsVisibility));
        RaisePropertyChanged(nameof(RecentMaterialsEmptyVisibility));
        RaisePropertyChanged(nameof(RecentWorksheetsVisibility));
        RaisePropertyChanged(nameof(RecentWorksheetsEmptyVisibility));
        RaisePropertyChanged(nameof(RecentEvaluationsVisibility));
        RaisePropertyChanged(nameof(RecentEvaluationsEmptyVisibility));
    }
}

/// <summary>
/// Immutable display snapshot of one recent teaching context. The ids drive ContinueContextAsync
/// and SetActiveContextAsync, while the texts carry ready-made fallbacks for blank values.
/// </summary>
public sealed class HomeRecentContextViewModel
{
    public HomeRecentContextViewModel(HomeRecentContextDto dto)
    {
        Id = dto.Id;
        ClassroomId = dto.ClassroomId;
        ClassroomName = dto.ClassroomName;
        SubjectGradeText = BuildSubjectGradeText(dto.Subject, dto.GradeLevel);
        SequenceId = dto.SequenceId;
        SequenceTitle = string.IsNullOrWhiteSpace(dto.SequenceTitle) ? "No sequence" : dto.SequenceTitle!;
        LessonId = dto.LessonId;
        LessonTitle = string.IsNullOrWhiteSpace(dto.LessonTitle) ? "No lesson" : dto.LessonTitle!;
        LastWorkspaceTag = dto.LastWorkspaceTag;
        // A default DateTime is treated as unknown. Other values are converted to local time and
        // formatted with the "g" pattern (short date and short time) in the current culture.
        LastUsedText = dto.LastUsedAt == default ? "Last used: unknown" : "Last used: " + dto.LastUsedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    public string Id { get; }

    public string ClassroomId { get; }

    public string ClassroomName { get; }

    public string SubjectGradeText { get; }

    public string SequenceId { get; }

    public string SequenceTitle { get; }

    public string LessonId { get; }

    public string LessonTitle { get; }

    public string LastWorkspaceTag { get; }

    public string LastUsedText { get; }

    /// <summary>
    /// Blank parts count as missing and present parts are trimmed. Examples: " Math " and "6" give
    /// "Math | 6", null and "6" give "6", and "Math" and "" give "Math". When both are blank, the
    /// result is "Subject / grade not set".
    /// </summary>
    private static string BuildSubjectGradeText(string? subject, string? gradeLevel)
    {
        var normalizedSubject = string.IsNullOrWhiteSpace(subject) ? null : subject.Trim();
        var normalizedGrade = string.IsNullOrWhiteSpace(gradeLevel) ? null : gradeLevel.Trim();

        return normalizedSubject switch
        {
            not null when normalizedGrade is not null => $"{normalizedSubject} | {normalizedGrade}",
            not null => normalizedSubject,
            _ when normalizedGrade is not null => normalizedGrade,
            _ => "Subject / grade not set"
        };
    }
}

/// <summary>
/// One row in the recent materials, worksheets or evaluations lists. Kind is supplied by the
/// caller, not the DTO, and selects the editor in OpenRecentItem.
/// </summary>
public sealed class HomeRecentItemViewModel
{
    public HomeRecentItemViewModel(HomeRecentItemDto dto, string kind)
    {
        Id = dto.Id;
        Kind = kind;
        // A blank title is shown as "Untitled", while Type is copied as given.
        Title = string.IsNullOrWhiteSpace(dto.Title) ? "Untitled" : dto.Title;
        Type = dto.Type;
        UpdatedText = dto.UpdatedAt == default ? "Updated: unknown" : "Updated: " + dto.UpdatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    public string Id { get; }

    public string Kind { get; }

    public string Title { get; }

    public string Type { get; }

    public string UpdatedText { get; }
}
