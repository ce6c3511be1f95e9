/*
 * Builds one StartupAssessment snapshot by first initializing the bootstrap store and then
 * gathering facts from the injected services. When the bootstrap state is not Ready, the default
 * profile, recovery, entitlement, onboarding and distribution are not queried, and fixed fallback
 * values are reported instead. Machine AI and model-setup states are both projected from the same
 * machine AI configuration, and each reports NotConfigured until that service is initialized. The
 * application update state is read from the store, keyed by the detected distribution source.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Projects independent startup facts into one deterministic, non-secret
/// assessment. It never inspects or displays API keys.
/// </summary>
public sealed class StartupAssessmentService : IStartupAssessmentService
{
    private readonly IApplicationBootstrapStore _bootstrapStore;
    private readonly IDistributionContextService _distribution;
    private readonly IEntitlementService _entitlement;
    private readonly ITeachingDataProfileService _teachingData;
    private readonly IPersonalizationStateService _personalization;
    private readonly IStartupRecoveryService _recovery;
    private readonly IMachineAiConfigurationService _machineAi;
    private readonly StartupProcessEvidence? _processStartEvidence;
    public StartupAssessmentService(
        IApplicationBootstrapStore bootstrapStore,
        IDistributionContextService distribution,
        IEntitlementService entitlement,
        ITeachingDataProfileService teachingData,
        IPersonalizationStateService personalization,
        IStartupRecoveryService recovery,
        IMachineAiConfigurationService machineAi,
        StartupProcessEvidence? processStartEvidence = null)
    {
        _bootstrapStore = bootstrapStore;
        _distribution = distribution;
        _entitlement = entitlement;
        _teachingData = teachingData;
        _personalization = personalization;
        _recovery = recovery;
        _machineAi = machineAi;
        _processStartEvidence = processStartEvidence;
    }

    /// <summary>
    /// Only the entitlement evaluation is awaited, and the cancellation token reaches only that
    /// call. Every other query runs synchronously in the order written.
    /// </summary>
    public async Task<StartupAssessment> AssessAsync(
        CancellationToken cancellationToken = default)
    {
        // Every later query depends on this result; profile, teaching-data, recovery and
        // distribution checks run only when the store is Ready.
        var bootstrapResult = _bootstrapStore.Initialize();

        // The profile stays null outside Ready. The personalization service then receives null,
        // and both ActiveTeachingData fields end up null.
        var profile = bootstrapResult.State == BootstrapState.Ready
            ? _teachingData.GetDefaultProfile()
            : null;
        // A Missing bootstrap store reports Missing teaching data. Any other non-Ready bootstrap
        // state reports Unavailable.
        var teachingData = bootstrapResult.State switch
        {
            BootstrapState.Ready => _teachingData.GetState(profile),
            BootstrapState.Missing => TeachingDataState.Missing,
            _ => TeachingDataState.Unavailable,
        };

        // A store that is not Ready never reports interrupted work, so recovery is None.
        var recovery = bootstrapResult.State == BootstrapState.Ready
            ? _recovery.GetState()
            : StartupRecoveryState.None;

        EntitlementSnapshot? entitlement = null;
        if (bootstrapResult.State == BootstrapState.Ready)
        {
            // ConfigureAwait(false) lets the rest of the method continue off the captured context,
            // so nothing after this line may depend on running on the UI thread.
            entitlement = await _entitlement.EvaluateAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // The choices of the last onboarding session record the edition and AI setup decisions.
        var onboarding = bootstrapResult.State == BootstrapState.Ready
            ? _bootstrapStore.GetLatestOnboardingSession()
            : null;

        // Distribution is detected only when Ready, but ProjectApplicationUpdate calls Detect
        // again on its own. Without an evaluated entitlement, a snapshot with Missing status and
        // the BootstrapStoreUnavailable category is reported. EntitlementDecisionRecorded requires
        // an onboarding session that has a SelectedEdition. The skip flag requires an exact,
        // case-sensitive "WithoutEldeNor", so "withouteldenor" would count as a recorded decision
        // but not as a skip.
        return new StartupAssessment
        {
            Distribution = bootstrapResult.State == BootstrapState.Ready
                ? _distribution.Detect()
                : DistributionState.Unknown,
            Bootstrap = bootstrapResult.State,
            Entitlement = entitlement ?? new EntitlementSnapshot
            {
                Provider = "Unavailable",
                Status = EntitlementStatus.Missing,
                SafeFailureCategory = "BootstrapStoreUnavailable"
            },
            TeachingData = teachingData,
            MachineAi = ProjectMachineAi(),
            ModelSetup = ProjectModelSetup(),
            Personalization = _personalization.GetState(profile),
            ApplicationUpdate = ProjectApplicationUpdate(),
            Recovery = recovery,
            ActiveTeachingDataProfileId = profile?.ProfileId,
            ActiveTeachingDataSourceKind = profile?.SourceKind,
            EntitlementDecisionRecorded = onboarding?.SelectedEdition is not null,
            EldeNorSetupExplicitlySkipped = onboarding?.SelectedSetupMode == "WithoutEldeNor",
            EldeNorSetupDecisionRecorded = onboarding?.SelectedSetupMode is not null
        };
    }

    /// <summary>
    /// Maps the runtime component state to the value with the same name. An uninitialized service
    /// and any unlisted state value both yield NotConfigured, and the IsInitialized check guards
    /// the read of Current.
    /// </summary>
    private MachineAiState ProjectMachineAi()
    {
        if (!_machineAi.IsInitialized)
        {
            return MachineAiState.NotConfigured;
        }

        var current = _machineAi.Current;
        return current.Runtime.State switch
        {
            Models.Ai.Runtime.MachineAiComponentState.NotConfigured => MachineAiState.NotConfigured,
            Models.Ai.Runtime.MachineAiComponentState.ConfiguredUnverified => MachineAiState.ConfiguredUnverified,
            Models.Ai.Runtime.MachineAiComponentState.Ready => MachineAiState.Ready,
            Models.Ai.Runtime.MachineAiComponentState.Broken => MachineAiState.Broken,
            Models.Ai.Runtime.MachineAiComponentState.RepairAvailable => MachineAiState.RepairAvailable,
            Models.Ai.Runtime.MachineAiComponentState.Downloading => MachineAiState.Downloading,
            Models.Ai.Runtime.MachineAiComponentState.Installing => MachineAiState.Installing,
            Models.Ai.Runtime.MachineAiComponentState.Disabled => MachineAiState.Disabled,
            Models.Ai.Runtime.MachineAiComponentState.UpdateAvailable => MachineAiState.UpdateAvailable,
            Models.Ai.Runtime.MachineAiComponentState.ValidationInProgress => MachineAiState.ValidationInProgress,
            _ => MachineAiState.NotConfigured
        };
    }

    /// <summary>
    /// Model setup is derived from the same runtime state as ProjectMachineAi, but the runtime mode
    /// also affects the result.
    /// </summary>
    private ModelSetupState ProjectModelSetup()
    {
        if (!_machineAi.IsInitialized)
        {
            return ModelSetupState.NotConfigured;
        }

        var current = _machineAi.Current;
        // A Manual runtime that is not Ready wins before the switch below. For example, Manual
        // plus Downloading gives ManualConfigurationDetected, not Downloading.
        if (current.Runtime.Mode == Models.Ai.Runtime.MachineAiRuntimeMode.Manual &&
            current.Runtime.State != Models.Ai.Runtime.MachineAiComponentState.Ready)
        {
            return ModelSetupState.ManualConfigurationDetected;
        }

        // Broken and RepairAvailable both become RepairAvailable. ConfiguredUnverified counts as
        // detected only in Managed mode. Otherwise it falls to NotConfigured, as do Disabled and
        // ValidationInProgress when the mode is not Manual.
        return current.Runtime.State switch
        {
            Models.Ai.Runtime.MachineAiComponentState.Ready => ModelSetupState.Ready,
            Models.Ai.Runtime.MachineAiComponentState.Downloading => ModelSetupState.Downloading,
            Models.Ai.Runtime.MachineAiComponentState.Installing => ModelSetupState.Installing,
            Models.Ai.Runtime.MachineAiComponentState.Broken or
            Models.Ai.Runtime.MachineAiComponentState.RepairAvailable =>
                ModelSetupState.RepairAvailable,
            Models.Ai.Runtime.MachineAiComponentState.UpdateAvailable => ModelSetupState.UpdateAvailable,
            Models.Ai.Runtime.MachineAiComponentState.ConfiguredUnverified
                when current.Runtime.Mode == Models.Ai.Runtime.MachineAiRuntimeMode.Managed =>
                    ModelSetupState.ManagedConfigurationDetected,
            _ => ModelSetupState.NotConfigured
        };
    }

    /// <summary>
    /// Detect runs here even when the bootstrap store is not Ready. Any distribution other than
    /// MicrosoftStore or Development, including Unknown, is looked up under "DirectDownload".
    /// </summary>
    private ApplicationUpdateState ProjectApplicationUpdate()
    {
        var detectedSource = _distribution.Detect() switch
        {
            DistributionState.MicrosoftStore => "MicrosoftStore",
            DistributionState.Development => "Development",
            _ => "DirectDownload"
        };
        var recorded = _bootstrapStore.GetApplicationUpdateState(detectedSource);
        // When no entry is recorded for that source, the state is Idle.
        return recorded?.DownloadState ?? ApplicationUpdateState.Idle;
    }
}
