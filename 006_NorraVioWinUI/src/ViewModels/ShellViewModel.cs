/*
 * Drives the shell's top bar from the active classroom, sequence and lesson ids held by
 * ActiveTeachingContextService. It resolves those ids through the repositories into display labels
 * and keeps three observable option lists for the context switcher. Each Select method writes to
 * the service first and then rebuilds only the lists below that level, because those lists read
 * the active ids back from the service. RefreshContextLabels also re-reads the app preferences
 * into the AI status lines. The Task-returning methods do all their work synchronously and return
 * a completed task.
 */
using System.Collections.ObjectModel;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Holds the shell's classroom › sequence › lesson selection. Every choice goes through
/// ActiveTeachingContextService, which validates the hierarchy and persists it, and the option
/// lists below the changed level are rebuilt from what that service accepted.
/// </summary>
public sealed class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// The only holder of the active ids; this class keeps no copy, so the Active*Id properties
    /// read straight from the service.
    /// </summary>
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly AppPreferencesRepository _appPreferencesRepository;
    private readonly NavigationItemDefinitionService _navigationItemDefinitionService;
    /// <summary>
    /// Any value other than "minimal" or "short" gives the full "Choose ..." wording in EmptyLabel.
    /// </summary>
    private string _labelVariant = "full";
    /// <summary>
    /// Stays "Home" until ApplyContextForTag sets a section title.
    /// </summary>
    private string _currentSectionTitle = "Home";
    private string _classroomContextLabel = string.Empty;
    private string _sequenceContextLabel = string.Empty;
    private string _lessonContextLabel = string.Empty;
    private string _aiProviderText = string.Empty;
    private string _aiModeText = string.Empty;
    private string _aiEndpointText = string.Empty;
    private string _aiModelText = string.Empty;
    private string _aiLastStatusText = string.Empty;

    /// <summary>
    /// Resolves every dependency from WinUIAppServices and chains to the injectable constructor, so
    /// both paths set up the same fields.
    /// </summary>
    public ShellViewModel()
        : this(
            WinUIAppServices.GetRequiredService<ActiveTeachingContextService>(),
            WinUIAppServices.GetRequiredService<ClassroomRepository>(),
            WinUIAppServices.GetRequiredService<SequenceRepository>(),
            WinUIAppServices.GetRequiredService<LessonRepository>(),
            WinUIAppServices.GetRequiredService<AppPreferencesRepository>(),
            WinUIAppServices.GetRequiredService<NavigationItemDefinitionService>())
    {
    }

    public ShellViewModel(
        ActiveTeachingContextService activeTeachingContextService,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository,
        AppPreferencesRepository appPreferencesRepository,
        NavigationItemDefinitionService navigationItemDefinitionService)
    {
        _activeTeachingContextService = activeTeachingContextService;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _appPreferencesRepository = appPreferencesRepository;
        _navigationItemDefinitionService = navigationItemDefinitionService;
    }

    /// <summary>
    /// Each list is cleared and refilled rather than replaced, so bound controls keep the same
    /// collection instance.
    /// </summary>
    public ObservableCollection<ClassroomSelectionItem> ClassroomOptions { get; } = [];
    public ObservableCollection<SequenceSelectionItem> SequenceOptions { get; } = [];
    public ObservableCollection<LessonSelectionItem> LessonOptions { get; } = [];

    /// <summary>
    /// These expose the same repository instances held in the fields, under different names.
    /// </summary>
    public ClassroomRepository ClassroomService => _classroomRepository;
    public SequenceRepository SequencePlanService => _sequenceRepository;
    public LessonRepository LessonPlanService => _lessonRepository;

    public string? ActiveClassroomId => _activeTeachingContextService.ActiveClassroomId;
    public string? ActiveSequenceId => _activeTeachingContextService.ActiveSequenceId;
    public string? ActiveLessonId => _activeTeachingContextService.ActiveLessonId;

    public string CurrentSectionTitle
    {
        get => _currentSectionTitle;
        private set => SetProperty(ref _currentSectionTitle, value);
    }

    public string ClassroomContextLabel
    {
        get => _classroomContextLabel;
        private set => SetProperty(ref _classroomContextLabel, value);
    }

    public string SequenceContextLabel
    {
        get => _sequenceContextLabel;
        private set => SetProperty(ref _sequenceContextLabel, value);
    }

    public string LessonContextLabel
    {
        get => _lessonContextLabel;
        private set => SetProperty(ref _lessonContextLabel, value);
    }

    public string AiProviderText
    {
        get => _aiProviderText;
        private set => SetProperty(ref _aiProviderText, value);
    }

    public string AiModeText
    {
        get => _aiModeText;
        private set => SetProperty(ref _aiModeText, value);
    }

    public string AiEndpointText
    {
        get => _aiEndpointText;
        private set => SetProperty(ref _aiEndpointText, value);
    }

    public string AiModelText
    {
        get => _aiModelText;
        private set => SetProperty(ref _aiModelText, value);
    }

    public string AiLastStatusText
    {
        get => _aiLastStatusText;
        private set => SetProperty(ref _aiLastStatusText, value);
    }

    public void ApplyContextForTag(string tag)
    {
        // After the title, this also re-reads the active ids and the preferences, so switching
        // sections refreshes the labels and the AI status lines.
        CurrentSectionTitle = _navigationItemDefinitionService.GetDisplayLabel(tag, "NorraVio");
        RefreshContextLabels();
    }

    /// <summary>
    /// "full", "short" or "minimal": the narrower the top bar, the shorter the placeholder
    /// labels shown for an empty level.
    /// </summary>
    public void SetContextManagerLabelVariant(string variant)
    {
        // This no-change check ignores case, but EmptyLabel matches exactly, so only lowercase
        // "minimal" and "short" select the shorter labels.
        if (string.Equals(_labelVariant, variant, StringComparison.OrdinalIgnoreCase))
        {
            // An unchanged variant skips the repository lookups in RefreshContextLabels.
            return;
        }

        _labelVariant = variant;
        RefreshContextLabels();
    }

    public void RefreshContextLabels()
    {
        // A blank id skips the lookup, and an id whose record no longer exists gives null; both
        // end in the placeholder label.
        var classroom = string.IsNullOrWhiteSpace(ActiveClassroomId) ? null : _classroomRepository.GetById(ActiveClassroomId);
        var sequence = string.IsNullOrWhiteSpace(ActiveSequenceId) ? null : _sequenceRepository.GetById(ActiveSequenceId);
        var lesson = string.IsNullOrWhiteSpace(ActiveLessonId) ? null : _lessonRepository.GetById(ActiveLessonId);
        // A record with an empty name or title also shows the placeholder, such as "Choose
        // classroom" in the full variant.
        ClassroomContextLabel = classroom?.Name is { Length: > 0 } classroomName ? classroomName : EmptyLabel("classroom");
        SequenceContextLabel = sequence?.Title is { Length: > 0 } sequenceTitle ? sequenceTitle : EmptyLabel("sequence");
        LessonContextLabel = lesson?.Title is { Length: > 0 } lessonTitle ? lessonTitle : EmptyLabel("lesson");
        // These getters have no backing field, so they are announced here to make bindings read
        // the service's current ids again.
        RaisePropertyChanged(nameof(ActiveClassroomId));
        RaisePropertyChanged(nameof(ActiveSequenceId));
        RaisePropertyChanged(nameof(ActiveLessonId));
        // Because preferences are re-read on every label refresh, the AI status lines need no
        // separate trigger.
        RefreshAiStatus();
    }

    public Task LoadContextSwitchOptionsAsync()
    {
        ClassroomOptions.Clear();
        // Classrooms are sorted by name, ignoring case; sequences and lessons keep the order the
        // repository returns.
        foreach (var classroom in _classroomRepository.GetAll().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            ClassroomOptions.Add(new ClassroomSelectionItem { Id = classroom.Id, DisplayName = classroom.Name });
        }

        // Sequences load before lessons, and each reads the service's active ids rather than this
        // list.
        LoadSequenceOptions();
        LoadLessonOptions();
        return Task.CompletedTask;
    }

    public Task SelectClassroomAsync(ClassroomSelectionItem classroom)
    {
        // The "no classroom" entry maps to null and clears the level. The service is updated
        // before the reload, so the lists below use the value the service kept.
        _activeTeachingContextService.SetActiveClassroom(classroom.IsNoClassroom ? null : classroom.Id);
        LoadSequenceOptions();
        // Lessons are reloaded as well because they depend on ActiveSequenceId, which is read
        // after the classroom change.
        LoadLessonOptions();
        RefreshContextLabels();
        return Task.CompletedTask;
    }

    public Task SelectSequenceAsync(SequenceSelectionItem sequence)
    {
        // The "no sequence" entry becomes null. Only the lesson list depends on the sequence, so
        // the classroom and sequence lists stay as they are.
        _activeTeachingContextService.SetActiveSequence(sequence.IsNoSequence ? null : sequence.Id);
        LoadLessonOptions();
        RefreshContextLabels();
        return Task.CompletedTask;
    }

    public Task SelectLessonAsync(LessonSelectionItem lesson)
    {
        // A lesson choice has no dependent list, so only the labels are refreshed.
        _activeTeachingContextService.SetActiveLesson(lesson.IsNoLesson ? null : lesson.Id);
        RefreshContextLabels();
        return Task.CompletedTask;
    }

    private void LoadSequenceOptions()
    {
        SequenceOptions.Clear();
        // With no active classroom the list stays empty, so no sequence can be chosen.
        if (string.IsNullOrWhiteSpace(ActiveClassroomId))
        {
            return;
        }

        foreach (var sequence in _sequenceRepository.GetByClassroom(ActiveClassroomId))
        {
            // A blank title shows "Untitled sequence", so every entry has visible text; the id is
            // unchanged.
            SequenceOptions.Add(new SequenceSelectionItem
            {
                Id = sequence.Id,
                DisplayName = string.IsNullOrWhiteSpace(sequence.Title) ? "Untitled sequence" : sequence.Title
            });
        }
    }

    private void LoadLessonOptions()
    {
        LessonOptions.Clear();
        // With no active sequence the lesson list stays empty.
        if (string.IsNullOrWhiteSpace(ActiveSequenceId))
        {
            return;
        }

        foreach (var lesson in _lessonRepository.GetBySequenceId(ActiveSequenceId))
        {
            // Lesson entries also carry the sequence id, the objectives and the date along with
            // the display name; a blank title shows "Untitled lesson".
            LessonOptions.Add(new LessonSelectionItem
            {
                Id = lesson.Id,
                DisplayName = string.IsNullOrWhiteSpace(lesson.Title) ? "Untitled lesson" : lesson.Title,
                SequenceId = lesson.SequenceId,
                LearningObjectives = lesson.LearningObjectives,
                LessonDate = lesson.LessonDate
            });
        }
    }

    /// <summary>
    /// For level "lesson", "minimal" gives "-", "short" gives "No lesson", and anything else gives
    /// "Choose lesson".
    /// </summary>
    private string EmptyLabel(string level) => _labelVariant switch
    {
        "minimal" => "-",
        "short" => "No " + level,
        _ => "Choose " + level
    };

    private void RefreshAiStatus()
    {
        // Preferences are fetched afresh on each call. A blank model name shows "not set"; the
        // other values are shown as stored.
        var preferences = _appPreferencesRepository.Get();
        AiProviderText = "Provider: " + preferences.AiProvider;
        AiModeText = "Mode: " + preferences.AiProcessingMode;
        AiEndpointText = "Endpoint: " + preferences.AiBaseUrl;
        AiModelText = "Model: " + (string.IsNullOrWhiteSpace(preferences.AiModelName) ? "not set" : preferences.AiModelName);
        AiLastStatusText = "Last status: " + preferences.AiConnectionStatus;
    }
}
