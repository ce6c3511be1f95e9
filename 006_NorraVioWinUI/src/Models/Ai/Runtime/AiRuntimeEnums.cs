/*
 * Defines runtime-side vocabularies for local AI: asset kinds and states, modules and pipelines,
 * downloads, LlamaCpp server state, workloads, machine backend and component state, runtime mode,
 * model tier and status sources. Several enums keep older names as aliases that share a current
 * member's value. Such names compare equal, and one switch can label only one of them.
 */
namespace NorraVio.WinUI.Models.Ai.Runtime;

public enum AiAssetAvailability
{
    BuiltInStaticRecommendation,
    LocalOnlyDetected,
    FutureDownloadAvailable,
    PlannedUnavailable,
    Deprecated,
    Unknown,
}

public enum AiAssetKind
{
    TextModel,
    VisionModel,
    VisionProjector,
    WhisperModel,
    RuntimeBinary,
    ImageGenerationModel,
    VideoGenerationModel,
    TextToSpeechModel,
    SongwritingModel,
    Unknown,
}

public enum AiAssetLocalState
{
    NotPresent,
    PresentUnconfigured,
    Configured,
    VerifiedWhereApplicable,
    StaleWhereApplicable,
    FailedWhereApplicable,
    FutureDownloadNotImplemented,
    PlannedUnavailable,
}

public enum AiCapabilityManagementMode
{
    Auto,
    Manual,
}

public enum AiDownloadOperationState
{
    Queued,
    Resolving,
    Downloading,
    Paused,
    Verifying,
    Installing,
    Completed,
    Failed,
    Cancelled,
}

public enum AiModuleInstallState
{
    NotInstalled,
    Installed,
    ConfiguredExternal,
    PlannedUnavailable,
}

public enum AiModuleKind
{
    LargeLanguageModel,
    ImageVision,
    AudioSpeech,
    ImageGeneration,
    VideoGeneration,
    TextToSpeech,
    Songwriting,
}

public enum AiModuleStatus
{
    NotInstalled,
    InstalledNotConfigured,
    ConfiguredNotVerified,
    VerifiedLocally,
    Stale,
    Failed,
    PlannedUnavailable,
}

public enum AiPipelineInstallState
{
    Unknown,
    NotInstalled,
    Installed,
    ConfiguredExternal,
    PlannedUnavailable,
    /// <summary>
    /// Configured is ConfiguredExternal (3), not a value of its own.
    /// </summary>
    Configured = ConfiguredExternal,
}

public enum AiPipelineKind
{
    LargeLanguageModel,
    ImageVision,
    AudioSpeech,
    ImageGeneration,
    VideoGeneration,
    TextToSpeech,
    Songwriting,
    /// <summary>
    /// Vision is ImageVision (1), SpeechToText is AudioSpeech (2), LlmTextGeneration is
    /// LargeLanguageModel (0) and SpeechGeneration is TextToSpeech (5).
    /// </summary>
    Vision = ImageVision,
    SpeechToText = AudioSpeech,
    LlmTextGeneration = LargeLanguageModel,
    SpeechGeneration = TextToSpeech
}

public enum AiPipelineMode
{
    Automatic,
    NorraVioCloud,
    ManualLocalEndpoint,
    ExternalApi,
}

public enum AiPipelineVerificationState
{
    Unknown,
    NotRequired,
    NotVerified,
    Verified,
    VerifiedLocally,
    Failed,
    Stale,
    PlannedUnavailable,
    /// <summary>
    /// NotTested equals NotVerified (2).
    /// </summary>
    NotTested = NotVerified,
}

/// <summary>
/// Numbers follow declaration order, from NotConfigured at 0 to DegradedFallback at 21, not a
/// lifecycle. A range test such as state &gt;= Ready (11) would also take in Failed (16) and
/// Faulted (19).
/// </summary>
public enum LlamaCppRuntimeState
{
    NotConfigured,
    Idle,
    Validating,
    RuntimeMissing,
    ModelMissing,
    Stopped,
    Starting,
    Loading,
    SwitchingModel,
    Stopping,
    Canceled,
    Ready,
    PortInUse,
    ExternalServerDetected,
    ProcessExited,
    Running,
    Failed,
    NotImplemented,
    Busy,
    Faulted,
    Unhealthy,
    DegradedFallback,
}

public enum EldeNorWorkloadKind
{
    None,
    TextGeneration,
    VisionUnderstanding,
    SpeechTranscription,
    ImageGeneration,
    TextToSpeech,
    MusicGeneration,
    /// <summary>
    /// AiGeneration equals TextGeneration (1) and VisionIngestion equals VisionUnderstanding (2).
    /// None at 0 is what an unset field holds.
    /// </summary>
    AiGeneration = TextGeneration,
    VisionIngestion = VisionUnderstanding
}

public enum MachineAiBackend
{
    Unknown,
    Cuda,
    Vulkan,
    Cpu,
    MultiBackend,
}

public enum MachineAiBindingAuthority
{
    LegacyV1,
    Manual,
    ManagedV2,
}

public enum MachineAiComponentState
{
    NotConfigured,
    ConfiguredUnverified,
    Ready,
    Broken,
    RepairAvailable,
    Downloading,
    Installing,
    Disabled,
    UpdateAvailable,
    ValidationInProgress,
    /// <summary>
    /// Unknown and NotInstalled equal NotConfigured (0), Configured equals ConfiguredUnverified (1)
    /// and Failed equals Broken (3). A stored Unknown therefore cannot be told apart from
    /// NotInstalled.
    /// </summary>
    Unknown = NotConfigured,
    NotInstalled = NotConfigured,
    Configured = ConfiguredUnverified,
    Failed = Broken,
}

public enum MachineAiRuntimeMode
{
    Managed,
    Manual,
    /// <summary>
    /// Auto, Bundled and BuiltIn equal Managed (0), and Custom equals Manual (1), which leaves two
    /// distinct values.
    /// </summary>
    Auto = Managed,
    Bundled = Managed,
    BuiltIn = Managed,
    Custom = Manual
}

public enum ModelTier
{
    Auto,
    Light,
    Default,
    Performance,
    /// <summary>
    /// Unspecified equals Auto (0), which is also the value of an unset ModelTier.
    /// </summary>
    Unspecified = Auto
}

public enum StandardAiAssetId
{
    LlamaServerRuntime,
    TextModelLight,
    TextModelDefault,
    TextModelPerformance,
    VisionModel,
    VisionProjector,
    WhisperRuntime,
    WhisperModel,
}

public enum StandardAiAssetInstallState
{
    Installed,
    Missing,
    ConfiguredExternal,
    ConfiguredMissing,
    DownloadAvailable,
    DownloadDisabled,
    PackageInvalid,
    NotAvailable,
    Unknown,
}

public enum StatusSourceKind
{
    RunningWorkload,
    RecentCompletedWorkload,
    SelectedContextItem,
    DefaultTextRuntime,
    SettingsDiagnostics,
}
