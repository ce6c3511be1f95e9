/*
 * Runs the runtime selector in shadow mode. The coordinator gathers policy, hardware, device,
 * package and current-configuration evidence, resolves a selection and compares it with the
 * existing llama.cpp decision. The shadow-mode service calls the coordinator, fingerprints the
 * run's inputs and appends a shadow evidence record. It then re-reads the evidence store to
 * evaluate cutover readiness and logs the outcome. Both methods move a local stage variable
 * forward before each step, so a failure is tagged with the step that was running. The coordinator
 * wraps failures in RuntimeSelectionStageException, while the service turns failures into an error
 * evidence record and a failed result; cancellation through the token is rethrown by both.
 */
using LocalInference.RuntimeSelection;
using System.Threading;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Outcome of one shadow run; on failure it carries the stage, the root exception's short type name
/// and the compacted message.
/// </summary>
public sealed record RuntimeSelectionShadowObservationResult(
    bool Success,
    RuntimeSelectionFailureStage? FailureStage = null,
    string? ExceptionType = null,
    string? Message = null);

/// <summary>
/// Builds one shadow selection run from its injected evidence sources, and publishes the run's
/// identity data through identityContext as a side effect.
/// </summary>
public sealed class RuntimeSelectionCoordinator
{
    private readonly RuntimeSelectionPolicyProvider policy;
    private readonly IHardwareProbe probe;
    private readonly IRuntimeResolverEngine resolver;
    private readonly IHardwareCapabilityMatcher matcher;
    private readonly IMachineAiConfigurationService configuration;
    private readonly RuntimeSelectionShadowComparisonService comparer;
    private readonly ILlamaCppRuntimeService llamaRuntime;
    private readonly RuntimeDeviceIdentityReconciler reconciler;
    private readonly RuntimeDeviceIdentityEvidenceCollector identityCollector;
    private readonly TaiExistingRuntimeDecisionProvider existingDecisionProvider;
    private readonly TaiRuntimePackageCatalogBridge packageBridge;
    private readonly TaiRuntimeExecutionIdentityProvider executionIdentityProvider;
    private readonly TaiRuntimeIdentityContextAccessor identityContext;

    public RuntimeSelectionCoordinator(
        RuntimeSelectionPolicyProvider policy,
        IHardwareProbe probe,
        IRuntimeResolverEngine resolver,
        IHardwareCapabilityMatcher matcher,
        IMachineAiConfigurationService configuration,
        RuntimeSelectionShadowComparisonService comparer,
        ILlamaCppRuntimeService llamaRuntime,
        RuntimeDeviceIdentityReconciler reconciler,
        RuntimeDeviceIdentityEvidenceCollector identityCollector,
        TaiExistingRuntimeDecisionProvider existingDecisionProvider,
        TaiRuntimePackageCatalogBridge packageBridge,
        TaiRuntimeExecutionIdentityProvider executionIdentityProvider,
        TaiRuntimeIdentityContextAccessor identityContext)
    {
        this.policy = policy;
        this.probe = probe;
        this.resolver = resolver;
        this.matcher = matcher;
        this.configuration = configuration;
        this.comparer = comparer;
        this.llamaRuntime = llamaRuntime;
        this.reconciler = reconciler;
        this.identityCollector = identityCollector;
        this.existingDecisionProvider = existingDecisionProvider;
        this.packageBridge = packageBridge;
        this.executionIdentityProvider = executionIdentityProvider;
        this.identityContext = identityContext;
    }

    /// <summary>
    /// This coordinator reports only the Shadow mode.
    /// </summary>
    public RuntimeSelectionMode Mode => RuntimeSelectionMode.Shadow;

    /// <summary>
    /// Returns the hardware, the capabilities, the resolver result, the comparison with the
    /// existing decision, the policy versions and the device mappings; any failure other than
    /// requested cancellation leaves as a RuntimeSelectionStageException.
    /// </summary>
    public async ValueTask<RuntimeSelectionShadowRun> ResolveShadowAsync(CancellationToken ct = default)
    {
        // The stage is reassigned just before each step, so the catch below labels a failure with
        // the last stage entered.
        var stage = RuntimeSelectionFailureStage.PolicyLoad;
        try
        {
            var builtInPolicy = policy.Load();
            stage = RuntimeSelectionFailureStage.HardwareProbe;
            var hardware = await probe.CaptureAsync(ct);
            stage = RuntimeSelectionFailureStage.CapabilityMatch;
            var capabilities = matcher.Match(hardware, builtInPolicy.Hardware);
            // Normalized llama.cpp settings from the current machine configuration supply the
            // executable path, the selected device and the workload sizes used below.
            var settings = configuration.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();
            // These stay empty when the configured executable is missing, so the existing decision
            // is then built without devices or mappings.
            IReadOnlyList<global::NorraVio.WinUI.Models.Ai.Runtime.LlamaCppDeviceInfo> devices = Array.Empty<global::NorraVio.WinUI.Models.Ai.Runtime.LlamaCppDeviceInfo>();
            IReadOnlyList<RuntimeDeviceEvidence> mappings = Array.Empty<RuntimeDeviceEvidence>();
            // Device detection, identity enrichment and reconciliation need the configured
            // executable on disk and are skipped without it.
            if (File.Exists(settings.ExecutablePath))
            {
                stage = RuntimeSelectionFailureStage.RuntimeDeviceDetection;
                devices = await llamaRuntime.DetectDevicesAsync(settings, ct).ConfigureAwait(false);
                stage = RuntimeSelectionFailureStage.DeviceIdentityEnrichment;
                var observations = await identityCollector.CollectAsync(devices, ct).ConfigureAwait(false);
                stage = RuntimeSelectionFailureStage.DeviceReconciliation;
                mappings = reconciler.Reconcile(hardware, observations);
            }
            stage = RuntimeSelectionFailureStage.PackageEvidence;
            var packages = await packageBridge.GetEvidenceAsync(ct).ConfigureAwait(false);
            // Materialized as a list so a synthetic entry can be appended below.
            var installed = (await executionIdentityProvider.GetInstalledAsync(ct).ConfigureAwait(false)).ToList();
            stage = RuntimeSelectionFailureStage.ExistingDecisionNormalization;
            var existing = existingDecisionProvider.Build(
                settings.SelectedDeviceId,
                hardware.Host.ProcessArchitecture,
                devices,
                mappings,
                packages,
                installed,
                settings.ExecutablePath);
            // When the existing decision names a runtime family and the configured executable
            // exists, but no installed identity points at that file, an identity for it is
            // appended. Full paths are compared case-insensitively, so a relative or differently
            // cased path to the same file still counts as a match.
            if (!string.IsNullOrWhiteSpace(existing.RuntimeFamilyId) && File.Exists(settings.ExecutablePath) && !installed.Any(x => !string.IsNullOrWhiteSpace(x.ExecutablePath) && string.Equals(Path.GetFullPath(x.ExecutablePath!), Path.GetFullPath(settings.ExecutablePath), StringComparison.OrdinalIgnoreCase)))
                installed.Add(new TaiRuntimeExecutionIdentity(
                    existing.RuntimeFamilyId,
                    null,
                    null,
                    settings.ExecutablePath,
                    LocalRuntimeDeviceAdvisor.BuildFileFingerprint(settings.ExecutablePath),
                    existing.BackendFamily,
                    existing.RuntimeDeviceId,
                    existing.PhysicalDeviceId,
                    hardware.Devices.FirstOrDefault(x => x.DeviceId == existing.PhysicalDeviceId)?.DriverVersion));
            // Set before resolution, so the shared context keeps this run's existing decision,
            // mappings and installed identities (any appended entry included) even if the resolver
            // then fails.
            identityContext.Set(new TaiRuntimeIdentityContext(existing, mappings, installed));
            // Describes the current llama.cpp workload with fixed identifiers and interactive
            // latency; context and batch sizes come from the settings.
            var request = new LocalInference.RuntimeSelection.RuntimeResolutionRequest(
                hardware,
                capabilities,
                builtInPolicy.Resolver,
                builtInPolicy.Overrides,
                new LocalInference.RuntimeSelection.WorkloadProfile(
                    1,
                    "tai-current-llama-workload",
                    "llama.cpp",
                    "llama.cpp",
                    ContextTokens: settings.DefaultContextSize,
                    BatchSize: settings.BatchSize,
                    LatencyClass: "interactive"));
            stage = RuntimeSelectionFailureStage.Resolver;
            var result = await resolver.ResolveAsync(request, ct);
            // From here on, an exception from comparer.Compare or from building the run is tagged
            // ShadowComparison.
            stage = RuntimeSelectionFailureStage.ShadowComparison;
            return new RuntimeSelectionShadowRun(
                RuntimeSelectionMode.Shadow,
                hardware,
                capabilities,
                result,
                comparer.Compare(existing, result),
                builtInPolicy.Versions,
                mappings);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct passes through unwrapped; an
            // OperationCanceledException while ct is not cancelled falls to the generic handler
            // and is wrapped.
            throw;
        }
        catch (RuntimeSelectionStageException)
        {
            // Exceptions already carrying a stage keep it instead of being wrapped again.
            throw;
        }
        catch (Exception exception)
        {
            throw new RuntimeSelectionStageException(stage, exception);
        }
    }
}

/// <summary>
/// Runs one shadow observation end to end: resolution, fingerprinting, evidence persistence and
/// readiness evaluation, with failures turned into error evidence.
/// </summary>
public sealed class RuntimeSelectionShadowModeService
{
    private readonly RuntimeSelectionCoordinator coordinator;
    private readonly IRuntimeLoggingService logging;
    private readonly IRuntimeSelectionShadowEvidenceStore evidenceStore;
    private readonly RuntimeSelectionCutoverReadinessService readiness;
    private readonly RuntimeSelectionPackageCoverageAuditor coverageAuditor;
    private readonly IMachineAiConfigurationService configuration;
    private readonly ILocalRuntimeDeviceAdvisor advisor;

    public RuntimeSelectionShadowModeService(
        RuntimeSelectionCoordinator coordinator,
        IRuntimeLoggingService logging,
        IRuntimeSelectionShadowEvidenceStore evidenceStore,
        RuntimeSelectionCutoverReadinessService readiness,
        RuntimeSelectionPackageCoverageAuditor coverageAuditor,
        IMachineAiConfigurationService configuration,
        ILocalRuntimeDeviceAdvisor advisor)
    {
        this.coordinator = coordinator;
        this.logging = logging;
        this.evidenceStore = evidenceStore;
        this.readiness = readiness;
        this.coverageAuditor = coverageAuditor;
        this.configuration = configuration;
        this.advisor = advisor;
    }

    /// <summary>
    /// Returns Success true after readiness has been logged. Any failure other than requested
    /// cancellation is logged, recorded as error evidence where possible, and returned as a failed
    /// result instead of thrown.
    /// </summary>
    public async Task<RuntimeSelectionShadowObservationResult> RunAsync(CancellationToken ct = default)
    {
        // Used only as the fallback stage for exceptions that carry none; exceptions from the
        // coordinator bring their own stage.
        var stage = RuntimeSelectionFailureStage.PolicyLoad;
        try
        {
            var run = await coordinator.ResolveShadowAsync(ct);
            // A null run still produces a failed result tagged PolicyLoad.
            if (run is null)
                return new(false, stage, Message: "No Shadow result was produced.");
            var current = run.Result.CurrentSelection;
            var optimal = run.Result.OptimalSelection;
            // Logged before fingerprinting, so this line appears even if a later step fails.
            await logging.LogRuntimeEventAsync($"runtime-selection-shadow; category={run.Comparison.Category}; status={run.Result.Status}; current={current?.RuntimeFamilyRequirement}; optimal={optimal?.RuntimeFamilyRequirement}; policy={run.PolicyVersions.HardwareCapabilities}/{run.PolicyVersions.RuntimeResolver}/{run.PolicyVersions.RuntimeOverrides}", ct);
            stage = RuntimeSelectionFailureStage.PackageEvidence;
            var coverage = await coverageAuditor.AuditAsync(ct).ConfigureAwait(false);
            var settings = configuration.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();
            // Version of the assembly that declares IRuntimeResolverEngine, or "unknown" when it
            // has none.
            var selectorVersion = typeof(IRuntimeResolverEngine).Assembly.GetName().Version?.ToString() ?? "unknown";
            stage = RuntimeSelectionFailureStage.EvidenceFingerprinting;
            // Computed once and reused both in the input fingerprints and in the evidence record.
            var hardwareFingerprint = RuntimeSelectionFingerprint.For(run.Hardware, run.Result);
            // Each input group is hashed on its own. Lists are sorted with Order() before being
            // pipe-joined, so the same values give the same hash whatever their enumeration order;
            // for example, driver versions "2" and "1" both hash from "1|2".
            var inputs = new RuntimeSelectionInputFingerprints(
                Hardware: hardwareFingerprint,
                Driver: RuntimeSelectionInputFingerprints.Hash(string.Join("|",
                    run.Hardware.Devices.Select(x => x.DriverVersion).Order())),
                Selector: RuntimeSelectionInputFingerprints.Hash(selectorVersion),
                Policy: RuntimeSelectionInputFingerprints.Hash($"{run.PolicyVersions.HardwareCapabilities}|{run.PolicyVersions.RuntimeResolver}|{run.PolicyVersions.RuntimeOverrides}"),
                Inventory: RuntimeSelectionInputFingerprints.Hash(string.Join("|",
                    coverage.Families.SelectMany(x => x.InstalledPackageIds).Order())),
                Repository: RuntimeSelectionInputFingerprints.Hash(string.Join("|",
                    coverage.Families.Select(x => $"{x.LogicalFamily}:{x.Status}:{string.Join(",", x.PackageIds)}").Order())),
                Runtime: RuntimeSelectionInputFingerprints.Hash(LocalRuntimeDeviceAdvisor.BuildFileFingerprint(settings.ExecutablePath) ?? string.Empty),
                Verification: RuntimeSelectionInputFingerprints.Hash(string.Join("|",
                    advisor.GetHealthRecords().Select(x => $"{x.ExecutableFingerprint}:{x.DeviceId}:{x.Result}:{x.LastTestedUtc:O}").Order())),
                Workload: RuntimeSelectionInputFingerprints.Hash($"{Path.GetFileName(settings.DefaultModelPath)}|{settings.DefaultContextSize}|{settings.BatchSize}"),
                ManualSelection: RuntimeSelectionInputFingerprints.Hash(run.Comparison.Existing.ManualSelection.ToString()));
            stage = RuntimeSelectionFailureStage.EvidencePersistence;
            // The newest record by timestamp, or null when the store is empty, is the baseline for
            // the transition.
            var evidence = await evidenceStore.ReadAsync(ct).ConfigureAwait(false);
            var latest = evidence.OrderByDescending(x => x.Timestamp).FirstOrDefault();
            // Classified against the newest record read before this run's record is appended, so
            // the new record is not compared with itself.
            var transition = RuntimeSelectionEvidenceAnalyzer.ClassifyTransition(latest, inputs);
            // Each non-installable family becomes "PackageUnavailable:<family>", followed by
            // receipt issues and repository warnings; missing repository evidence adds none.
            var warnings = coverage.Families.Where(x => !x.Installable).Select(x => "PackageUnavailable:" + x.LogicalFamily)
                .Concat(coverage.InstalledReceiptIssues)
                .Concat(coverage.RepositoryEvidence?.Warnings ?? Array.Empty<string>())
                .ToArray();
            stage = RuntimeSelectionFailureStage.EvidencePersistence;
            // The reason codes are the distinct union of the rejected candidates' codes, or empty
            // when the result has no rejected list.
            await evidenceStore.AppendAsync(new RuntimeSelectionShadowEvidence(
                DateTimeOffset.UtcNow,
                selectorVersion,
                run.PolicyVersions,
                hardwareFingerprint,
                Path.GetFileName(settings.DefaultModelPath),
                run.Comparison.Existing,
                current,
                optimal,
                run.Comparison.Category,
                run.DeviceMappings,
                (run.Result.RejectedCandidates ?? Array.Empty<LocalInference.RuntimeSelection.RejectedCandidate>()).SelectMany(x => x.ReasonCodes).Distinct().ToArray(),
                warnings,
                Inputs: inputs,
                Transition: transition,
                ResolverStatus: run.Result.Status), ct);
            stage = RuntimeSelectionFailureStage.ReadinessEvaluation;
            // The store is read again after the append, so the readiness analysis includes the
            // record just written.
            var readinessEvidence = RuntimeSelectionEvidenceAnalyzer.Analyze(await evidenceStore.ReadAsync(ct).ConfigureAwait(false));
            // Readiness sees the run, the package coverage and the analyzed evidence, with both
            // flags passed as true.
            var readinessResult = readiness.Evaluate(new RuntimeSelectionReadinessInput(
                run, coverage, readinessEvidence, PolicyLoaded: true, TestsPassed: true));
            await logging.LogRuntimeEventAsync($"runtime-selection-cutover-readiness; integration={readinessResult.IntegrationCutoverReadiness}; machine={readinessResult.CurrentMachineAuthorityEligibility}; blockers={string.Join(",", readinessResult.Blockers)}; warnings={string.Join(",", readinessResult.Warnings)}", ct);
            return new(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Takes the stage from a stage exception raised by the coordinator. The local stage
            // applies only to unstaged exceptions raised in this method after the coordinator
            // returned.
            var failureStage = RuntimeSelectionExceptionDiagnostics.Stage(exception, stage);
            var root = RuntimeSelectionExceptionDiagnostics.Root(exception);
            var message = RuntimeSelectionExceptionDiagnostics.CompactMessage(exception);
            // This and the other diagnostic writes use CancellationToken.None, so they are not
            // tied to the caller's token.
            await logging.LogProviderErrorAsync("RuntimeSelectionShadow", RuntimeSelectionExceptionDiagnostics.Technical(failureStage, exception), CancellationToken.None);
            // A failure while persisting the error record is logged and swallowed, so the caller
            // still gets the failed result below.
            try
            {
                // Persist the sanitized root-cause category even for policy failures so manual evidence
                // is self-explanatory and deduplicable.
                var failureCategory = root is InvalidPolicyDocumentException
                    ? ShadowComparisonCategory.ValidationRejected
                    : ShadowComparisonCategory.Error;
                // Error record with placeholder inputs ("unknown" policy versions, "unavailable"
                // hardware fingerprint, an unmatched existing decision, Initial transition); it
                // carries the failure stage, the root type name and the compacted message.
                await evidenceStore.AppendAsync(new RuntimeSelectionShadowEvidence(
                    Timestamp: DateTimeOffset.UtcNow,
                    RuntimeSelectorVersion: typeof(IRuntimeResolverEngine).Assembly.GetName().Version?.ToString() ?? "unknown",
                    PolicyVersions: new PolicyVersions(null, "unknown", "unknown", "unknown"),
                    HardwareFingerprint: "unavailable",
                    WorkloadClass: "llama.cpp",
                    Existing: new(null, null, null, null, RuntimeDeviceMappingConfidence.Unmatched, false),
                    NewCurrent: null,
                    NewOptimal: null,
                    Comparison: failureCategory,
                    DeviceMappings: Array.Empty<RuntimeDeviceEvidence>(),
                    ReasonCodes: new[] { "SHADOW_RUN_FAILED" },
                    Warnings: Array.Empty<string>(),
                    Error: message,
                    Transition: RuntimeSelectionEvidenceTransition.Initial,
                    FailureStage: failureStage.ToString(),
                    ExceptionType: root.GetType().Name), CancellationToken.None);
            }
            catch (Exception persistenceException)
            {
                // Tagged EvidencePersistence whatever stage the original failure had, and not
                // rethrown.
                await logging.LogProviderErrorAsync("RuntimeSelectionShadowEvidencePersistence", RuntimeSelectionExceptionDiagnostics.Technical(RuntimeSelectionFailureStage.EvidencePersistence, persistenceException), CancellationToken.None);
            }
            // The type name and message describe the root exception, not the stage wrapper.
            return new(false, failureStage, root.GetType().Name, message);
        }
    }
}
