/*
 * Plain mutable data holders for a llama.cpp runtime and its model routing: status snapshots,
 * outcomes of check, start and ensure calls, model profiles, a per-operation model requirement,
 * and detected devices. The only logic is the computed SelectionId on the device type; everything
 * else is an auto-property with at most a default. Several types repeat the same device,
 * multimodal-projector and vision sizing fields with no shared base type, so a field added to one
 * must be added to each by hand. Start and ensure results begin as not started or not ready, in
 * state NotImplemented, with a placeholder message.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Models.Ai.Runtime;

/// <summary>
/// Snapshot of one runtime's state. A fresh instance carries a not-configured message, empty
/// strings for most text, and 0 for port, context size and vision sizes until a caller sets them.
/// </summary>
public sealed class LlamaCppRuntimeStatus
{
    public LlamaCppRuntimeState State { get; set; }
    public int Port { get; set; }
    /// <summary>
    /// ExecutablePath and ModelPath are nullable here, while the other status and result types use
    /// empty strings for ModelPath, so readers of this type must handle null.
    /// </summary>
    public string? ExecutablePath { get; set; }
    public string? ModelPath { get; set; }
    public ModelTier? ModelTier { get; set; }
    public int ContextSize { get; set; }
    /// <summary>
    /// ProcessId, the start time and ExitCode are nullable so "no value" stays distinct from 0; the
    /// start time is held as raw UTC ticks rather than as a DateTime.
    /// </summary>
    public int? ProcessId { get; set; }
    public long? ProcessStartTimeUtcTicks { get; set; }
    public bool IsOwnedProcess { get; set; }
    public bool IsRepositoryPlanAuthorized { get; set; }
    /// <summary>
    /// Kept apart from DeviceId below, so the device asked for and the device reported can both be
    /// held and may differ.
    /// </summary>
    public string RequestedDeviceId { get; set; } = string.Empty;
    public string RuntimeInstanceId { get; set; } = string.Empty;
    public int LoadDurationMs { get; set; }
    public string HealthCheckResult { get; set; } = string.Empty;
    public string Message { get; set; } = "llama.cpp runtime is not configured.";
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceWarning { get; set; } = string.Empty;
    public bool MmprojOffloadDisabled { get; set; }
    public ModelModality Modality { get; set; }
    public string MmprojPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Standard even when nothing vision-related is set, so this value alone doesn't
    /// show that vision is in use.
    /// </summary>
    public VisionDetailLevel VisionDetailLevel { get; set; } = VisionDetailLevel.Standard;
    public int VisionImageMinTokens { get; set; }
    public int VisionImageMaxTokens { get; set; }
    public int VisionBatchSize { get; set; }
    public int VisionUBatchSize { get; set; }
    public int? ExitCode { get; set; }
    /// <summary>
    /// Each is held as one string rather than a list, and is empty by default.
    /// </summary>
    public string LastStdoutLines { get; set; } = string.Empty;
    public string LastStderrLines { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a validity check. IsValid starts false and State starts at the enum's zero member, so
/// an unset result reads as invalid.
/// </summary>
public sealed class LlamaCppRuntimeCheckResult
{
    public bool IsValid { get; set; }
    public LlamaCppRuntimeState State { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ExecutablePath { get; set; }
    public string? ModelPath { get; set; }
    public int Port { get; set; }
}

public sealed class LlamaCppRuntimeStartResult
{
    public bool Started { get; set; }
    /// <summary>
    /// These defaults mark an untouched result as NotImplemented with placeholder text. A start
    /// path that sets only Started leaves that state and message in place, so it must overwrite
    /// State and Message too.
    /// </summary>
    public LlamaCppRuntimeState State { get; set; } = LlamaCppRuntimeState.NotImplemented;
    public string Message { get; set; } = "Runtime process management is planned for Phase 2.";
    public int? ProcessId { get; set; }
    public int Port { get; set; }
    public string ModelPath { get; set; } = string.Empty;
    public int ContextSize { get; set; }
    public int LoadDurationMs { get; set; }
    public string HealthCheckResult { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Fallback flags and their reason strings are independent fields; nothing here keeps a reason
    /// empty when its flag is false.
    /// </summary>
    public bool DeviceFallbackUsed { get; set; }
    public string DeviceFallbackReason { get; set; } = string.Empty;
    public bool FlashAttentionDisabledForRetry { get; set; }
    public bool MmprojOffloadDisabled { get; set; }
    public ModelModality Modality { get; set; }
    public string MmprojPath { get; set; } = string.Empty;
    public VisionDetailLevel VisionDetailLevel { get; set; } = VisionDetailLevel.Standard;
    public int VisionImageMinTokens { get; set; }
    public int VisionImageMaxTokens { get; set; }
    public int VisionBatchSize { get; set; }
    public int VisionUBatchSize { get; set; }
    public int? ExitCode { get; set; }
}

/// <summary>
/// Describes one loadable model. VisionOptions is nullable and MmprojPath defaults to empty, so a
/// text-only profile can leave both unset.
/// </summary>
public sealed class LlamaCppModelProfile
{
    public string ProfileId { get; set; } = string.Empty;
    public ModelTier Tier { get; set; } = ModelTier.Default;
    public string DisplayName { get; set; } = string.Empty;
    public ModelModality Modality { get; set; }
    public string ModelPath { get; set; } = string.Empty;
    public string MmprojPath { get; set; } = string.Empty;
    public int ContextSize { get; set; }
    /// <summary>
    /// ModelRequirement carries a field with the same name, and nothing here links the two.
    /// </summary>
    public bool NoMmprojOffloadForVision { get; set; }
    public VisionRuntimeOptions? VisionOptions { get; set; }
}

/// <summary>
/// Describes what one operation needs from the runtime and, once filled in, what was chosen.
/// Requested, original and resolved context sizes are separate ints, as are preferred and resolved
/// tiers, so the request stays readable after routing changes it.
/// </summary>
public sealed class ModelRequirement
{
    public string OperationId { get; set; } = string.Empty;
    public AiTaskModality Modality { get; set; }
    public VisionTaskKind? VisionKind { get; set; }
    public VisionDetailLevel? RequestedVisionDetailLevel { get; set; }
    public ModelTier ModelTier { get; set; }
    public string RequestedTextProfileId { get; set; } = string.Empty;
    public string RequestedVisionProfileId { get; set; } = string.Empty;
    public int RequestedContextSize { get; set; }
    public bool AllowThinking { get; set; }
    /// <summary>
    /// Defaults to true, so switching models is allowed unless a caller turns it off; every other
    /// bool in this type starts false.
    /// </summary>
    public bool AllowModelSwitch { get; set; } = true;
    public AiTaskKind TaskKind { get; set; }
    public int ResolvedContextSize { get; set; }
    public int EstimatedPromptTokens { get; set; }
    public int RequestedCompletionTokens { get; set; }
    public int DefaultContextSize { get; set; }
    public int PerformanceContextSize { get; set; }
    public bool AutomaticPerformanceRoutingAllowed { get; set; }
    public bool PerformanceRoutingSuppressed { get; set; }
    public string PerformanceRoutingSuppressedReason { get; set; } = string.Empty;
    public bool ContextEscalationUsed { get; set; }
    public string ContextEscalationReason { get; set; } = string.Empty;
    public int OriginalRequestedContextSize { get; set; }
    public string ContextWindowWarning { get; set; } = string.Empty;
    public bool FallbackUsed { get; set; }
    public string FallbackReason { get; set; } = string.Empty;
    /// <summary>
    /// Both tiers default to ModelTier.Default, while ModelTier above has no initializer and starts
    /// at the enum's zero member; the three match only if Default is that member.
    /// </summary>
    public ModelTier PreferredModelTier { get; set; } = ModelTier.Default;
    public ModelTier ResolvedModelTier { get; set; } = ModelTier.Default;
    public string ThinkingMode { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// These token estimates are plain ints that nothing in this type computes or cross-checks.
    /// Each stays 0 until set, so a 0 can't be told from a real estimate of zero; for example, the
    /// safety-adjusted estimate is not derived from the total here.
    /// </summary>
    public int ContextPreflightBundleEstimateTokens { get; set; }
    public int ContextPreflightPromptInstructionEstimateTokens { get; set; }
    public int ContextPreflightSchemaAndRulesEstimateTokens { get; set; }
    public int ContextPreflightExpectedAnswerBudgetTokens { get; set; }
    public int ContextPreflightEstimatedTotalTokens { get; set; }
    public int ContextPreflightSafetyAdjustedEstimateTokens { get; set; }
    public int ContextPreflightDesiredContextWindow { get; set; }
    public string ContextPreflightAction { get; set; } = string.Empty;
    public bool ContextPreflightSimplificationAttempted { get; set; }
    public int ContextPreflightEstimateBeforeSimplificationTokens { get; set; }
    public int ContextPreflightEstimateAfterSimplificationTokens { get; set; }
    public bool NoMmprojOffloadForVision { get; set; }
}

/// <summary>
/// A simpler runtime view than LlamaCppRuntimeStatus. ModelPath is an empty string rather than
/// null, and LoadedTier is null when no tier has been set.
/// </summary>
public sealed class ModelRuntimeStatus
{
    public LlamaCppRuntimeState State { get; set; }
    public ModelTier? LoadedTier { get; set; }
    public string ModelPath { get; set; } = string.Empty;
    public int ContextSize { get; set; }
    public int Port { get; set; }
    public int? ProcessId { get; set; }
    public string HealthCheckResult { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceWarning { get; set; } = string.Empty;
    public int LoadDurationMs { get; set; }
    public bool MmprojOffloadDisabled { get; set; }
    public ModelModality Modality { get; set; }
    public string MmprojPath { get; set; } = string.Empty;
    public VisionDetailLevel VisionDetailLevel { get; set; } = VisionDetailLevel.Standard;
    public int VisionImageMinTokens { get; set; }
    public int VisionImageMaxTokens { get; set; }
    public int VisionBatchSize { get; set; }
    public int VisionUBatchSize { get; set; }
    public int? ExitCode { get; set; }
}

/// <summary>
/// Outcome of making a model ready. Ready starts false and State starts as NotImplemented with a
/// placeholder message, so an unfilled result reports not ready.
/// </summary>
public sealed class ModelRuntimeEnsureResult
{
    public bool Ready { get; set; }
    public LlamaCppRuntimeState State { get; set; } = LlamaCppRuntimeState.NotImplemented;
    public string Message { get; set; } = "Model loading is planned for Phase 2.";
    /// <summary>
    /// RequestedModelTier has no initializer and starts at the enum's zero member, while ModelTier
    /// starts at ModelTier.Default; they differ unless Default is that member.
    /// </summary>
    public ModelTier RequestedModelTier { get; set; }
    public ModelTier ModelTier { get; set; } = ModelTier.Default;
    public string ModelPath { get; set; } = string.Empty;
    public int ContextSize { get; set; }
    public int Port { get; set; }
    public int? ProcessId { get; set; }
    public bool ModelAlreadyReady { get; set; }
    /// <summary>
    /// The previous and new context sizes stay 0 unless set; nothing here ties them to
    /// ContextReloadOccurred being true.
    /// </summary>
    public bool ContextReloadOccurred { get; set; }
    public int PreviousContextSize { get; set; }
    public int NewContextSize { get; set; }
    public bool ModelPathUnchanged { get; set; }
    public bool ModelSwitchOccurred { get; set; }
    public string HealthCheckResult { get; set; } = string.Empty;
    public int LoadDurationMs { get; set; }
    public bool FallbackUsed { get; set; }
    public string FallbackReason { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceBackend { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public bool DeviceFallbackUsed { get; set; }
    public string DeviceFallbackReason { get; set; } = string.Empty;
    public bool FlashAttentionDisabledForRetry { get; set; }
    public bool MmprojOffloadDisabled { get; set; }
    public ModelModality Modality { get; set; }
    public string MmprojPath { get; set; } = string.Empty;
    public VisionDetailLevel VisionDetailLevel { get; set; } = VisionDetailLevel.Standard;
    public int VisionImageMinTokens { get; set; }
    public int VisionImageMaxTokens { get; set; }
    public int VisionBatchSize { get; set; }
    public int VisionUBatchSize { get; set; }
    public int? ExitCode { get; set; }
}

public sealed class LlamaCppDeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;

    public string PhysicalDeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "RuntimeProbe", so a device built without setting it is labelled with that
    /// source.
    /// </summary>
    public string DetectionSource { get; set; } = "RuntimeProbe";

    public string Backend { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;

    /// <summary>
    /// Computed on every read, not stored. IsCpu is checked first and gives "none" even when
    /// PhysicalDeviceId is set. Otherwise a non-blank PhysicalDeviceId is returned as is, and a
    /// null, empty or whitespace one yields "gpu-name:" plus the normalized DisplayName. For
    /// example, IsCpu false with PhysicalDeviceId " " takes the name-based form.
    /// </summary>
    public string SelectionId =>
        IsCpu
            ? "none"
            : !string.IsNullOrWhiteSpace(PhysicalDeviceId)
                ? PhysicalDeviceId
                : $"gpu-name:{NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeDeviceIdentityReconciler.Normalize(DisplayName)}";

    /// <summary>
    /// These are three independent flags; nothing here stops more than one being true, or all three
    /// being false.
    /// </summary>
    public bool IsCpu { get; set; }
    public bool IsIntegrated { get; set; }
    public bool IsDiscrete { get; set; }
    /// <summary>
    /// Memory sizes are in MiB, stored as longs. Both default to 0, which can't be told from a
    /// device that reports no memory.
    /// </summary>
    public long TotalMemoryMiB { get; set; }
    public long FreeMemoryMiB { get; set; }
    public int PreferenceScore { get; set; }
}

/// <summary>
/// Record of one installed package. Its text fields default to empty strings rather than null,
/// RepositoryGeneration starts at 1, and Status starts as "Installed".
/// </summary>
public sealed class AiInstalledPackageReceipt
{
    public int RepositoryGeneration { get; set; } = 1;
    public string PackageId { get; set; } = "";
    public string Version { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string NormalizedInstallDirectoryName { get; set; } = "";
    public string Category { get; set; } = "";
    public string SelectionGroup { get; set; } = "";
    public string Variant { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string EntryPoint { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Status { get; set; } = "Installed";
    /// <summary>
    /// Both timestamps hold default(DateTimeOffset), its minimum value, until set.
    /// </summary>
    public DateTimeOffset InstalledAtUtc { get; set; }
    public DateTimeOffset ValidatedAtUtc { get; set; }
}
