/*
 * Holds the state behind the settings screen: the services it is built with, a backing field with
 * a default value for each setting or status line, the option lists the screen binds to, and
 * properties that expose those fields with change notification. The constructor stores each
 * injected service in its matching readonly field, then calls LoadStaticOptions and
 * RefreshAiPipelineCards, in that order. Property setters go through SetProperty from
 * ViewModelBase. Some setters do more work when SetProperty returns true: changing the country or
 * region refreshes the dependent option lists, and changing either vision count also notifies the
 * computed vision file total. The Word export setters pass each value through Clamp with fixed
 * bounds before storing it.
 */
using System.Collections.ObjectModel;
using System.Threading;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI;
using NorraVio.WinUI.Models.ModelCatalog;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.ModelCatalog;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.ViewModels
{
    public sealed partial class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Injected services, each assigned once in the constructor from the parameter of the same
        /// role; being readonly, none of them can be replaced after construction.
        /// </summary>
        private readonly AppPreferencesRepository _preferencesRepository;
        private readonly IMachineAiConfigurationService _machineAiConfiguration;
        private readonly InstitutionSuggestionService _institutionSuggestionService;
        private readonly SchoolYearService _schoolYearService;
        private readonly TermSuggestionService _termSuggestionService;
        private readonly ShellNavigationService _navigationService;
        private readonly LMStudioProvider _lmStudioProvider;
        private readonly ILlamaCppRuntimeService _llamaCppRuntimeService;
        private readonly IModelRuntimeService _modelRuntimeService;
        private readonly IAiRuntimeStatusService _runtimeStatusService;
        private readonly ILocalAudioRuntimeProbeService _audioRuntimeProbeService;
        private readonly IAiPipelineSettingsSummaryService _pipelineSummaryService;
        private readonly IAiModuleCatalogService _moduleCatalogService;
        private readonly IAiModuleScannerService _moduleScannerService;
        private readonly IAiAssetStateService _assetStateService;
        private readonly ILocalHardwareSummaryService _localHardwareSummaryService;
        private readonly IModelCatalogService _modelCatalogService;
        private readonly IRuntimeLoggingService _runtimeLoggingService;
        private readonly IEldeNorAutoConfigurator _eldeNorAutoConfigurator;
        private readonly ISupportConfigurationSnapshotService _supportConfigurationSnapshotService;
        private readonly IStandardAssetDownloadService _standardAssetDownloadService;
        private readonly ILlamaRuntimeProbeService _llamaRuntimeProbeService;
        private readonly IRuntimeSelectionService _runtimeSelectionService;
        private readonly IAppStatusMessageService _appStatusMessageService;
        private readonly ITeachingDataProfileService _teachingDataProfiles;
        private readonly ITeachingDatabaseRelocationService _databaseRelocation;
        private readonly ICloudBackupService _cloudBackups;
        private readonly ICloudSyncProviderDiscoveryService _cloudDiscovery;
        private readonly IStudentVaultExportReminderService _vaultExportReminder;
        private readonly IProtectedContentAccessService _protectedContentAccess;
        private readonly IProtectedContentSessionService _protectedContentSession;
        /// <summary>
        /// Fields without initializers start at their type's default (false, 0, null or the zero
        /// value of LocalPathSource) until something assigns them.
        /// </summary>
        private bool _localHttpApiSupportsImageUnderstanding;
        private double _localHttpRepeatPenalty;
        private bool _llamaCppEnabled;
        private LocalPathSource _llamaCppExecutablePathSource;
        private LocalPathSource _llamaCppLightModelPathSource;
        private LocalPathSource _llamaCppDefaultModelPathSource;
        private LocalPathSource _llamaCppPerformanceModelPathSource;
        private LocalPathSource _llamaCppVisionModelPathSource;
        private LocalPathSource _llamaCppMmprojPathSource;
        private bool _llamaCppVisionDetailOverrideEnabled;
        private bool _llamaCppSupportsImageUnderstanding;
        private bool _llamaCppNoMmprojOffloadForVision;
        private bool _llamaCppAllowUnverifiedVisionProjectorPairing;
        private bool _llamaCppSupportsAudioTranscription;
        private LocalPathSource _llamaCppWhisperExecutablePathSource;
        private LocalPathSource _llamaCppWhisperModelPathSource;
        /// <summary>
        /// Nullable, so a null value is a legal state for the selected Whisper model.
        /// </summary>
        private InstalledModelInfo? _selectedWhisperModel;
        private bool _isRefreshingWhisperModels;
        private bool _llamaCppWhisperTranslateToEnglish;
        private int _llamaCppWhisperThreads;
        private bool _llamaCppEnableAudioDiagnosticsLogging;
        private bool _llamaCppUseStrongerAudioSyntheticProbe;
        private int _llamaCppThreads;
        private LlamaCppDeviceOption? _llamaCppSelectedDeviceOption;
        private bool _llamaCppAutoStartOnAppLaunch;
        private bool _llamaCppWarmLoadDefaultModel;
        private bool _llamaCppUseMlock;
        private bool _llamaCppEnableRuntimeLogging;
        private bool _llamaCppEnableRequestMetadataLogging;
        private bool _llamaCppAllowAutomaticPerformanceModelRouting;
        /// <summary>
        /// Nullable, like _selectedWhisperModel, so null is a valid value here.
        /// </summary>
        private string? _selectedAvailableAiModel;
        private bool _isDatabaseRelocating;
        private bool _cloudBackupEnabled;
        private bool _cloudConfigurationPending;
        private int _localTextModelCount;
        private int _localVisionModelCount;
        private int _localVisionProjectorCount;
        private int _localWhisperModelCount;
        private int _localCreativeModelCount;
        /// <summary>
        /// Flags for operations that may be in progress; all start false because they have no
        /// initializer.
        /// </summary>
        private bool _isLocalModelScanRunning;
        private bool _isBusy;
        /// <summary>
        /// Backs the read-only PreferencesLoaded property, so that property reads false until this
        /// field is set to true.
        /// </summary>
        private bool _preferencesLoaded;
        /// <summary>
        /// Each cancellation source is grouped with a reason string that starts as "Timeout" and an
        /// operation id that starts empty; the source itself starts null.
        /// </summary>
        private CancellationTokenSource? _textModelStartupCancellation;
        private string _textModelStartupCancellationReason = "Timeout";
        private string _textModelStartupOperationId = string.Empty;
        /// <summary>
        /// Has the same shape as the text-model startup group above: a nullable cancellation
        /// source, an operation id that starts empty, and a reason that starts as "Timeout".
        /// </summary>
        private CancellationTokenSource? _settingsDeviceRefreshCancellation;
        private string _settingsDeviceRefreshOperationId = string.Empty;
        private string _settingsDeviceRefreshCancellationReason = "Timeout";
        /// <summary>
        /// Language and theme both start as "System".
        /// </summary>
        private string _preferredLanguage = "System";
        private string _preferredTheme = "System";
        private string _preferredName = "";
        private string _defaultCountryCode = "";
        private string _defaultAuthorityRegion = "";
        private string _defaultInstitutionType = "";
        /// <summary>
        /// The performance level starts as "Mixed" and the lesson length starts as 45.
        /// </summary>
        private string _defaultPerformanceLevel = "Mixed";
        private int _defaultLessonLengthMinutes = 45;
        /// <summary>
        /// Both auto-select flags start true, and the explicit school year and term start empty.
        /// </summary>
        private bool _autoSelectCurrentSchoolYear = true;
        private bool _autoSelectCurrentTerm = true;
        private string _preferredSchoolYear = "";
        private string _preferredTerm = "";
        /// <summary>
        /// All four workspace flags start true.
        /// </summary>
        private bool _reopenLastWorkspace = true;
        private bool _openFilesIntoWorkspace = true;
        private bool _persistNonWorkspaceContext = true;
        private bool _clearWorkspaceOnExit = true;
        private string _preferredExportFormat = "Clipboard";
        private string _wordExportFormattingPreset = "Standard (Arial)";
        /// <summary>
        /// These initial values are written straight to the fields, so they never pass through the
        /// clamping setters below. They do fall inside those setters' bounds: 11 lies within 8–18,
        /// 14 within 10–24, and 1.15 within 1–2.
        /// </summary>
        private double _wordExportBodyFontSize = 11d;
        private double _wordExportHeadingFontSize = 14d;
        private double _wordExportLineSpacing = 1.15d;
        /// <summary>
        /// The provider starts as "LM Studio", which goes with the loopback base URL described
        /// below.
        /// </summary>
        private string _aiProvider = "LM Studio";
        /// <summary>
        /// The default endpoint is on the loopback address, in line with _allowOnlyEldeNorEndpoints
        /// being true by default.
        /// </summary>
        private string _aiBaseUrl = "http://127.0.0.1:1234/v1";
        /// <summary>
        /// The model name starts empty, so no model is named until one is chosen or loaded.
        /// </summary>
        private string _aiModelName = "";
        /// <summary>
        /// Temperature starts at 0.7. Each of the three per-task token limits starts at 4096, and
        /// the request timeout starts at 120.
        /// </summary>
        private double _aiTemperature = 0.7;
        private int _aiMaxTokensMaterial = 4096;
        private int _aiMaxTokensWorksheet = 4096;
        private int _aiMaxTokensLesson = 4096;
        private int _aiRequestTimeoutSeconds = 120;
        private bool _allowOnlyEldeNorEndpoints = true;
        /// <summary>
        /// The context window starts at 8192 and top-p at 0.95. The GPU offload layers and the seed
        /// both start at -1 rather than 0.
        /// </summary>
        private int _localHttpContextWindow = 8192;
        private int _localHttpGpuOffloadLayers = -1;
        private double _localHttpTopP = 0.95;
        private int _localHttpSeed = -1;
        /// <summary>
        /// The processing mode starts as "LocalHttpApi".
        /// </summary>
        private string _aiProcessingMode = "LocalHttpApi";
        private string _llamaCppRuntimeFolder = "";
        private string _llamaCppExecutablePath = "";
        /// <summary>
        /// Unlike the other llama.cpp path fields, which start empty, the model folder is filled
        /// from LlamaCppSettings.GetDefaultModelFolder() by the field initializer, which runs
        /// before the constructor body.
        /// </summary>
        private string _llamaCppModelFolder = LlamaCppSettings.GetDefaultModelFolder();
        private string _llamaCppLightModelPath = "";
        private string _llamaCppDefaultModelPath = "";
        private string _llamaCppPerformanceModelPath = "";
        private string _llamaCppVisionModelPath = "";
        private string _llamaCppMmprojPath = "";
        /// <summary>
        /// The image-description and OCR vision profile ids both start as "default-vision", so they
        /// refer to the same profile until one of them is changed.
        /// </summary>
        private string _llamaCppDefaultImageDescriptionVisionProfileId = "default-vision";
        private string _llamaCppDefaultOcrVisionProfileId = "default-vision";
        private string _llamaCppVisionDetailLevel = "Standard";
        /// <summary>
        /// The minimum and maximum image token counts both start at 560, so the initial range
        /// covers a single value.
        /// </summary>
        private int _llamaCppVisionImageMinTokens = 560;
        private int _llamaCppVisionImageMaxTokens = 560;
        /// <summary>
        /// The vision batch and micro-batch sizes both start at 1024.
        /// </summary>
        private int _llamaCppVisionBatchSize = 1024;
        private int _llamaCppVisionUBatchSize = 1024;
        private bool _llamaCppRetryVisionWithoutMmprojOffload = true;
        private bool _llamaCppUseReducedContextForVision = true;
        private int _llamaCppVisionContextSize = 4096;
        /// <summary>
        /// Works out to 10 * 1024 * 1024 = 10,485,760 bytes.
        /// </summary>
        private int _llamaCppVisionMaxImageBytes = 10 * 1024 * 1024;
        /// <summary>
        /// The audio backend starts as "Auto". The mtmd-cli, audio model and adapter paths all
        /// start empty.
        /// </summary>
        private string _llamaCppAudioBackend = "Auto";
        private string _llamaCppAudioMtmdCliExecutablePath = "";
        private string _llamaCppAudioModelPath = "";
        private string _llamaCppAudioAdapterPath = "";
        private string _llamaCppWhisperExecutablePath = "";
        private string _llamaCppWhisperModelPath = "";
        /// <summary>
        /// This status line and the "Balanced" preset and "Auto" GPU mode below are the starting
        /// state of the Whisper settings before any model is picked.
        /// </summary>
        private string _whisperModelInstallStateText = "No Whisper model selected.";
        private string _llamaCppWhisperModelPreset = "Balanced";
        private string _llamaCppWhisperGpuMode = "Auto";
        /// <summary>
        /// Audio defaults: a 4096 context, 1024 output tokens, temperature 0.1, language "Auto",
        /// and unloading of other runtimes for audio turned on.
        /// </summary>
        private int _llamaCppAudioContextSize = 4096;
        private int _llamaCppAudioMaxOutputTokens = 1024;
        private double _llamaCppAudioTemperature = 0.1;
        private string _llamaCppAudioDefaultLanguage = "Auto";
        private bool _llamaCppUnloadOtherRuntimesForAudio = true;
        /// <summary>
        /// All three per-tier context sizes start at 8192. The llama.cpp port starts at 18080.
        /// </summary>
        private int _llamaCppDefaultContextSize = 8192;
        private int _llamaCppLightContextSize = 8192;
        private int _llamaCppPerformanceContextSize = 8192;
        private int _llamaCppPort = 18080;
        /// <summary>
        /// The GPU layers start at -1, the same value used for _localHttpGpuOffloadLayers.
        /// </summary>
        private int _llamaCppGpuLayers = -1;
        /// <summary>
        /// The logical batch starts at 2048 and the physical batch at 512. Concurrent predictions
        /// start at 1.
        /// </summary>
        private int _llamaCppBatchSize = 2048;
        private int _llamaCppPhysicalBatchSize = 512;
        private int _llamaCppMaxConcurrentPredictions = 1;
        /// <summary>
        /// The device id default is the lowercase "auto", while the selection mode below uses
        /// "Auto". Any string compare that is case-sensitive treats these as different values.
        /// </summary>
        private string _llamaCppSelectedDeviceId = "auto";
        private string _llamaCppDetectedDevicesText = "Devices not detected yet.";
        private string _llamaCppModelSelectionMode = "Auto";
        private string _llamaCppManualModelTier = "Default";
        /// <summary>
        /// Flash attention, disabled reasoning and mmap all start true. Extra arguments start
        /// empty.
        /// </summary>
        private bool _llamaCppUseFlashAttention = true;
        private bool _llamaCppDisableReasoning = true;
        private bool _llamaCppUseMmap = true;
        private string _llamaCppExtraArguments = "";
        private string _aiConnectionStatusText = "";
        private string _statusText = "Ready.";
        private string _databasePath = "";
        private string _databaseLocation = "";
        /// <summary>
        /// This default matches the first entry of DatabaseStorageScopeOptions.
        /// </summary>
        private string _databaseStorageScope = "Only me";
        private bool _automaticLocalBackupEnabled = true;
        private string _backupRepositoryPath = "";
        /// <summary>
        /// Both cloud provider fields start as "Off", the first entry of
        /// CloudBackupProviderOptions.
        /// </summary>
        private string _cloudBackupProvider = "Off";
        private string _selectedCloudBackupProvider = "Off";
        private string _cloudBackupFolder = "Not configured";
        private string _cloudDestinationStatus = "Off";
        private string _lastDatabaseBackupText = "No backup recorded yet.";
        private string _lastCloudBackupText = "Not configured";
        private string _lastProtectedExportText = "No protected backup created yet.";
        /// <summary>
        /// Starts as the display text "Every 3 months".
        /// </summary>
        private string _vaultBackupReminderText = "Every 3 months";
        private string _llamaCppRuntimeStatusText = "Runtime status unknown.";
        private string _manualTextRuntimePath = "";
        private string _manualTextModelPath = "";
        /// <summary>
        /// Manual text verification starts as "Not configured". The runtime path, model path and
        /// the two validation identities start empty.
        /// </summary>
        private string _manualTextVerificationState = "Not configured";
        private string _manualTextValidationRuntimeIdentity = "";
        private string _manualTextValidationModelIdentity = "";
        /// <summary>
        /// These runtime status strings start empty and have no placeholder text, unlike
        /// _llamaCppRuntimeStatusText above.
        /// </summary>
        private string _llamaCppRuntimeModelTierText = "";
        private string _llamaCppRuntimeModelFileName = "";
        private string _llamaCppRuntimeContextSizeText = "";
        private string _llamaCppRuntimePortText = "";
        private string _llamaCppRuntimeProcessIdText = "";
        private string _llamaCppRuntimeHealthText = "";
        private string _llamaCppRuntimeLastErrorText = "";
        /// <summary>
        /// This is fixed text. Its 4096 and 8192 figures are not computed from the context size
        /// fields, so changing those fields does not change this string.
        /// </summary>
        private string _llamaCppRoutingPolicyText = "Automatic Performance routing: disabled. Normal tasks: 4096. Worksheet/Lesson: 8192.";
        private string _lastAudioDiagnosticsText = "No audio runtime diagnostics have been captured yet. Run Test audio runtime first.";
        private string _lastWhisperProbeCommandText = "No whisper.cpp probe command has been captured yet. Run Test audio runtime with whisper.cpp first.";
        /// <summary>
        /// Created with target-typed new, so it is never null at construction.
        /// </summary>
        private AiPipelinePreferences _loadedAiPipelinePreferences = new();
        /// <summary>
        /// Status lines for the model scan, hardware detection and auto-manager. Each starts with a
        /// "not run" or "unknown" message. The standard model folder state starts empty.
        /// </summary>
        private string _localModelScanStatusText = "Local model scan not run yet.";
        private string _standardModelFolderStateText = "";
        private string _hardwareRecommendationText = "No hardware recommendation available yet.";
        private string _autoManagerSystemText = "Hardware detection has not run yet.";
        private string _autoManagerRuntimeText = "No active runtime.";
        private string _autoManagerModelsText = "No managed models.";
        private string _autoManagerCatalogText = "Official catalog has not been checked yet.";
        private string _autoManagerIntegrityText = "Integrity status unknown.";

        /// <summary>
        /// Getter-only option lists: the collection instances never change, so bindings stay
        /// attached while the contents change through ObservableCollection notifications. These
        /// lists start empty at construction.
        /// </summary>
        public ObservableCollection<string> LanguageOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ThemeOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ExportFormatOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> WordExportFormattingPresetOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> CountryOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AuthorityRegionOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> InstitutionTypeOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PerformanceLevelOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> SchoolYearOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> TermOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableAiModels { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AiProcessingModeOptions { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Filled by a collection initializer with three entries. The first entry is the default
        /// value of _databaseStorageScope.
        /// </summary>
        public ObservableCollection<string> DatabaseStorageScopeOptions { get; } = new ObservableCollection<string>
        {
            "Only me",
            "All users on this computer",
            "Custom location"
        };

        /// <summary>
        /// Filled by a collection initializer with six entries. "Off" comes first and is the
        /// default value of both cloud provider fields.
        /// </summary>
        public ObservableCollection<string> CloudBackupProviderOptions { get; } = new ObservableCollection<string>
        {
            "Off", "Microsoft OneDrive", "Google Drive", "Dropbox", "Nextcloud", "Other synchronized folder"
        };

        /// <summary>
        /// The llama.cpp option lists start empty, like the general option lists above. The device
        /// list holds LlamaCppDeviceOption items rather than strings.
        /// </summary>
        public ObservableCollection<LlamaCppDeviceOption> LlamaCppDeviceOptions { get; } = new ObservableCollection<LlamaCppDeviceOption>();
        public ObservableCollection<string> LlamaCppModelSelectionModeOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppManualModelTierOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppVisionProfileOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppVisionDetailLevelOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppAudioBackendOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppAudioLanguageOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppWhisperModelPresetOptions { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> LlamaCppWhisperGpuModeOptions { get; } = new ObservableCollection<string>();
        /// <summary>
        /// InstalledModelInfo is also the type of _selectedWhisperModel.
        /// </summary>
        public ObservableCollection<InstalledModelInfo> InstalledWhisperModels { get; } = new ObservableCollection<InstalledModelInfo>();
        /// <summary>
        /// Card collections for the AI pipeline and local model sections. The constructor's last
        /// call is RefreshAiPipelineCards.
        /// </summary>
        public ObservableCollection<AiPipelineCardViewModel> AiPipelineCards { get; } = new ObservableCollection<AiPipelineCardViewModel>();
        public ObservableCollection<LocalModelSettingsCardViewModel> LocalModelCards { get; } = new ObservableCollection<LocalModelSettingsCardViewModel>();
        /// <summary>
        /// Only this class can set it. It starts as an empty string.
        /// </summary>
        public string LastSettingsSummaryProjectionDiagnostics { get; private set; } = "";

        /// <summary>
        /// Starts empty. It holds CloudSyncProviderRoot entries rather than display strings.
        /// </summary>
        public ObservableCollection<CloudSyncProviderRoot> DetectedCloudFolders { get; } = new ObservableCollection<CloudSyncProviderRoot>();

        /// <summary>
        /// The constructor receives every dependency as a parameter and creates none of them
        /// itself.
        /// </summary>
        public SettingsViewModel(
            AppPreferencesRepository preferencesRepository,
            IMachineAiConfigurationService machineAiConfiguration,
            InstitutionSuggestionService institutionSuggestionService,
            SchoolYearService schoolYearService,
            TermSuggestionService termSuggestionService,
            ShellNavigationService navigationService,
            LMStudioProvider lmStudioProvider,
            ILlamaCppRuntimeService llamaCppRuntimeService,
            IModelRuntimeService modelRuntimeService,
            IAiRuntimeStatusService runtimeStatusService,
            ILocalAudioRuntimeProbeService audioRuntimeProbeService,
            IAiPipelineSettingsSummaryService pipelineSummaryService,
            IAiModuleCatalogService moduleCatalogService,
            IAiModuleScannerService moduleScannerService,
            IAiAssetStateService assetStateService,
            ILocalHardwareSummaryService localHardwareSummaryService,
            IModelCatalogService modelCatalogService,
            IRuntimeLoggingService runtimeLoggingService,
            IEldeNorAutoConfigurator eldeNorAutoConfigurator,
            ISupportConfigurationSnapshotService supportConfigurationSnapshotService,
            IStandardAssetDownloadService standardAssetDownloadService,
            ILlamaRuntimeProbeService llamaRuntimeProbeService,
            IRuntimeSelectionService runtimeSelectionService,
            IAppStatusMessageService appStatusMessageService,
            ITeachingDataProfileService teachingDataProfiles,
            ITeachingDatabaseRelocationService databaseRelocation,
            ICloudBackupService cloudBackups,
            ICloudSyncProviderDiscoveryService cloudDiscovery,
            IStudentVaultExportReminderService vaultExportReminder,
            IProtectedContentAccessService protectedContentAccess,
            IProtectedContentSessionService protectedContentSession)
        {
            // Every assignment happens before the two method calls at the end, so any service
            // field those calls read is already set.
            _preferencesRepository = preferencesRepository;
            _machineAiConfiguration = machineAiConfiguration;
            _institutionSuggestionService = institutionSuggestionService;
            _schoolYearService = schoolYearService;
            _termSuggestionService = termSuggestionService;
            _navigationService = navigationService;
            _lmStudioProvider = lmStudioProvider;
            _llamaCppRuntimeService = llamaCppRuntimeService;
            _modelRuntimeService = modelRuntimeService;
            _runtimeStatusService = runtimeStatusService;
            _audioRuntimeProbeService = audioRuntimeProbeService;
            _pipelineSummaryService = pipelineSummaryService;
            _moduleCatalogService = moduleCatalogService;
            _moduleScannerService = moduleScannerService;
            _assetStateService = assetStateService;
            _localHardwareSummaryService = localHardwareSummaryService;
            _modelCatalogService = modelCatalogService;
            _runtimeLoggingService = runtimeLoggingService;
            _eldeNorAutoConfigurator = eldeNorAutoConfigurator;
            _supportConfigurationSnapshotService = supportConfigurationSnapshotService;
            _standardAssetDownloadService = standardAssetDownloadService;
            _llamaRuntimeProbeService = llamaRuntimeProbeService;
            _runtimeSelectionService = runtimeSelectionService;
            _appStatusMessageService = appStatusMessageService;
            _teachingDataProfiles = teachingDataProfiles;
            _databaseRelocation = databaseRelocation;
            _cloudBackups = cloudBackups;
            _cloudDiscovery = cloudDiscovery;
            _vaultExportReminder = vaultExportReminder;
            _protectedContentAccess = protectedContentAccess;
            _protectedContentSession = protectedContentSession;
            // Runs before RefreshAiPipelineCards. This is the last work the constructor does.
            LoadStaticOptions();
            RefreshAiPipelineCards();
        }

        /// <summary>
        /// Expression-bodied with no setter, so reading it never raises change notification. It
        /// reports _preferencesLoaded as it stands.
        /// </summary>
        public bool PreferencesLoaded => _preferencesLoaded;

        /// <summary>
        /// The count setters are private, so only this class updates them. Bound views learn of
        /// changes through SetProperty.
        /// </summary>
        public int LocalTextModelCount
        {
            get => _localTextModelCount;
            private set => SetProperty(ref _localTextModelCount, value);
        }

        /// <summary>
        /// LocalVisionFileCount is computed and has no notification of its own, so this setter
        /// raises it whenever the stored count changes. For example, with 2 models and 1 projector
        /// the total is 3; setting this property to 3 raises both properties, and the total then
        /// reads 4.
        /// </summary>
        public int LocalVisionModelCount
        {
            get => _localVisionModelCount;
            private set
            {
                // When SetProperty returns false, neither this property nor LocalVisionFileCount
                // is raised.
                if (SetProperty(ref _localVisionModelCount, value))
                {
                    RaisePropertyChanged(nameof(LocalVisionFileCount));
                }
            }
        }

        /// <summary>
        /// Mirrors LocalVisionModelCount: a change here also raises LocalVisionFileCount, because
        /// that total depends on both counts.
        /// </summary>
        public int LocalVisionProjectorCount
        {
            get => _localVisionProjectorCount;
            private set
            {
                if (SetProperty(ref _localVisionProjectorCount, value))
                {
                    RaisePropertyChanged(nameof(LocalVisionFileCount));
                }
            }
        }

        /// <summary>
        /// Sums the two vision counts each time it is read. It relies on the two setters above to
        /// announce changes.
        /// </summary>
        public int LocalVisionFileCount => LocalVisionModelCount + LocalVisionProjectorCount;

        /// <summary>
        /// The Whisper and creative counts have no dependent property, so their setters only call
        /// SetProperty.
        /// </summary>
        public int LocalWhisperModelCount
        {
            get => _localWhisperModelCount;
            private set => SetProperty(ref _localWhisperModelCount, value);
        }

        public int LocalCreativeModelCount
        {
            get => _localCreativeModelCount;
            private set => SetProperty(ref _localCreativeModelCount, value);
        }

        /// <summary>
        /// The scan status, running flag, folder state and hardware text have private setters, so
        /// the view can only read them.
        /// </summary>
        public string LocalModelScanStatusText
        {
            get => _localModelScanStatusText;
            private set => SetProperty(ref _localModelScanStatusText, value);
        }

        public bool IsLocalModelScanRunning
        {
            get => _isLocalModelScanRunning;
            private set => SetProperty(ref _isLocalModelScanRunning, value);
        }

        public string StandardModelFolderStateText
        {
            get => _standardModelFolderStateText;
            private set => SetProperty(ref _standardModelFolderStateText, value);
        }

        public string HardwareRecommendationText
        {
            get => _hardwareRecommendationText;
            private set => SetProperty(ref _hardwareRecommendationText, value);
        }

        /// <summary>
        /// The preference properties below have public setters that write straight through
        /// SetProperty, unless a comment says otherwise.
        /// </summary>
        public string PreferredLanguage
        {
            get => _preferredLanguage;
            set => SetProperty(ref _preferredLanguage, value);
        }

        public string PreferredTheme
        {
            get => _preferredTheme;
            set => SetProperty(ref _preferredTheme, value);
        }

        /// <summary>
        /// After a real change, RefreshInstitutionOptions runs. Setting the same code again runs no
        /// refresh, because SetProperty returns false.
        /// </summary>
        public string DefaultCountryCode
        {
            get => _defaultCountryCode;
            set
            {
                if (SetProperty(ref _defaultCountryCode, value))
                {
                    RefreshInstitutionOptions();
                }
            }
        }

        /// <summary>
        /// Works like DefaultCountryCode, but a change here runs RefreshInstitutionTypeOptions
        /// instead.
        /// </summary>
        public string DefaultAuthorityRegion
        {
            get => _defaultAuthorityRegion;
            set
            {
                if (SetProperty(ref _defaultAuthorityRegion, value))
                {
                    RefreshInstitutionTypeOptions();
                }
            }
        }

        /// <summary>
        /// This setter triggers no refresh, unlike the country and region setters above it.
        /// </summary>
        public string DefaultInstitutionType
        {
            get => _defaultInstitutionType;
            set => SetProperty(ref _defaultInstitutionType, value);
        }

        public string DefaultPerformanceLevel
        {
            get => _defaultPerformanceLevel;
            set => SetProperty(ref _defaultPerformanceLevel, value);
        }

        /// <summary>
        /// The value is stored as given. No range is applied here, unlike the Word export sizes.
        /// </summary>
        public int DefaultLessonLengthMinutes
        {
            get => _defaultLessonLengthMinutes;
            set => SetProperty(ref _defaultLessonLengthMinutes, value);
        }

        public bool AutoSelectCurrentSchoolYear
        {
            get => _autoSelectCurrentSchoolYear;
            set => SetProperty(ref _autoSelectCurrentSchoolYear, value);
        }

        public bool AutoSelectCurrentTerm
        {
            get => _autoSelectCurrentTerm;
            set => SetProperty(ref _autoSelectCurrentTerm, value);
        }

        public string PreferredSchoolYear
        {
            get => _preferredSchoolYear;
            set => SetProperty(ref _preferredSchoolYear, value);
        }

        public string PreferredTerm
        {
            get => _preferredTerm;
            set => SetProperty(ref _preferredTerm, value);
        }

        public string PreferredName
        {
            get => _preferredName;
            set => SetProperty(ref _preferredName, value);
        }

        public bool ReopenLastWorkspace
        {
            get => _reopenLastWorkspace;
            set => SetProperty(ref _reopenLastWorkspace, value);
        }

        public bool OpenFilesIntoWorkspace
        {
            get => _openFilesIntoWorkspace;
            set => SetProperty(ref _openFilesIntoWorkspace, value);
        }

        public bool PersistNonWorkspaceContext
        {
            get => _persistNonWorkspaceContext;
            set => SetProperty(ref _persistNonWorkspaceContext, value);
        }

        public bool ClearWorkspaceOnExit
        {
            get => _clearWorkspaceOnExit;
            set => SetProperty(ref _clearWorkspaceOnExit, value);
        }

        public string PreferredExportFormat
        {
            get => _preferredExportFormat;
            set => SetProperty(ref _preferredExportFormat, value);
        }

        public string WordExportFormattingPreset
        {
            get => _wordExportFormattingPreset;
            set => SetProperty(ref _wordExportFormattingPreset, value);
        }

        /// <summary>
        /// The value goes through Clamp with the bounds 8 and 18 before SetProperty, so the field
        /// holds Clamp's result and never the raw input.
        /// </summary>
        public double WordExportBodyFontSize
        {
            get => _wordExportBodyFontSize;
            set => SetProperty(ref _wordExportBodyFontSize, Clamp(value, 8d, 18d));
        }

        /// <summary>
        /// The heading size goes through Clamp with the bounds 10 and 24.
        /// </summary>
        public double WordExportHeadingFontSize
        {
            get => _wordExportHeadingFontSize;
            set => SetProperty(ref _wordExportHeadingFontSize, Clamp(value, 10d, 24d));
        }

        /// <summary>
        /// The line spacing goes through Clamp with the bounds 1 and 2.
        /// </summary>
        public double WordExportLineSpacing
        {
            get => _wordExportLineSpacing;
            set => SetProperty(ref _wordExportLineSpacing, Clamp(value, 1d, 2d));
        }

        public string AiProvider
        {
            get => _aiProvider;
            set => SetProperty(ref _aiProvider, value);
        }

        /// <summary>
        /// Stored as given. No URL check is made here, and _allowOnlyEldeNorEndpoints is not
        /// consulted in this setter.
        /// </summary>
        public string AiBaseUrl
        {
            get => _aiBaseUrl;
            set => SetProperty(ref _aiBaseUrl, value);
        }

        public string AiModelName
        {
            get => _aiModelName;
            set => SetProperty(ref _aiModelName, value);
        }

        /// <summary>
        /// Stored without any bounds, unlike the Word export values above.
        /// </summary>
        public double AiTemperature
        {
            get => _aiTemperature;
            set => SetProperty(ref _aiTemperature, value);
        }

        /// <summary>
        /// Stored as given. The starting value is 4096, the same as the worksheet and lesson
        /// limits.
        /// </summary>
        public int AiMaxTokensMaterial
        {
            get => _aiMaxTokensMaterial;
            set => SetProperty(ref _aiMaxTokensMaterial, value);
        }
    }
}
