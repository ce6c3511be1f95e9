/*
 * Dictionary-backed providers for runtime inventory, package availability, package metadata,
 * health, verification and benchmark lookups, each answering from a fixed map given at
 * construction. The four device-aware lookups try a "runtime@device" key first and then the bare
 * runtime id, while the package and metadata lookups use the runtime id alone. A miss returns a
 * fixed fallback value, or null for metadata. No lookup reads its cancellation token.
 */
namespace LocalInference.RuntimeSelection;
/// <summary>
/// A null map becomes an empty one, so every query falls through to the fallback. For runtime "rt"
/// and device "d1" the keys tried are "rt@d1" then "rt"; with a null device Key returns "rt", so
/// the same key is tried twice. A miss yields RuntimeInventoryState(false, null).
/// </summary>
public sealed class InMemoryRuntimeInventory:IRuntimeInventory{private readonly IReadOnlyDictionary<string,RuntimeInventoryState> _states;public InMemoryRuntimeInventory(IReadOnlyDictionary<string,RuntimeInventoryState>?states=null){_states=states??new Dictionary<string,RuntimeInventoryState>();}public ValueTask<RuntimeInventoryState> GetStateAsync(string runtimeFamilyId,string? deviceId,CancellationToken cancellationToken=default){return ValueTask.FromResult(_states.TryGetValue(Key(runtimeFamilyId,deviceId),out var s)||_states.TryGetValue(runtimeFamilyId,out s)?s:new RuntimeInventoryState(false,null));}private static string Key(string runtime,string?device)=>device is null?runtime:runtime+"@"+device;}
/// <summary>
/// An unknown runtime id yields PackageAvailability(false, null) rather than null.
/// </summary>
public sealed class InMemoryPackageAvailabilityProvider:IPackageAvailabilityProvider{private readonly IReadOnlyDictionary<string,PackageAvailability> _states;public InMemoryPackageAvailabilityProvider(IReadOnlyDictionary<string,PackageAvailability>?states=null){_states=states??new Dictionary<string,PackageAvailability>();}public ValueTask<PackageAvailability> GetAvailabilityAsync(string runtimeFamilyId,CancellationToken cancellationToken=default){return ValueTask.FromResult(_states.TryGetValue(runtimeFamilyId,out var s)?s:new PackageAvailability(false,null));}}
/// <summary>
/// Unlike the other providers, an unknown runtime id returns a null descriptor instead of a default
/// object, so callers must handle null.
/// </summary>
public sealed class InMemoryRuntimePackageMetadataProvider:IRuntimePackageMetadataProvider{private readonly IReadOnlyDictionary<string,RuntimePackageDescriptor> _states;public InMemoryRuntimePackageMetadataProvider(IReadOnlyDictionary<string,RuntimePackageDescriptor>?states=null){_states=states??new Dictionary<string,RuntimePackageDescriptor>();}public ValueTask<RuntimePackageDescriptor?> GetDescriptorAsync(string runtimeFamilyId,CancellationToken cancellationToken=default)=>ValueTask.FromResult(_states.TryGetValue(runtimeFamilyId,out var s)?s:null);}
/// <summary>
/// Builds the device key inline, the same way Key does in the inventory, and on a miss returns one
/// fixed fallback RuntimeHealthState shared by all unknown runtimes.
/// </summary>
public sealed class InMemoryRuntimeHealthProvider:IRuntimeHealthProvider{private readonly IReadOnlyDictionary<string,RuntimeHealthState> _states;public InMemoryRuntimeHealthProvider(IReadOnlyDictionary<string,RuntimeHealthState>?states=null){_states=states??new Dictionary<string,RuntimeHealthState>();}public ValueTask<RuntimeHealthState> GetHealthAsync(string runtimeFamilyId,string? deviceId,CancellationToken cancellationToken=default){return ValueTask.FromResult(_states.TryGetValue(deviceId is null?runtimeFamilyId:runtimeFamilyId+"@"+deviceId,out var s)||_states.TryGetValue(runtimeFamilyId,out s)?s:new RuntimeHealthState(false,null,false,0,null,true,null));}}
/// <summary>
/// The workload argument plays no part in the lookup, so one stored result answers every workload.
/// A miss reports NotRun with a DateTimeOffset.MinValue timestamp and the
/// RUNTIME.VERIFICATION_NOT_RUN code.
/// </summary>
public sealed class InMemoryRuntimeVerificationProvider:IRuntimeVerificationProvider{private readonly IReadOnlyDictionary<string,RuntimeVerificationResult> _states;public InMemoryRuntimeVerificationProvider(IReadOnlyDictionary<string,RuntimeVerificationResult>?states=null){_states=states??new Dictionary<string,RuntimeVerificationResult>();}public ValueTask<RuntimeVerificationResult> GetVerificationAsync(string runtimeFamilyId,string? deviceId,WorkloadProfile? workload,CancellationToken cancellationToken=default){return ValueTask.FromResult(_states.TryGetValue(deviceId is null?runtimeFamilyId:runtimeFamilyId+"@"+deviceId,out var s)||_states.TryGetValue(runtimeFamilyId,out s)?s:new RuntimeVerificationResult(runtimeFamilyId,deviceId,RuntimeVerificationStatus.NotRun,null,null,DateTimeOffset.MinValue,"RUNTIME.VERIFICATION_NOT_RUN"));}}
/// <summary>
/// The workload is ignored for the lookup as well, but a miss copies its ModelClass into the NotRun
/// result, along with the fixed "relativeSpeedup" string, a MinValue timestamp and the
/// RUNTIME.BENCHMARK_NOT_RUN code.
/// </summary>
public sealed class InMemoryRuntimeBenchmarkProvider:IRuntimeBenchmarkProvider{private readonly IReadOnlyDictionary<string,RuntimeBenchmarkResult> _states;public InMemoryRuntimeBenchmarkProvider(IReadOnlyDictionary<string,RuntimeBenchmarkResult>?states=null){_states=states??new Dictionary<string,RuntimeBenchmarkResult>();}public ValueTask<RuntimeBenchmarkResult> GetBenchmarkAsync(string runtimeFamilyId,string? deviceId,WorkloadProfile? workload,CancellationToken cancellationToken=default){return ValueTask.FromResult(_states.TryGetValue(deviceId is null?runtimeFamilyId:runtimeFamilyId+"@"+deviceId,out var s)||_states.TryGetValue(runtimeFamilyId,out s)?s:new RuntimeBenchmarkResult(runtimeFamilyId,deviceId,workload?.ModelClass,"relativeSpeedup",null,null,null,DateTimeOffset.MinValue,RuntimeBenchmarkStatus.NotRun,"RUNTIME.BENCHMARK_NOT_RUN"));}}
