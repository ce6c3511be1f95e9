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

    public async Task<StartupAssessment> AssessAsync(
        CancellationToken cancellationToken = default)
    {
        var assessmentUtc = DateTimeOffset.UtcNow;
        // Every later query depends on this result; profile, teaching-data, recovery and
        // distribution checks run only when the store reports Initialized.
        var bootstrapResult = _bootstrapStore.GetOrInitialize(assessmentUtc);

        var profile = bootstrapResult.State == BootstrapStoreInitializationState.Initialized
            ? _teachingData.GetDefaultProfile()
            : null;
        // A store that was never created means no data yet, while a failed store means the data
        // cannot be reached.
        var teachingData = bootstrapResult.State switch
        {
            BootstrapStoreInitializationState.Initialized => _teachingData.GetState(profile),
            BootstrapStoreInitializationState.Missing => TeachingDataState.Missing,
            BootstrapStoreInitializationState.InitializationFailed => TeachingDataState.Unavailable,
            _ => TeachingDataState.Unavailable,
        };

        var recovery = bootstrapResult.State == BootstrapStoreInitializationState.Initialized
            ? _recovery.GetState()
            : StartupRecoveryState.None;

        EntitlementSnapshot? entitlement = null;
        // The entitlement check keys off IsAvailable rather than Initialized, so it can run even
        // when the checks above were skipped.
        if (bootstrapResult.IsAvailable)
        {
            entitlement = await _entitlement.GetSnapshotAsync(
                    includeDetailedPolicy: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Read even when the store did not initialise, unlike the recovery check above.
        var onboarding = _bootstrapStore.GetResumableOnboardingSession();

        return new StartupAssessment
        {
            Gate = new StartupGateState
            {
                FirstRunAiConfigurationCompleted = _bootstrapStore.IsFirstRunAiConfigurationCompleted(),
                BootstrapStoreState = bootstrapResult.State,
                DistributionState = bootstrapResult.State == BootstrapStoreInitializationState.Initialized
                    ? _distribution.Detect()
                    : DistributionState.Unknown,
                Distribution = bootstrapResult.State == BootstrapStoreInitializationState.Initialized
                    ? _distribution.Current
                    : null,
                ProcessStart = _processStartEvidence?.Value,
                MachineAi = ProjectMachineAi(),
                ModelSetup = ProjectModelSetup(),
                ApplicationUpdate = ProjectApplicationUpdate()
            },
            TeachingData = new TeachingDataEvidence
            {
                State = teachingData,
                Profile = profile,
                RequiresMigration = teachingData == TeachingDataState.NeedsMigration
            },
            Personalization = new PersonalizationEvidence
            {
                State = _personalization.GetState(profile)
            },
            Entitlement = new EntitlementEvidence
            {
                State = entitlement?.State ?? EntitlementState.Unknown,
                AccessSource = entitlement?.AccessSource,
                IsRefreshing = entitlement?.IsRefreshing
            },
            Recovery = new RecoveryEvidence
            {
                State = recovery
            },
            OnboardingResume = new ResumableOnboardingState
            {
                State = onboarding?.SessionState ?? OnboardingSessionState.NotStarted,
                Session = onboarding
            }
        };
    }

    private MachineAiState ProjectMachineAi()
    {
        // An uninitialised machine configuration reads as not configured rather than unknown.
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

    private ModelSetupState ProjectModelSetup()
    {
        if (!_machineAi.IsInitialized)
        {
            return ModelSetupState.NotConfigured;
        }

        var current = _machineAi.Current;
        // A manual runtime that is not ready is reported as manual configuration, whatever its
        // component state.
        if (current.Runtime.Mode == Models.Ai.Runtime.MachineAiRuntimeMode.Manual &&
            current.Runtime.State != Models.Ai.Runtime.MachineAiComponentState.Ready)
        {
            return ModelSetupState.ManualConfigurationDetected;
        }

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

    private ApplicationUpdateState ProjectApplicationUpdate()
    {
        // Detects distribution again, even when the bootstrap store did not initialise; sources
        // other than Store and Development share the direct-download record.
        var detectedSource = _distribution.Detect() switch
        {
            DistributionState.MicrosoftStore => "MicrosoftStore",
            DistributionState.Development => "Development",
            _ => "DirectDownload"
        };
        var recorded = _bootstrapStore.GetApplicationUpdateState(detectedSource);
        // With no update recorded for this source, the update state is Idle.
        return recorded?.DownloadState ?? ApplicationUpdateState.Idle;
    }
}
