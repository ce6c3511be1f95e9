namespace LocalInference.RuntimeSelection;

using System.Threading;
using System.Threading.Tasks;


/// <summary>
/// Supplies the runtime resolver engine interface.
/// </summary>
public interface IRuntimeResolverEngine
{
    /// <summary>
    /// Produces the final SelectionResult for one request; cancellation defaults to none.
    /// </summary>
    ValueTask<SelectionResult> ResolveAsync(RuntimeResolutionRequest request,CancellationToken cancellationToken=default);
}


/// <summary>
/// Supplies hardware probe capability.
/// </summary>
public interface IHardwareProbe
{
    ValueTask<HardwareSnapshot> CaptureAsync(CancellationToken cancellationToken=default);
}

/// <summary>
/// Supplies vendor specific hardware facts.
/// </summary>
public interface IVendorHardwareFactProvider
{
    /// <summary>
    /// Lets callers pick a provider before probing; the vendor name and vendor id are both passed
    /// because either may identify the device.
    /// </summary>
    bool CanHandle(string vendor,string vendorId);
    /// <summary>
    /// The device id and PCI ids come from an earlier hardware snapshot, so the provider does not
    /// rediscover them.
    /// </summary>
    ValueTask<VendorDeviceFacts> ProbeAsync(string deviceId,string vendor,string vendorId,string pciDeviceId,CancellationToken cancellationToken=default);
}


/// <summary>
/// Supplies runtime inventory state.
/// </summary>
public interface IRuntimeInventory
{
    ValueTask<RuntimeInventoryState> GetStateAsync(string runtimeFamilyId,string deviceId,CancellationToken cancellationToken=default);
}

/// <summary>
/// Supplies package availability.
/// </summary>
public interface IPackageAvailabilityProvider
{
    ValueTask<PackageAvailability> GetAvailabilityAsync(string runtimeFamilyId,CancellationToken cancellationToken=default);
}

/// <summary>
/// Supplies runtime package metadata.
/// </summary>
public interface IRuntimePackageMetadataProvider
{
    ValueTask<RuntimePackageDescriptor> GetDescriptorAsync(string runtimeFamilyId,CancellationToken cancellationToken=default);
}

/// <summary>
/// Supplies runtime benchmark result.
/// </summary>
public interface IRuntimeBenchmarkProvider
{
    /// <summary>
    /// Results are per runtime family, device and workload, so one family may have different
    /// results on different devices or workloads.
    /// </summary>
    ValueTask<RuntimeBenchmarkResult> GetBenchmarkAsync(string runtimeFamilyId,string deviceId,WorkloadProfile workload,CancellationToken cancellationToken=default);
}

/// <summary>
/// Supplies runtime verification result.
/// </summary>
public interface IRuntimeVerificationProvider
{
    ValueTask<RuntimeVerificationResult> GetVerificationAsync(string runtimeFamilyId,string deviceId,WorkloadProfile workload,CancellationToken cancellationToken=default);
}

/// <summary>
/// Supplies runtime health.
/// </summary>
public interface IRuntimeHealthProvider
{
    ValueTask<RuntimeHealthState> GetHealthAsync(string runtimeFamilyId,string deviceId,CancellationToken cancellationToken=default);
}

/// <summary>
/// Evaluates structured resolver conditions.
/// </summary>
public interface IConditionEvaluator
{
    /// <summary>
    /// Synchronous, unlike the providers: conditions read only the context they are given.
    /// </summary>
    ConditionEvaluationResult Evaluate(ResolverConditionExpression expression,ResolutionContext context);
}

/// <summary>
/// Accesses structured parameters by pointer-like path.
/// </summary>
public interface IResolutionPathAccessor
{
    /// <summary>
    /// Returns a result object instead of throwing, so a missing path can be told apart from a path
    /// whose value is null.
    /// </summary>
    PathAccessResult Access(ResolutionContext context,string path);
}

public interface IHardwareCapabilityMatcher{HardwareCapabilityMatchResult Match(HardwareSnapshot snapshot,HardwareCapabilityRegistryDocument registry);}
public interface IRuntimeCandidateGateEvaluator{ValueTask<GateEvaluationResult> EvaluateAsync(RuntimeGate gate,RuntimeCandidateGateContext context,CancellationToken cancellationToken=default);}
/// <summary>
/// Type is the key that sends a RuntimeGate to the gate that handles it.
/// </summary>
public interface IRuntimeCandidateGate{string Type{get;}ValueTask<GateEvaluationResult> EvaluateAsync(RuntimeGate gate,RuntimeCandidateGateContext context,CancellationToken cancellationToken=default);}
public interface IPolicySchemaValidator{PolicyValidationResult Validate(string documentKind,string json);}
/// <summary>
/// Contravariant, so a validator for a base document type can be used where a derived type is
/// expected.
/// </summary>
public interface IPolicySemanticValidator<in T>{PolicyValidationResult Validate(T document);}
