/*
 * Turns a StartupAssessment into a StartupRoutePlan: the startup steps that must run, the steps
 * that may be offered, what blocks the main shell, how far the shell may open, and which fallback
 * actions the user may pick. Plan runs the route helpers in a fixed order, and each one appends to
 * shared lists and a single fallback set. Later helpers read what earlier ones added:
 * AddRecoveryRoute checks the required steps, and DetermineMainShellAccess reads the finished
 * blockers and required list. A corrupt or recovery-required bootstrap store stops planning right
 * after the bootstrap route. Build then removes duplicate steps and sorts the fallbacks.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class StartupRoutePlanner : IStartupRoutePlanner
{
    /// <summary>
    /// Throws ArgumentNullException for a null assessment. Steps are kept in lists, so the order
    /// the helpers add them becomes the plan's order, and Build drops any repeats.
    /// </summary>
    public StartupRoutePlan Plan(StartupAssessment assessment)
    {
        ArgumentNullException.ThrowIfNull(assessment);

        var required = new List<StartupStepKind>();
        var optional = new List<StartupStepKind>();
        var blockers = new List<StartupBlockingReason>();
        // This is a set because several routes can add the same fallback, for example Retry from
        // both the teaching-data and the recovery routes. Build sorts it by enum value, so the
        // order of insertion does not matter.
        var fallbacks = new HashSet<StartupFallback>();
        AddBootstrapRoute(assessment, required, blockers, fallbacks);
        // With a corrupt bootstrap store no other route is evaluated. The plan holds only
        // BootstrapRecovery, the BootstrapStoreCorrupt blocker, and Retry plus
        // CreateSupportPackage, with access Blocked.
        if (blockers.Contains(StartupBlockingReason.BootstrapStoreCorrupt))
        {
            return Build(required, optional, blockers, MainShellAccess.Blocked, fallbacks);
        }

        AddTeachingDataRoute(assessment, required, blockers, fallbacks);
        AddEntitlementRoute(assessment, required, fallbacks);
        AddRecoveryRoute(assessment, required, fallbacks);
        AddAiRoute(assessment, required, optional, fallbacks);
        AddPersonalizationRoute(assessment, required, optional);
        AddUpdateRoute(assessment, optional);

        // Access depends only on the assessment, the blockers and the required steps, so adding
        // the export fallbacks afterwards cannot change it.
        var access = DetermineMainShellAccess(assessment, blockers, required);
        // Export options appear only when teaching data is Available, a state for which
        // AddTeachingDataRoute adds no blocker.
        if (assessment.TeachingData == TeachingDataState.Available)
        {
            fallbacks.Add(StartupFallback.ExportTeachingData);
            fallbacks.Add(StartupFallback.ExportStudentVault);
        }

        return Build(required, optional, blockers, access, fallbacks);
    }

    private static void AddBootstrapRoute(
        StartupAssessment assessment,
        ICollection<StartupStepKind> required,
        ICollection<StartupBlockingReason> blockers,
        ISet<StartupFallback> fallbacks)
    {
        // RecoveryRequired is handled the same way as Corrupt. Both add the blocker that makes
        // Plan return early.
        if (assessment.Bootstrap is BootstrapState.Corrupt or BootstrapState.RecoveryRequired)
        {
            required.Add(StartupStepKind.BootstrapRecovery);
            blockers.Add(StartupBlockingReason.BootstrapStoreCorrupt);
            fallbacks.Add(StartupFallback.Retry);
            fallbacks.Add(StartupFallback.CreateSupportPackage);
        }
    }

    private static void AddTeachingDataRoute(
        StartupAssessment assessment,
        ICollection<StartupStepKind> required,
        ICollection<StartupBlockingReason> blockers,
        ISet<StartupFallback> fallbacks)
    {
        // Available, and any state not listed, adds nothing here. Missing or importable data needs
        // a create or import step but no blocker. Unreadable or unmigrated data adds a blocker, so
        // DetermineMainShellAccess returns Blocked.
        switch (assessment.TeachingData)
        {
            case TeachingDataState.Missing:
            case TeachingDataState.ImportCandidateAvailable:
            case TeachingDataState.CloudRestoreAvailable:
                required.Add(StartupStepKind.TeachingDataCreateOrImport);
                fallbacks.Add(StartupFallback.OpenAnotherTeachingDatabase);
                break;
            case TeachingDataState.Unavailable:
            case TeachingDataState.Locked:
            case TeachingDataState.AccessDenied:
            case TeachingDataState.InvalidDatabase:
            case TeachingDataState.SchemaTooNew:
            case TeachingDataState.MigrationFailed:
            case TeachingDataState.NeedsMigration:
                required.Add(StartupStepKind.TeachingDataRecovery);
                blockers.Add(StartupBlockingReason.TeachingDataUnavailable);
                fallbacks.Add(StartupFallback.OpenAnotherTeachingDatabase);
                fallbacks.Add(StartupFallback.Retry);
                break;
            // Corrupt differs from the group above only in its blocker reason, and it offers a
            // support package instead of Retry.
            case TeachingDataState.Corrupt:
                required.Add(StartupStepKind.TeachingDataRecovery);
                blockers.Add(StartupBlockingReason.TeachingDataCorrupt);
                fallbacks.Add(StartupFallback.OpenAnotherTeachingDatabase);
                fallbacks.Add(StartupFallback.CreateSupportPackage);
                break;
        }
    }

    private static void AddEntitlementRoute(
        StartupAssessment assessment,
        ICollection<StartupStepKind> required,
        ISet<StartupFallback> fallbacks)
    {
        // The PublicBeta provider skips every entitlement step and fallback. AddRecoveryRoute
        // repeats this check for EntitlementRecoveryRequired.
        if (assessment.Entitlement.Provider == "PublicBeta")
        {
            return;
        }

        // The first-run choice applies only to an active Free edition with no recorded decision.
        // For example, Free with ActiveOfflineGrace and nothing recorded gives
        // WelcomeAndEditionSelection. When it applies, the status switch below is skipped.
        var requiresChoice = !assessment.EntitlementDecisionRecorded &&
                             assessment.Entitlement.Edition == EntitlementEdition.Free &&
                             assessment.Entitlement.Status is EntitlementStatus.Active or EntitlementStatus.ActiveOfflineGrace;
        if (requiresChoice)
        {
            required.Add(StartupStepKind.WelcomeAndEditionSelection);
            fallbacks.Add(StartupFallback.ContinueWithFree);
            return;
        }

        // Statuses not listed, such as Active once a decision is recorded, add nothing. A Missing
        // entitlement leads to the welcome step rather than to EntitlementAttention.
        switch (assessment.Entitlement.Status)
        {
            case EntitlementStatus.Verifying:
            case EntitlementStatus.Inactive:
            case EntitlementStatus.Revoked:
            case EntitlementStatus.Forbidden:
            case EntitlementStatus.DeviceNotRegisteredOrRevoked:
            case EntitlementStatus.AuthenticationExpired:
            case EntitlementStatus.ServerUnavailable:
                required.Add(StartupStepKind.EntitlementAttention);
                fallbacks.Add(StartupFallback.ContinueWithFree);
                break;
            case EntitlementStatus.Missing:
                required.Add(StartupStepKind.WelcomeAndEditionSelection);
                fallbacks.Add(StartupFallback.ContinueWithFree);
                break;
        }
    }

    private static void AddRecoveryRoute(
        StartupAssessment assessment,
        ICollection<StartupStepKind> required,
        ISet<StartupFallback> fallbacks)
    {
        // The guards stop a step being added a second time after an earlier route already asked
        // for it. When a guard fails, no later case matches, so nothing is added.
        switch (assessment.Recovery)
        {
            case StartupRecoveryState.InterruptedOnboarding when !required.Contains(StartupStepKind.Completion):
                required.Add(StartupStepKind.Completion);
                break;
            case StartupRecoveryState.InterruptedDownload:
            case StartupRecoveryState.InterruptedInstallation:
            case StartupRecoveryState.InterruptedUpdate:
                required.Add(StartupStepKind.ResumeInterruptedOperation);
                fallbacks.Add(StartupFallback.Retry);
                break;
            case StartupRecoveryState.DatabaseRecoveryRequired when !required.Contains(StartupStepKind.TeachingDataRecovery):
                required.Add(StartupStepKind.TeachingDataRecovery);
                break;
            // Skipped for PublicBeta, matching the early return in AddEntitlementRoute.
            case StartupRecoveryState.EntitlementRecoveryRequired when assessment.Entitlement.Provider != "PublicBeta" && !required.Contains(StartupStepKind.EntitlementAttention):
                required.Add(StartupStepKind.EntitlementAttention);
                break;
        }
    }

    private static void AddAiRoute(
        StartupAssessment assessment,
        ICollection<StartupStepKind> required,
        ICollection<StartupStepKind> optional,
        ISet<StartupFallback> fallbacks)
    {
        // An explicit skip overrides everything. No AI step and no ContinueWithoutEldeNor fallback
        // are added, even when the machine AI is not ready.
        if (assessment.EldeNorSetupExplicitlySkipped)
        {
            return;
        }

        // Once a setup decision is recorded, only machine readiness matters. A machine that is not
        // ready gets manual validation if a manual configuration was detected, and the deferred
        // managed restore otherwise. Other ModelSetup states are ignored.
        if (assessment.EldeNorSetupDecisionRecorded)
        {
            if (assessment.MachineAi != MachineAiState.Ready)
            {
                required.Add(assessment.ModelSetup == ModelSetupState.ManualConfigurationDetected
                    ? StartupStepKind.ValidateManualAiSetup
                    : StartupStepKind.RestoreManagedAiDeferred);
                fallbacks.Add(StartupFallback.ContinueWithoutEldeNor);
            }

            return;
        }

        // Without a recorded decision, AI setup is proposed only when teaching data is available
        // or about to be created or imported. CloudRestoreAvailable and every failure state add
        // nothing.
        if (assessment.TeachingData is not (TeachingDataState.Available or TeachingDataState.Missing or TeachingDataState.ImportCandidateAvailable))
        {
            return;
        }

        switch (assessment.ModelSetup)
        {
            case ModelSetupState.ManualConfigurationDetected:
                required.Add(StartupStepKind.ValidateManualAiSetup);
                fallbacks.Add(StartupFallback.ContinueWithoutEldeNor);
                break;
            // An in-progress download or install is only optional here, while AddRecoveryRoute
            // adds the same step as required. Only the required one counts in the step check in
            // DetermineMainShellAccess.
            case ModelSetupState.Downloading:
            case ModelSetupState.Installing:
                optional.Add(StartupStepKind.ResumeInterruptedOperation);
                fallbacks.Add(StartupFallback.ContinueWithoutEldeNor);
                break;
            case ModelSetupState.NotConfigured:
            case ModelSetupState.RepairAvailable:
                required.Add(StartupStepKind.AiProfileSetup);
                fallbacks.Add(StartupFallback.ContinueWithoutEldeNor);
                break;
            // An available model update is only offered and adds no fallback.
            case ModelSetupState.UpdateAvailable:
                optional.Add(StartupStepKind.AiProfileSetup);
                break;
        }
    }

    private static void AddPersonalizationRoute(
        StartupAssessment assessment,
        ICollection<StartupStepKind> required,
        ICollection<StartupStepKind> optional)
    {
        // NotStarted and Skipped add nothing. Every other state adds the personalization step.
        if (assessment.Personalization is PersonalizationState.NotStarted or PersonalizationState.Skipped)
        {
            return;
        }

        // The step is optional for locally created or imported data and required for any other
        // source kind.
        if (assessment.ActiveTeachingDataSourceKind is DataProfileSourceKind.CreatedLocally or DataProfileSourceKind.Imported)
        {
            optional.Add(StartupStepKind.TeacherPersonalization);
            return;
        }

        required.Add(StartupStepKind.TeacherPersonalization);
    }

    private static void AddUpdateRoute(StartupAssessment assessment, ICollection<StartupStepKind> optional)
    {
        if (assessment.ApplicationUpdate == ApplicationUpdateState.UpdateAvailable)
        {
            optional.Add(StartupStepKind.ApplicationUpdateAttention);
        }
    }

    private static MainShellAccess DetermineMainShellAccess(
        StartupAssessment assessment,
        IReadOnlyCollection<StartupBlockingReason> blockers,
        IReadOnlyCollection<StartupStepKind> required)
    {
        // Checks run from most to least restrictive. Any blocker, or teaching data that is not
        // Available, blocks the shell; this includes Missing, which added no blocker.
        if (blockers.Count > 0 || assessment.TeachingData != TeachingDataState.Available)
        {
            return MainShellAccess.Blocked;
        }

        // An entitlement that does not allow normal local use gives read-only access whatever the
        // AI state.
        if (!assessment.Entitlement.AllowsNormalLocalUse)
        {
            return MainShellAccess.ReadOnlyDataAccess;
        }

        // Access is limited when the machine AI is not ready or any AI or resume step is required.
        // Optional steps never limit it: a ready machine with only an optional AiProfileSetup from
        // an update gets Allowed.
        return assessment.MachineAi != MachineAiState.Ready ||
               required.Any(step => step is StartupStepKind.ResumeInterruptedOperation or StartupStepKind.AiProfileSetup or StartupStepKind.ValidateManualAiSetup or StartupStepKind.RestoreManagedAiDeferred)
            ? MainShellAccess.AllowedWithLimitedFeatures
            : MainShellAccess.Allowed;
    }

    /// <summary>
    /// Steps and blockers are deduplicated. Fallbacks are ordered by their underlying enum value,
    /// so the same set always yields the same array.
    /// </summary>
    private static StartupRoutePlan Build(
        IEnumerable<StartupStepKind> required,
        IEnumerable<StartupStepKind> optional,
        IEnumerable<StartupBlockingReason> blockers,
        MainShellAccess access,
        IEnumerable<StartupFallback> fallbacks) => new()
    {
        RequiredSteps = Distinct(required),
        OptionalSteps = Distinct(optional),
        BlockingReasons = blockers.Distinct().ToArray(),
        MainShellAccess = access,
        AllowedFallbacks = fallbacks.OrderBy(value => value).ToArray()
    };

    private static IReadOnlyList<T> Distinct<T>(IEnumerable<T> items)
        where T : struct, Enum =>
        items.Distinct().ToArray();
}
