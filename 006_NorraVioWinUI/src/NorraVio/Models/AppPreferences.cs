/*
 * Mutable holder for user settings: language, theme, school defaults, workspace behaviour, Word
 * export and AI access. Every property starts from a literal or a public constant, so a new
 * instance already holds a full default set, and any field can be restored by assigning its
 * matching constant. Processing mode, export preset and detail level are plain strings rather than
 * enums, with their known values given as constants.
 */
namespace NorraVio.Models;

public sealed class AppPreferences
{
    public const string DefaultAiProvider = "LM Studio";
    /// <summary>
    /// Default endpoint is the loopback address, which fits AllowOnlyEldeNorEndpoints starting as
    /// true.
    /// </summary>
    public const string DefaultAiBaseUrl = "http://127.0.0.1:1234/v1";
    public const double DefaultAiTemperature = 0.7;
    /// <summary>
    /// Each of the three token caps starts at 4096 and backs its own property, so the Material,
    /// Worksheet and Lesson limits can differ.
    /// </summary>
    public const int DefaultAiMaxTokensMaterial = 4096;
    public const int DefaultAiMaxTokensWorksheet = 4096;
    public const int DefaultAiMaxTokensLesson = 4096;
    /// <summary>
    /// The unit is seconds, so the default of 120 is two minutes.
    /// </summary>
    public const int DefaultAiRequestTimeoutSeconds = 120;
    /// <summary>
    /// These are the defaults for the five LocalHttp properties further down, assigned one to one.
    /// </summary>
    public const int DefaultLocalHttpContextWindow = 8192;
    public const int DefaultLocalHttpGpuOffloadLayers = -1;
    public const double DefaultLocalHttpTopP = 0.95;
    public const double DefaultLocalHttpRepeatPenalty = 0;
    public const int DefaultLocalHttpSeed = -1;
    /// <summary>
    /// These are the values AiProcessingMode may take; the property is a plain string, so this
    /// class itself does not limit it to these five.
    /// </summary>
    public const string AiProcessingModeControlledLocalRunner = "ControlledLocalRunner";
    public const string AiProcessingModeLocalHttpApi = "LocalHttpApi";
    public const string AiProcessingModeControlledLlamaCppServer = "ControlledLlamaCppServer";
    public const string AiProcessingModeSoldeRenCloudService = "SoldeRenCloudService";
    public const string AiProcessingModePrivateApi = "PrivateApi";
    public const string DefaultAiProcessingMode = AiProcessingModeLocalHttpApi;
    /// <summary>
    /// These are the labels for WordExportFormattingPreset; each label names its font, and Standard
    /// is the default.
    /// </summary>
    public const string WordExportPresetStandard = "Standard (Arial)";
    public const string WordExportPresetClassic = "Classic (Times New Roman)";
    public const string WordExportPresetModern = "Modern (Segoe UI)";
    public const string WordExportPresetFun = "Fun (Comic Sans MS)";
    public const string DefaultWordExportFormattingPreset = WordExportPresetStandard;
    public const double DefaultWordExportBodyFontSize = 11;
    public const double DefaultWordExportHeadingFontSize = 14;
    public const double DefaultWordExportLineSpacing = 1.15;
    public const string DefaultLessonPlanDetailLevel = "Short";

    public string PreferredLanguage { get; set; } = "System";
    public string PreferredTheme { get; set; } = "System";
    public string? PreferredName { get; set; }
    public string? DefaultCountryCode { get; set; }
    public string? DefaultAuthorityRegion { get; set; }
    public string? DefaultInstitutionType { get; set; }
    public string? DefaultPerformanceLevel { get; set; }
    public string? PreferredSchoolYear { get; set; }
    public string? PreferredTerm { get; set; }
    /// <summary>
    /// Lesson length is in minutes and starts at 45.
    /// </summary>
    public int DefaultLessonLengthMinutes { get; set; } = 45;
    /// <summary>
    /// All six flags from here to ClearWorkspaceOnExit start true, so school year, term and
    /// workspace automation are on by default.
    /// </summary>
    public bool AutoSelectCurrentSchoolYear { get; set; } = true;
    public bool AutoSelectCurrentTerm { get; set; } = true;
    public bool ReopenLastWorkspace { get; set; } = true;
    public bool OpenFilesIntoWorkspace { get; set; } = true;
    public bool PersistNonWorkspaceContext { get; set; } = true;
    public bool ClearWorkspaceOnExit { get; set; } = true;
    public string PreferredExportFormat { get; set; } = "Clipboard";
    public string WordExportFormattingPreset { get; set; } = WordExportPresetStandard;
    public double WordExportBodyFontSize { get; set; } = DefaultWordExportBodyFontSize;
    public double WordExportHeadingFontSize { get; set; } = DefaultWordExportHeadingFontSize;
    public double WordExportLineSpacing { get; set; } = DefaultWordExportLineSpacing;
    public string PreferredLessonPlanDetailLevel { get; set; } = DefaultLessonPlanDetailLevel;
    public string AiProvider { get; set; } = DefaultAiProvider;
    public string AiBaseUrl { get; set; } = DefaultAiBaseUrl;
    /// <summary>
    /// The model name is empty until one is chosen, because no default name is supplied.
    /// </summary>
    public string AiModelName { get; set; } = string.Empty;
    public double AiTemperature { get; set; } = DefaultAiTemperature;
    public int AiMaxTokensMaterial { get; set; } = DefaultAiMaxTokensMaterial;
    public int AiMaxTokensWorksheet { get; set; } = DefaultAiMaxTokensWorksheet;
    public int AiMaxTokensLesson { get; set; } = DefaultAiMaxTokensLesson;
    public int AiRequestTimeoutSeconds { get; set; } = DefaultAiRequestTimeoutSeconds;
    public bool AllowOnlyEldeNorEndpoints { get; set; } = true;
    public int LocalHttpContextWindow { get; set; } = DefaultLocalHttpContextWindow;
    public int LocalHttpGpuOffloadLayers { get; set; } = DefaultLocalHttpGpuOffloadLayers;
    public double LocalHttpTopP { get; set; } = DefaultLocalHttpTopP;
    public double LocalHttpRepeatPenalty { get; set; } = DefaultLocalHttpRepeatPenalty;
    public int LocalHttpSeed { get; set; } = DefaultLocalHttpSeed;
    public string AiProcessingMode { get; set; } = DefaultAiProcessingMode;
    public string AiConnectionStatus { get; set; } = "Unknown";
    public bool LocalHttpApiSupportsImageUnderstanding { get; set; }
    /// <summary>
    /// Both nested objects are created with each instance, so separate instances never share them
    /// and neither is null unless a caller assigns null.
    /// </summary>
    public LlamaCppSettings LlamaCppSettings { get; set; } = new();
    public AiPipelinePreferences AiPipelinePreferences { get; set; } = new();
    /// <summary>
    /// Both privacy-pass requirements start true.
    /// </summary>
    public bool RequirePrivacyPassForApiStudentAi { get; set; } = true;
    public bool RequirePrivacyPassForControlledLocalRunnerStudentAi { get; set; } = true;
    /// <summary>
    /// UpdatedAt is taken from DateTime.UtcNow at construction; this class never refreshes it when
    /// other properties change.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
