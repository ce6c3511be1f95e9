/*
 * Builds install recommendations by running the runtime resolver against a hardware snapshot and
 * the runtime families present in the caller's signed catalog, then turning its selection into
 * ordered lists of runtime family ids. EvaluateAsync loads the built-in policy, takes a hardware
 * snapshot from CaptureHardwareAsync, matches capabilities, and resolves with private adapters.
 * Those adapters report nothing installed, health not probed, package availability from the
 * catalog, and readiness gates as not evaluated. The hardware snapshot is shared instance state: a
 * semaphore serializes probes, a result is reused for two minutes, and a probe timeout blocks new
 * probes for fifteen seconds. BuildRankedFamilies produces a catalog-limited ranking and an
 * unrestricted hardware preference from the same resolver result.
 */
using System.Runtime.CompilerServices;
using LocalInference.RuntimeSelection;
using SoldeRen.Repository.Contracts.Runtimes;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Resolves install-time runtime recommendations from the signed runtime catalog.
/// Hardware is captured when an evaluation begins, but runtime readiness checks
/// are never implicit.
/// </summary>
public sealed class RuntimeSelectionInstallRecommendationService
{
    /// <summary>
    /// Upper bound on a single hardware probe; past it CaptureHardwareAsync stops waiting and
    /// reports a timeout stage failure.
    /// </summary>
    private static readonly TimeSpan HardwareProbeBudget = TimeSpan.FromSeconds(8);
    /// <summary>
    /// A successful snapshot younger than this is returned without probing again, across calls on
    /// the same instance.
    /// </summary>
    private static readonly TimeSpan HardwareCacheLifetime = TimeSpan.FromMinutes(2);
    private readonly RuntimeSelectionPolicyProvider _policyProvider;
    private readonly IHardwareProbe _hardwareProbe;
    private readonly IConditionEvaluator _conditionEvaluator;
    private readonly IHardwareCapabilityMatcher _capabilityMatcher;
    /// <summary>
    /// Admits one caller at a time into CaptureHardwareAsync, so concurrent evaluations share one
    /// probe and its cached result instead of probing in parallel.
    /// </summary>
    private readonly SemaphoreSlim _hardwareGate = new(1, 1);
    private HardwareSnapshot? _cachedHardware;
    private DateTimeOffset _cachedHardwareAtUtc;
    /// <summary>
    /// Set fifteen seconds ahead after a probe timeout and reset to MinValue after a success; while
    /// in the future, CaptureHardwareAsync fails at once without probing.
    /// </summary>
    private DateTimeOffset _hardwareFailureUntilUtc;

    public RuntimeSelectionInstallRecommendationService(
        RuntimeSelectionPolicyProvider policy,
        IHardwareProbe probe,
        IConditionEvaluator conditionEvaluator,
        IHardwareCapabilityMatcher matcher)
    {
        _policyProvider = policy;
        _hardwareProbe = probe;
        _conditionEvaluator = conditionEvaluator;
        _capabilityMatcher = matcher;
    }

    /// <summary>
    /// Returns only the catalog-limited ranking; the hardware snapshot and resolver result are
    /// discarded.
    /// </summary>
    public async Task<IReadOnlyList<string>> ResolveFamiliesAsync(
        IReadOnlyList<Services.Ai.RepositoryContracts.ContractsInstallableRuntime> signedRuntimes,
        CancellationToken cancellationToken = default)
        => (await EvaluateAsync(signedRuntimes, cancellationToken).ConfigureAwait(false))
            .RankedFamilies;

    public async Task<RuntimeInstallRecommendationResult> EvaluateAsync(
        IReadOnlyList<Services.Ai.RepositoryContracts.ContractsInstallableRuntime> signedRuntimes,
        CancellationToken cancellationToken = default)
    {
        var builtInPolicy = _policyProvider.Load();
        // May throw RuntimeSelectionStageException for probe failures or timeouts, so no
        // resolution runs without a snapshot.
        var hardware = await CaptureHardwareAsync(cancellationToken).ConfigureAwait(false);
        var capabilities = _capabilityMatcher.Match(hardware, builtInPolicy.Hardware);
        // Every evaluation uses the same fixed workload profile, so the outcome varies only with
        // hardware, policy and the signed catalog.
        var workload = new WorkloadProfile(
            1,
            "tai-install-recommendation",
            "llama.cpp",
            "llama.cpp",
            null,
            null,
            null,
            null,
            null,
            4096,
            1,
            null,
            null,
            null,
            null,
            null,
            "interactive");
        // Manifests whose backend and architecture map to no family are dropped; when several
        // manifests map to the same family (case-insensitively), only the first in input order is
        // kept.
        var packages = signedRuntimes
            .Select(item => item.Manifest)
            .Where(x => TaiRuntimeFamily.TryFromBackend(x.Backend, x.Architecture, out _))
            .GroupBy(Family, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var metadata = new SignedCatalogMetadata(packages);
        var metadataGates = new RuntimeCandidateGateEvaluator([
            new BackendAvailabilityGate(),
            new DriverCompatibilityGate(metadata),
            new PackageCompatibilityGate(metadata),
            new MemoryFitGate()]);
        // Resolver dependencies are built per call: the inventory reports nothing installed,
        // health reports unprobed, and availability comes solely from the catalog dictionary.
        var resolver = new RuntimeResolverEngine(
            _conditionEvaluator,
            new MissingRuntimeInventory(),
            new SignedCatalogPackageAvailability(packages),
            new UnprobedRuntimeHealth(),
            new RecommendationGateEvaluator(metadataGates, packages));
        var result = await MeasureAsync("RuntimeResolver", () => resolver.ResolveAsync(
            new RuntimeResolutionRequest(
                hardware,
                capabilities,
                builtInPolicy.Resolver,
                builtInPolicy.Overrides,
                workload),
            cancellationToken).AsTask()).ConfigureAwait(false);
        // Two rankings come from the same result: the first is restricted to families with a
        // catalog package, the second ignores the catalog.
        var families = BuildRankedFamilies(
            builtInPolicy.Resolver,
            result,
            hardware,
            packages,
            repositoryLimited: true);
        WriteRecommendationDiagnostics(hardware, capabilities, builtInPolicy.Resolver, result, packages, families);
        var hardwarePreference = BuildRankedFamilies(
            builtInPolicy.Resolver,
            result,
            hardware,
            packages,
            repositoryLimited: false);
        return new RuntimeInstallRecommendationResult(hardware, capabilities, result, families, packages)
        {
            HardwarePreference = hardwarePreference
        };
    }

    /// <summary>
    /// Orders family ids: the selected family first (catalog-limited mode only), then the selected
    /// candidate's rule candidates by ascending Priority, then resolver fallbacks, then the CPU
    /// family last. Duplicates are skipped case-insensitively, so earlier positions win. Example:
    /// rule candidates A (cuda13, priority 1), B (cuda12, 2) and C (3) with B selected on an NVIDIA
    /// driver 560.94; A fails the 580.65 minimum, so the limited result is B, C, fallbacks, CPU.
    /// </summary>
    private static IReadOnlyList<string> BuildRankedFamilies(
        RuntimeResolverDocument resolver,
        SelectionResult result,
        HardwareSnapshot hardware,
        IReadOnlyDictionary<string, RuntimeManifestV1> packages,
        bool repositoryLimited = true)
    {
        var selected = result.OptimalSelection;
        var families = new List<string>();
        if (repositoryLimited && !string.IsNullOrWhiteSpace(selected?.RuntimeFamilyRequirement))
            families.Add(selected.RuntimeFamilyRequirement);

        // The rule is the first resolver rule whose candidates include the selected candidate id;
        // with no selection there is no rule and only fallbacks and the CPU family remain.
        var rule = selected is null
            ? null
            : resolver.Rules.FirstOrDefault(rule => rule.Candidates.Any(candidate => string.Equals(candidate.Id, selected.CandidateId, StringComparison.OrdinalIgnoreCase)));

        // With no selection, or no device matching the selected device id, device is null and no
        // CUDA driver filtering happens.
        var device = hardware.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, selected?.DeviceId, StringComparison.OrdinalIgnoreCase));
        foreach (var runtime in rule?.Candidates.OrderBy(candidate => candidate.Priority) ?? Enumerable.Empty<RuntimeCandidateDefinition>())
        {
            if (repositoryLimited && !packages.ContainsKey(runtime.RuntimeFamilyId))
                continue;
            // Vendor is matched either by name or by PCI vendor id; a true result implies device
            // is non-null, which the null-forgiving use below relies on.
            var nvidia = device is not null && (string.Equals(device.Vendor, "nvidia", StringComparison.OrdinalIgnoreCase) || string.Equals(device.VendorId, "10DE", StringComparison.OrdinalIgnoreCase));
            if (nvidia && runtime.BackendFamily is "cuda12" or "cuda13")
            {
                var (compatible, _, _) = NvidiaCudaDriverCompatibility.Check(device!.DriverVersion, runtime.BackendFamily);
                if (!compatible)
                    continue;
            }
            if (!families.Contains(runtime.RuntimeFamilyId, StringComparer.OrdinalIgnoreCase))
                families.Add(runtime.RuntimeFamilyId);
        }
        // Fallbacks are appended without the catalog package check that applies to rule
        // candidates.
        foreach (var fallback in result.Fallbacks ?? Array.Empty<SelectionChoice>())
            if (!families.Contains(fallback.RuntimeFamilyRequirement, StringComparer.OrdinalIgnoreCase))
                families.Add(fallback.RuntimeFamilyRequirement);
        // The CPU family is always appended in unrestricted mode, and in catalog-limited mode only
        // when the catalog has a package for it.
        if ((!repositoryLimited || packages.ContainsKey("llama.windows.x64.cpu"))
            && !families.Contains("llama.windows.x64.cpu", StringComparer.OrdinalIgnoreCase))
            families.Add("llama.windows.x64.cpu");
        return families;
    }

    private static void WriteRecommendationDiagnostics(
        HardwareSnapshot hardware,
        HardwareCapabilityMatchResult capabilities,
        RuntimeResolverDocument resolver,
        SelectionResult result,
        IReadOnlyDictionary<string, RuntimeManifestV1> packages,
        IReadOnlyList<string> rankedFamilies)
    {
        var rule = result.OptimalSelection is null
            ? null
            : resolver.Rules.FirstOrDefault(rule => rule.Candidates.Any(candidate => string.Equals(candidate.Id, result.OptimalSelection.CandidateId, StringComparison.OrdinalIgnoreCase)));
        var candidates = rule?.Candidates ?? Array.Empty<RuntimeCandidateDefinition>();
        // Maps each ranked family to its 1-based position, e.g. the third entry maps to 3.
        // ToDictionary throws on duplicate keys, and BuildRankedFamilies emits each family once
        // case-insensitively.
        var resolvedPriorities = rankedFamilies
            .Select((family, index) => (family, index))
            .ToDictionary(x => x.family, x => x.index + 1, StringComparer.OrdinalIgnoreCase);
        foreach (var dto in result.RejectedCandidates ?? Array.Empty<RejectedCandidate>())
        {
            _ = dto;
        }
        foreach (var dpi in hardware.Devices)
        {
            _ = dpi;
        }
        foreach (var cpu in capabilities.Diagnostics)
        {
            _ = cpu;
        }
        foreach (var runtime in candidates)
        {
            var hasPackage = packages.TryGetValue(runtime.RuntimeFamilyId, out var package);
            var rejected = result.RejectedCandidates?.FirstOrDefault(x => x.CandidateId == runtime.Id);
            if (resolvedPriorities.TryGetValue(runtime.RuntimeFamilyId, out var resolvedPriority))
            {
                _ = resolvedPriority.ToString();
            }
            if (hasPackage)
            {
                _ = package.PackageId;
                _ = package.SupportingArtifacts?.Count;
            }
            var selectedCandidate = string.Equals(result.OptimalSelection?.CandidateId, runtime.Id, StringComparison.OrdinalIgnoreCase);
            (bool Compatible, string ReasonCode, string Message)? driverDecision = runtime.BackendFamily is "cuda12" or "cuda13"
                ? NvidiaCudaDriverCompatibility.Check(
                    hardware.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, result.OptimalSelection?.DeviceId, StringComparison.OrdinalIgnoreCase))?.DriverVersion,
                    runtime.BackendFamily)
                : null;
            if (rejected is null)
            {
                if (!selectedCandidate && driverDecision is { Compatible: false } driverRejection)
                    _ = "driver rejected: " + driverRejection.ReasonCode;
            }
            else
            {
                _ = string.Join(",", rejected.ReasonCodes);
            }
            if (rejected is not null)
            {
                foreach (var row in rejected.Details ?? Array.Empty<string>())
                {
                    _ = row;
                }
            }
            else if (driverDecision is not null)
            {
                _ = driverDecision.Value.Compatible;
            }
        }
        if (packages.TryGetValue("llama.windows.x64.cpu", out var cpuPackage)
            && resolvedPriorities.TryGetValue("llama.windows.x64.cpu", out var cpuPriority))
        {
            _ = candidates.Any(candidate => string.Equals(candidate.RuntimeFamilyId, "llama.windows.x64.cpu", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Callers pass only manifests already accepted by TryFromBackend, so the out value is a mapped
    /// family.
    /// </summary>
    private static string Family(RuntimeManifestV1 manifest)
    {
        TaiRuntimeFamily.TryFromBackend(manifest.Backend, manifest.Architecture, out var family);
        return family;
    }

    /// <summary>
    /// Serves package descriptors to the driver and package compatibility gates from the catalog
    /// dictionary; families not in it yield a null descriptor.
    /// </summary>
    private sealed class SignedCatalogMetadata : IRuntimePackageMetadataProvider
    {
        private readonly IReadOnlyDictionary<string, RuntimeManifestV1> _packages;

        public SignedCatalogMetadata(IReadOnlyDictionary<string, RuntimeManifestV1> packages)
            => _packages = packages;

        public ValueTask<RuntimePackageDescriptor?> GetDescriptorAsync(string family, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_packages.TryGetValue(family, out var manifest))
                return ValueTask.FromResult<RuntimePackageDescriptor?>(null);
            return ValueTask.FromResult<RuntimePackageDescriptor?>(new RuntimePackageDescriptor(
                family,
                manifest.RuntimeVersion,
                new[] { manifest.Architecture },
                Fingerprint: manifest.PackageId + ":" + manifest.RuntimeVersion,
                Metadata: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["backend"] = manifest.Backend,
                    ["packageId"] = manifest.PackageId,
                    ["architecture"] = manifest.Architecture
                }));
        }
    }

    /// <summary>
    /// A family counts as available exactly when the catalog dictionary holds it, reporting that
    /// manifest's runtime version.
    /// </summary>
    private sealed class SignedCatalogPackageAvailability : IPackageAvailabilityProvider
    {
        private readonly IReadOnlyDictionary<string, RuntimeManifestV1> _packages;
        public SignedCatalogPackageAvailability(IReadOnlyDictionary<string, RuntimeManifestV1> packages) => _packages = packages;
        public ValueTask<PackageAvailability> GetAvailabilityAsync(string family, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(_packages.TryGetValue(family, out var package)
                ? new PackageAvailability(true, package.RuntimeVersion)
                : new PackageAvailability(false));
        }
    }

    /// <summary>
    /// Reports every family as not installed on every device, so the resolver plans for a fresh
    /// install.
    /// </summary>
    private sealed class MissingRuntimeInventory : IRuntimeInventory
    {
        public ValueTask<RuntimeInventoryState> GetStateAsync(string family, string deviceId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(new RuntimeInventoryState(false));
        }
    }

    /// <summary>
    /// Returns one fixed state for any family and device, tagged with a not-probed reason code, so
    /// no runtime process is started while recommending.
    /// </summary>
    private sealed class UnprobedRuntimeHealth : IRuntimeHealthProvider
    {
        public ValueTask<RuntimeHealthState> GetHealthAsync(string family, string deviceId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(new RuntimeHealthState(
                false,
                null,
                false,
                0,
                null,
                true,
                "INSTALL_RECOMMENDATION.RUNTIME_NOT_PROBED"));
        }
    }

    /// <summary>
    /// Wraps the metadata gate chain: readiness gates are deferred, a missing catalog package fails
    /// packageCompatibility, and CUDA driver failures on NVIDIA devices fail driverCompatibility.
    /// Everything else, including a passing CUDA check, falls through to the wrapped gates.
    /// </summary>
    private sealed class RecommendationGateEvaluator : IRuntimeCandidateGateEvaluator
    {
        private readonly IRuntimeCandidateGateEvaluator _metadataGates;
        private readonly IReadOnlyDictionary<string, RuntimeManifestV1> _packages;
        public RecommendationGateEvaluator(IRuntimeCandidateGateEvaluator metadataGates, IReadOnlyDictionary<string, RuntimeManifestV1> packages)
        {
            _metadataGates = metadataGates;
            _packages = packages;
        }

        public ValueTask<GateEvaluationResult> EvaluateAsync(RuntimeGate gate, RuntimeCandidateGateContext context, CancellationToken cancellationToken = default)
        {
            // Health, smoke-test and benchmark gates are reported as NotEvaluated rather than Failed.
            // They are not run here and must not disqualify a candidate.
            if (gate.Type is "runtimeHealth" or "smokeTest" or "benchmark")
                return ValueTask.FromResult(new GateEvaluationResult(
                    GateEvaluationState.NotEvaluated,
                    "INSTALL_RECOMMENDATION.RUNTIME_TEST_DEFERRED",
                    "Runtime readiness checks run only after an explicit user action."));
            // Checked before the wrapped gates so the failure carries this recommendation-specific
            // reason code.
            if (gate.Type == "packageCompatibility" && !_packages.ContainsKey(context.Candidate.RuntimeFamilyId))
                return ValueTask.FromResult(new GateEvaluationResult(
                    GateEvaluationState.Failed,
                    "INSTALL_RECOMMENDATION.SIGNED_PACKAGE_UNAVAILABLE",
                    "No current signed installable runtime package exists for this candidate family."));

            var device = context.Device;
            if (gate.Type == "driverCompatibility" && IsNvidia(device) && context.Candidate.BackendFamily is "cuda12" or "cuda13")
            {
                var compatibility = NvidiaCudaDriverCompatibility.Check(device!.DriverVersion, context.Candidate.BackendFamily);
                if (!compatibility.Compatible)
                    return ValueTask.FromResult(new GateEvaluationResult(
                        GateEvaluationState.Failed,
                        compatibility.ReasonCode,
                        compatibility.Message));
            }

            return _metadataGates.EvaluateAsync(gate, context, cancellationToken);
        }

        private static bool IsNvidia(ComputeDeviceSnapshot? device)
            => device is not null && (string.Equals(device.Vendor, "nvidia", StringComparison.OrdinalIgnoreCase) || string.Equals(device.VendorId, "10DE", StringComparison.OrdinalIgnoreCase));
    }

    private static class NvidiaCudaDriverCompatibility
    {
        /// <summary>
        /// Returns a compatibility flag, a reason code and a message; an unparseable or missing
        /// version counts as incompatible.
        /// </summary>
        public static (bool Compatible, string ReasonCode, string Message) Check(string? version, string backend)
        {
            if (!TryGetDriverVersion(version, out var driverVersion))
                return (
                    false,
                    "CUDA_DRIVER_VERSION_UNAVAILABLE",
                    $"Cannot establish {backend} compatibility because the NVIDIA driver version is unavailable or unrecognized.");
            // cuda13 requires at least 580.65; any other backend passed here (cuda12) requires
            // 528.33. backend[^2..] takes the last two characters, so "cuda12" prints as "12".
            var minimum = backend == "cuda13" ? new Version(580, 65) : new Version(528, 33);
            return driverVersion >= minimum
                ? (true, "CUDA_DRIVER_COMPATIBLE", $"NVIDIA driver {version} meets the Windows CUDA {backend[^2..]} minimum {minimum}.")
                : (false, "CUDA_DRIVER_TOO_OLD", $"NVIDIA driver {version} is below the Windows CUDA {backend[^2..]} minimum {minimum}.");
        }

        /// <summary>
        /// Accepts two forms, yielding Version(0,0) and false otherwise. The first is a
        /// four-or-more-part Windows driver version, decoded from its last two parts. The second is
        /// a compact major.minor where major is at least 100.
        /// </summary>
        private static bool TryGetDriverVersion(string? value, out Version driverVersion)
        {
            driverVersion = new Version(0, 0);
            if (string.IsNullOrWhiteSpace(value))
                return false;
            var parts = value.Split('.', StringSplitOptions.TrimEntries);
            // Example: "31.0.15.2833" gives major 15 and release 2833, so 500 + 0 + 28 = 528 and
            // minor 33, i.e. 528.33. "32.0.15.8065" likewise gives 580.65.
            if (parts.Length >= 4
                && int.TryParse(parts[^2], out var major)
                && major is >= 15 and < 100
                && int.TryParse(parts[^1], out var release)
                && release is >= 1000 and < 10000)
            {
                driverVersion = new Version(500 + ((major - 15) * 100) + (release / 100), release % 100);
                return true;
            }
            // Example: "560.94" gives 560.94. A three-part "560.94.1" is too short for the first
            // form and also lands here as 560.94.
            if (parts.Length >= 2
                && int.TryParse(parts[0], out var compactMajor)
                && compactMajor >= 100
                && int.TryParse(parts[1], out var compactMinor)
                && compactMinor is >= 0 and < 100)
            {
                driverVersion = new Version(compactMajor, compactMinor);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Returns a cached, freshly probed or failed snapshot while holding _hardwareGate. It records
    /// started plus completed, failure or cancelled diagnostics stages. Every failure except caller
    /// cancellation is wrapped in RuntimeSelectionStageException for the HardwareProbe stage.
    /// </summary>
    private async Task<HardwareSnapshot> CaptureHardwareAsync(CancellationToken cancellationToken)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        RuntimeInstallRecommendationDiagnostics.Record(
            new RuntimeInstallRecommendationStage("HardwareSnapshot", "started"));
        // Tracks whether WaitAsync actually acquired the semaphore, so cancellation while waiting
        // does not release a slot this call never took.
        var gateHeld = false;
        try
        {
            await _hardwareGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateHeld = true;
            // Cache hits still record a completed stage, with near-zero elapsed time.
            if (_cachedHardware is not null && DateTimeOffset.UtcNow - _cachedHardwareAtUtc <= HardwareCacheLifetime)
            {
                clock.Stop();
                RuntimeInstallRecommendationDiagnostics.Record(
                    new RuntimeInstallRecommendationStage(
                        "HardwareSnapshot",
                        "completed",
                        clock.Elapsed.TotalMilliseconds));
                return _cachedHardware;
            }
            // During the backoff window callers fail immediately with a timeout instead of
            // starting another probe.
            if (_hardwareFailureUntilUtc > DateTimeOffset.UtcNow)
            {
                clock.Stop();
                RuntimeInstallRecommendationDiagnostics.Record(
                    new RuntimeInstallRecommendationStage(
                        "HardwareSnapshot",
                        "failure",
                        clock.Elapsed.TotalMilliseconds,
                        "TimeoutBackoff"));
                throw new RuntimeSelectionStageException(
                    RuntimeSelectionFailureStage.HardwareProbe,
                    new TimeoutException("Recent hardware discovery exceeded its recommendation budget."));
            }

            // Linked to the caller's token so a timeout can cancel the probe without cancelling
            // the caller's token.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task<HardwareSnapshot> capture;
            try
            {
                // Task.Run gets CancellationToken.None, so the task always starts; cancellation
                // reaches the probe only through bounded.Token.
                capture = Task.Run(async () =>
                    await _hardwareProbe.CaptureAsync(bounded.Token).ConfigureAwait(false),
                    CancellationToken.None);
                // Reading Exception on a faulted probe marks the fault observed, so a probe that
                // fails after the wait has timed out does not surface as an unobserved task
                // exception.
                capture.ContinueWith(
                    completed => completed.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // WaitAsync throws TimeoutException once the budget passes, or
                // OperationCanceledException if the caller cancels; neither stops the probe task
                // itself.
                var snapshot = await capture.WaitAsync(HardwareProbeBudget, cancellationToken).ConfigureAwait(false);
                clock.Stop();
                _cachedHardware = snapshot;
                _cachedHardwareAtUtc = DateTimeOffset.UtcNow;
                _hardwareFailureUntilUtc = DateTimeOffset.MinValue;
                RuntimeInstallRecommendationDiagnostics.Record(
                    new RuntimeInstallRecommendationStage(
                        "HardwareSnapshot",
                        "completed",
                        clock.Elapsed.TotalMilliseconds));
                return snapshot;
            }
            catch (TimeoutException)
            {
                // Signals the still-running probe to stop, then starts the fifteen-second backoff
                // before rethrowing as a stage failure.
                bounded.Cancel();
                clock.Stop();
                _hardwareFailureUntilUtc = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(15));
                RuntimeInstallRecommendationDiagnostics.Record(
                    new RuntimeInstallRecommendationStage(
                        "HardwareSnapshot",
                        "failure",
                        clock.Elapsed.TotalMilliseconds,
                        "Timeout"));
                throw new RuntimeSelectionStageException(
                    RuntimeSelectionFailureStage.HardwareProbe,
                    new TimeoutException("Hardware evidence exceeded the 8 second recommendation budget."));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                bounded.Cancel();
                throw;
            }
            catch (Exception ex)
            {
                clock.Stop();
                RuntimeInstallRecommendationDiagnostics.Record(
                    new RuntimeInstallRecommendationStage(
                        "HardwareSnapshot",
                        "failure",
                        clock.Elapsed.TotalMilliseconds,
                        ex.GetType().Name));
                throw new RuntimeSelectionStageException(RuntimeSelectionFailureStage.HardwareProbe, ex);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            clock.Stop();
            RuntimeInstallRecommendationDiagnostics.Record(
                new RuntimeInstallRecommendationStage(
                    "HardwareSnapshot",
                    "cancelled",
                    clock.Elapsed.TotalMilliseconds,
                    nameof(OperationCanceledException)));
            throw;
        }
        finally
        {
            // Releases the semaphore only if this call acquired it.
            if (gateHeld)
                _hardwareGate.Release();
        }
    }

    /// <summary>
    /// Runs action once, recording started and then completed, cancelled or failure with elapsed
    /// milliseconds. Exceptions are rethrown unchanged, so callers see the original type and stack.
    /// </summary>
    private static async Task<T> MeasureAsync<T>(string stage, Func<Task<T>> action)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        RuntimeInstallRecommendationDiagnostics.Record(
            new RuntimeInstallRecommendationStage(stage, "started"));
        try
        {
            var value = await action().ConfigureAwait(false);
            clock.Stop();
            RuntimeInstallRecommendationDiagnostics.Record(
                new RuntimeInstallRecommendationStage(
                    stage,
                    "completed",
                    clock.Elapsed.TotalMilliseconds));
            return value;
        }
        catch (OperationCanceledException)
        {
            clock.Stop();
            RuntimeInstallRecommendationDiagnostics.Record(
                new RuntimeInstallRecommendationStage(
                    stage,
                    "cancelled",
                    clock.Elapsed.TotalMilliseconds,
                    nameof(OperationCanceledException)));
            throw;
        }
        catch (Exception ex)
        {
            clock.Stop();
            RuntimeInstallRecommendationDiagnostics.Record(
                new RuntimeInstallRecommendationStage(
                    stage,
                    "failure",
                    clock.Elapsed.TotalMilliseconds,
                    ex.GetType().Name));
            throw;
        }
    }
}
