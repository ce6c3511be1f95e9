/*
 * Defines version-two vocabularies for AI profiles and packages, including artifact integrity,
 * install actions, installation state and a readiness ladder. Architecture and platform gain an
 * Any member, and some enums keep older names as aliases that share a current member's value.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public enum AiArchitecture
{
    X64,
    Arm64,
    Any,
}

public enum AiArtifactIntegrityState
{
    Unknown,
    Valid,
    Missing,
    HashMismatch,
    InvalidReceipt,
    /// <summary>
    /// Corrupt equals HashMismatch (3), so a test for either one matches both.
    /// </summary>
    Corrupt = HashMismatch
}

public enum AiConcurrencyMode
{
    SerializedExecution,
    ResidentParallel,
    VerifiedConcurrentExecution,
}

public enum AiInstallCategory
{
    Llm,
    Vision,
    Image,
    Speech,
    Music,
    Video,
    Runtime,
    Profiles,
}

public enum AiLifecycleState
{
    Active,
    Deprecated,
    Revoked,
}

public enum AiOffloadingSupport
{
    None,
    Partial,
    Full,
    RuntimeDependent,
}

public enum AiPackageExportType
{
    Model,
    Executable,
    PromptInstructor,
    Configuration,
    Codec,
    Data,
    Other,
}

public enum AiPackageRole
{
    ModelComponent,
    Runtime,
    PromptInstructor,
    SupportComponent,
}

public enum AiPlatform
{
    Windows,
    Linux,
    MacOS,
    Any,
}

public enum AiPortfolioRole
{
    Fast,
    Balanced,
    Quality,
}

public enum AiProfileInstallActionKind
{
    ReuseValidArtifact,
    DownloadArtifact,
    RepairArtifact,
    OptionalArtifactNotSelected,
    BlockingIssue,
    /// <summary>
    /// Install and InstallArtifact equal DownloadArtifact (1), and Repair equals RepairArtifact
    /// (2), so one switch can label only one name from each pair.
    /// </summary>
    Install = DownloadArtifact,
    InstallArtifact = DownloadArtifact,
    Repair = RepairArtifact
}

public enum AiProfileInstallationState
{
    NotInstalled,
    PartiallyInstalled,
    Installed,
    Invalid,
    RepairAvailable,
    Unsupported,
    Deprecated,
    Revoked,
}

public enum AiProfileReadinessStage
{
    /// <summary>
    /// Stages run from Unknown at 0 to Ready at 11 in declaration order, and inserting a member
    /// renumbers every later stage.
    /// </summary>
    Unknown,
    Known,
    LifecyclePermitted,
    TargetCompatible,
    ComponentsComplete,
    ReceiptsValid,
    IntegrityValid,
    Bound,
    RuntimeAvailable,
    RuntimeVerified,
    CapabilityVerified,
    Ready,
}

public enum AiRepositoryChannel
{
    Stable,
    Beta,
}

public enum AiRepositoryMode
{
    Stable,
    StablePlusBeta,
}
