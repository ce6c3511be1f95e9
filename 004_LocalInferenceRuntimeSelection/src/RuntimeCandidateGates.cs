/*
 * Decides whether a runtime candidate may be used on this host by running named gates against one
 * shared context. The evaluator looks up each gate's implementation by its Type string and passes
 * the call on. Each gate returns a state and a reason code. A reason code set on the gate always
 * replaces the gate's built-in code. An unregistered gate type yields NotEvaluated instead of an
 * exception.
 */
namespace LocalInference.RuntimeSelection;

/// <summary>
/// Groups every input a gate may read, so all gates share one signature. Device is null when the
/// candidate targets no compute device.
/// </summary>
public sealed record RuntimeCandidateGateContext(
    HostSnapshot Host,
    RuntimeCandidateDefinition Candidate,
    ComputeDeviceSnapshot? Device,
    WorkloadProfile Workload,
    bool Installed,
    RuntimeHealthState Health);

public sealed class RuntimeCandidateGateEvaluator : IRuntimeCandidateGateEvaluator
{
    private readonly IReadOnlyDictionary<string, IRuntimeCandidateGate> _gates;

    public RuntimeCandidateGateEvaluator(IEnumerable<IRuntimeCandidateGate>? gates = null)
    {
        // A null sequence gives an empty map, so every gate type comes back NotEvaluated. Two
        // gates with the same Type make ToDictionary throw. Lookups are case-sensitive.
        _gates = (gates ?? [])
            .ToDictionary(
                x => x.Type,
                StringComparer.Ordinal);
    }

    public ValueTask<GateEvaluationResult> EvaluateAsync(
        RuntimeGate gate,
        RuntimeCandidateGateContext context,
        CancellationToken cancellationToken = default)
    {
        if (!_gates.TryGetValue(gate.Type, out var implementation))
        {
            // For example, an unregistered type "foo" with no reason code gives
            // "GATE.FOO.NOT_EVALUATED".
            return new ValueTask<GateEvaluationResult>(
                new GateEvaluationResult(
                    GateEvaluationState.NotEvaluated,
                    gate.ReasonCode ?? $"GATE.{gate.Type.ToUpperInvariant()}.NOT_EVALUATED",
                    "No gate implementation is registered."));
        }

        return implementation.EvaluateAsync(gate, context, cancellationToken);
    }
}

public sealed class BackendAvailabilityGate : IRuntimeCandidateGate
{
    public string Type => "backendAvailability";

    public ValueTask<GateEvaluationResult> EvaluateAsync(
        RuntimeGate gate,
        RuntimeCandidateGateContext c,
        CancellationToken cancellationToken = default)
    {
        // Because && binds tighter than ||, a host CPU candidate passes without any device.
        // Otherwise an available device interface must equal the backend family or be a prefix of
        // it, so "cuda" matches "cuda12". A null device or interface list compares unequal to true
        // and fails.
        var available = c.Candidate.TargetType == "host" && c.Candidate.BackendFamily == "cpu" ||
                        c.Device?.Interfaces?.Any(x =>
                            x.Available &&
                            (x.Id.Equals(c.Candidate.BackendFamily, StringComparison.OrdinalIgnoreCase) ||
                             c.Candidate.BackendFamily.StartsWith(x.Id, StringComparison.OrdinalIgnoreCase))) == true;

        return ValueTask.FromResult(new GateEvaluationResult(
            available ? GateEvaluationState.Passed : GateEvaluationState.Failed,
            gate.ReasonCode ?? (available ? "BACKEND.AVAILABLE" : "BACKEND.NOT_AVAILABLE")));
    }
}

public sealed class DriverCompatibilityGate : IRuntimeCandidateGate
{
    private IRuntimePackageMetadataProvider _metadata;

    public DriverCompatibilityGate(IRuntimePackageMetadataProvider metadata)
    {
        _metadata = metadata;
    }

    public string Type => "driverCompatibility";

    public async ValueTask<GateEvaluationResult> EvaluateAsync(
        RuntimeGate gate,
        RuntimeCandidateGateContext c,
        CancellationToken cancellationToken = default)
    {
        // Without a device there is no driver to check, so the gate passes rather than blocking
        // the candidate.
        if (c.Device is null)
        {
            return new GateEvaluationResult(
                GateEvaluationState.Passed,
                gate.ReasonCode ?? "DRIVER.NOT_APPLICABLE");
        }

        var descriptor = await _metadata
            .GetDescriptorAsync(c.Candidate.RuntimeFamilyId, cancellationToken)
            .ConfigureAwait(false);

        // A bound set in the gate's configuration takes precedence over the package descriptor's
        // bound.
        var minimum =
            GateConfig.String(gate, "minimumDriverVersion") ??
            descriptor?.MinimumDriverVersion;

        var maximum =
            GateConfig.String(gate, "maximumDriverVersion") ??
            descriptor?.MaximumDriverVersion;

        if (minimum is null && maximum is null)
        {
            return new GateEvaluationResult(
                GateEvaluationState.NotEvaluated,
                gate.ReasonCode ?? "DRIVER.REQUIREMENT_UNKNOWN");
        }

        if (string.IsNullOrWhiteSpace(c.Device.DriverVersion))
        {
            return new GateEvaluationResult(
                GateEvaluationState.NotEvaluated,
                gate.ReasonCode ?? "DRIVER.VERSION_UNKNOWN");
        }

        if (!ComparableVersion.TryParse(
                c.Device.DriverVersion,
                out var actual))
        {
            return new GateEvaluationResult(
                GateEvaluationState.NotEvaluated,
                gate.ReasonCode ?? "DRIVER.VERSION_UNPARSEABLE");
        }

        // Only strictly lower or higher versions fail, so a driver equal to either bound passes. A
        // bound that does not parse is skipped instead of failing the gate.
        if (minimum is not null &&
            ComparableVersion.TryParse(minimum, out var min) &&
            actual.CompareTo(min) < 0)
        {
            return new GateEvaluationResult(
                GateEvaluationState.Failed,
                gate.ReasonCode ?? "DRIVER.INCOMPATIBLE",
                $"Driver {c.Device.DriverVersion} is below required {minimum}.");
        }

        if (maximum is not null &&
            ComparableVersion.TryParse(maximum, out var max) &&
            actual.CompareTo(max) > 0)
        {
            return new GateEvaluationResult(
                GateEvaluationState.Failed,
                gate.ReasonCode ?? "DRIVER.INCOMPATIBLE",
                $"Driver {c.Device.DriverVersion} is above supported {maximum}.");
        }

        return new GateEvaluationResult(
            GateEvaluationState.Passed,
            gate.ReasonCode ?? "DRIVER.COMPATIBLE");
    }
}

public sealed class PackageCompatibilityGate : IRuntimeCandidateGate
{
    private IRuntimePackageMetadataProvider _metadata;

    public PackageCompatibilityGate(
        IRuntimePackageMetadataProvider metadata)
    {
        _metadata = metadata;
    }

    public string Type => "packageCompatibility";

    public async ValueTask<GateEvaluationResult> EvaluateAsync(
        RuntimeGate gate,
        RuntimeCandidateGateContext c,
        CancellationToken cancellationToken = default)
    {
        // The descriptor is fetched before the install check. The order of the checks sets the
        // outcome: not installed is reported before missing metadata.
        var descriptor = await _metadata
            .GetDescriptorAsync(
                c.Candidate.RuntimeFamilyId,
                cancellationToken)
            .ConfigureAwait(false);

        if (!c.Installed)
        {
            return new GateEvaluationResult(
                GateEvaluationState.NotEvaluated,
                gate.ReasonCode ?? "RUNTIME.NOT_INSTALLED");
        }

        if (descriptor is null)
        {
            return new GateEvaluationResult(
                GateEvaluationState.Warning,
                gate.ReasonCode ?? "PACKAGE.METADATA_MISSING");
        }

        // Architecture names are compared case-insensitively against the descriptor's supported
        // list.
        if (!descriptor.HostArchitectures.Contains(
                c.Host.ProcessArchitecture,
                StringComparer.OrdinalIgnoreCase))
        {
            return new GateEvaluationResult(
                GateEvaluationState.Failed,
                gate.ReasonCode ?? "PACKAGE.ARCHITECTURE_INCOMPATIBLE",
                $"Package does not support {c.Host.ProcessArchitecture}.");
        }

        return new GateEvaluationResult(
            GateEvaluationState.Passed,
            gate.ReasonCode ?? "PACKAGE.COMPATIBLE");
    }
}

public sealed class RuntimeHealthGate : IRuntimeCandidateGate
{
    public string Type => "runtimeHealth";

    public ValueTask<GateEvaluationResult> EvaluateAsync(
        RuntimeGate gate,
        RuntimeCandidateGateContext c,
        CancellationToken cancellationToken = default)
    {
        // With no configured limit the maximum is 0, so a single consecutive failure fails the
        // gate. With a limit of 2, three failures fail it.
        var maximumFailures =
            GateConfig.Int64(gate, "maximumConsecutiveFailures") ?? 0;

        // A changed fingerprint fails the gate before failure counts or age are looked at.
        if (!c.Health.FingerprintMatches)
        {
            return ValueTask.FromResult(new GateEvaluationResult(
                GateEvaluationState.Failed,
                gate.ReasonCode ?? "HEALTH.FINGERPRINT_CHANGED"));
        }

        if (c.Health.RecentlyFailed ||
            c.Health.ConsecutiveFailures > maximumFailures)
        {
            // The reason code is taken first from the gate, then from the recorded health state,
            // then from the default.
            return ValueTask.FromResult(new GateEvaluationResult(
                GateEvaluationState.Failed,
                gate.ReasonCode ?? c.Health.ReasonCode ?? "HEALTH.RECENT_FAILURE"));
        }

        var maximumAge = GateConfig.Double(gate, "maximumAgeHours");

        // Staleness is checked only when both a maximum age and an observation time exist. With
        // maximumAgeHours 24, a check made 30 hours ago yields Warning, not Failed.
        if (maximumAge is not null &&
            c.Health.ObservedAt is { } observedAt &&
            observedAt < DateTimeOffset.UtcNow.AddHours(-maximumAge.Value))
        {
            return ValueTask.FromResult(new GateEvaluationResult(
                GateEvaluationState.Warning,
                gate.ReasonCode ?? "HEALTH.STALE"));
        }

        // Healthy but unverified state is reported as NotEvaluated rather than Passed.
        return ValueTask.FromResult(new GateEvaluationResult(
            c.Health.Verified
                ? GateEvaluationState.Passed
                : GateEvaluationState.NotEvaluated,
            gate.ReasonCode ?? (
                c.Health.Verified
                    ? "HEALTH.VERIFIED"
                    : "HEALTH.UNKNOWN")));
    }
}
