/*
 * Adapters that answer the runtime selector's inventory, package, metadata, health and
 * verification questions from this machine's configured llama.cpp executable and from persisted
 * health records. The first three adapters read the current configuration on every call, normalize
 * the llama.cpp settings and check that the executable exists on disk, so each answer reflects the
 * configuration at that moment. They ignore the family and device arguments. Health is resolved by
 * picking one persisted record through SelectRecord and the current identity context. Verification
 * is derived entirely from that health result, with no test run of its own.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks; using LocalInference.RuntimeSelection; using NorraVio.Models;
namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;
public sealed class TaiConfiguredRuntimeInventoryAdapter(IMachineAiConfigurationService configuration):IRuntimeInventory {
 IMachineAiConfigurationService config=configuration;
 /// <summary>
 /// The runtime counts as installed only when the settings are enabled and the executable file
 /// exists; the version is the file's FileVersion and is null whenever it does not count as
 /// installed.
 /// </summary>
 public ValueTask<RuntimeInventoryState> GetStateAsync(string family,string? deviceId,CancellationToken ct=default){ct.ThrowIfCancellationRequested();var s=config.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();var ok=s.Enabled&&File.Exists(s.ExecutablePath);return ValueTask.FromResult(new RuntimeInventoryState(ok,ok?FileVersionInfo.GetVersionInfo(s.ExecutablePath).FileVersion:null));}
}
public sealed class TaiConfiguredPackageAvailabilityAdapter(IMachineAiConfigurationService configuration):IPackageAvailabilityProvider { IMachineAiConfigurationService config=configuration;
 /// <summary>
 /// Same availability rule as the inventory adapter, but this reports the executable's
 /// ProductVersion rather than its FileVersion.
 /// </summary>
 public ValueTask<PackageAvailability> GetAvailabilityAsync(string family,CancellationToken ct=default){ct.ThrowIfCancellationRequested();var s=config.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();var ok=s.Enabled&&File.Exists(s.ExecutablePath);return ValueTask.FromResult(new PackageAvailability(ok,ok?FileVersionInfo.GetVersionInfo(s.ExecutablePath).ProductVersion:null));}}
public sealed class TaiConfiguredRuntimePackageMetadataAdapter(IMachineAiConfigurationService configuration):IRuntimePackageMetadataProvider {
 IMachineAiConfigurationService config=configuration;
 /// <summary>
 /// Unlike the other two adapters, this one does not check Enabled: a descriptor is returned
 /// whenever the executable exists. A null ProductVersion becomes "unknown", and the architecture
 /// comes from the current process's bitness, so a 32-bit process reports x86 even on a 64-bit
 /// machine.
 /// </summary>
 public ValueTask<RuntimePackageDescriptor?> GetDescriptorAsync(string family,CancellationToken ct=default){ct.ThrowIfCancellationRequested();var s=config.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();if(!File.Exists(s.ExecutablePath)) return ValueTask.FromResult<RuntimePackageDescriptor?>(null);var version=FileVersionInfo.GetVersionInfo(s.ExecutablePath).ProductVersion??"unknown";return ValueTask.FromResult<RuntimePackageDescriptor?>(new(family,version,new[]{Environment.Is64BitProcess?"x64":"x86"},null,null,null,LocalRuntimeDeviceAdvisor.BuildFileFingerprint(s.ExecutablePath),new Dictionary<string,string>{["source"]="TAI configured llama.cpp"}));}
}
public sealed class TaiRuntimeHealthAdapter(ILocalRuntimeDeviceAdvisor advisor,TaiRuntimeIdentityContextAccessor identityContext):IRuntimeHealthProvider {
 /// <summary>
 /// Three outcomes in order. No matching record gives HEALTH.IDENTITY_INSUFFICIENT. A record last
 /// tested more than 30 days before now gives HEALTH.STALE, neither success nor failure (for
 /// example, one tested 31 days ago). Otherwise Result is compared case-insensitively with
 /// "Success" to report success or failure.
 /// </summary>
 public ValueTask<RuntimeHealthState> GetHealthAsync(string family,string? deviceId,CancellationToken ct=default){ct.ThrowIfCancellationRequested();var record=SelectRecord(advisor.GetHealthRecords(),family,deviceId,identityContext.Current);if(record is null)return ValueTask.FromResult(new RuntimeHealthState(false,null,false,0,null,true,"HEALTH.IDENTITY_INSUFFICIENT"));if(record.LastTestedUtc<DateTimeOffset.UtcNow.AddDays(-30))return ValueTask.FromResult(new RuntimeHealthState(false,false,false,record.FailureCount,record.LastTestedUtc,true,"HEALTH.STALE"));var success=string.Equals(record.Result,"Success",StringComparison.OrdinalIgnoreCase);return ValueTask.FromResult(new RuntimeHealthState(success,success,!success,record.FailureCount,record.LastTestedUtc,true,success?"HEALTH.TAI_SUCCESS":"HEALTH.TAI_FAILURE"));}
 /// <summary>
 /// Returns null for a family with no known backend. Records are then filtered to
 /// ControlledLlamaCppServer runs with a matching backend. When a device id is given, it is
 /// translated through the context and must be non-blank and equal to the record's DeviceId; a
 /// blank id accepts any device. A fingerprint is required only if the context holds executions for
 /// this family with fingerprints. The newest LastTestedUtc among the survivors wins.
 /// </summary>
 public static LocalRuntimeDeviceHealthRecord? SelectRecord(IReadOnlyList<LocalRuntimeDeviceHealthRecord> records,string family,string? physicalOrRuntimeDeviceId,TaiRuntimeIdentityContext context){var expectedBackend=TaiRuntimeFamily.Backend(family);if(expectedBackend is null)return null;var runtimeDeviceId=context.ToRuntimeDeviceId(physicalOrRuntimeDeviceId,family);var executions=context.Executions.Where(x=>x.RuntimeFamilyId==family&&!string.IsNullOrWhiteSpace(x.ExecutableFingerprint)).ToArray();return records.Where(x=>string.Equals(x.RuntimeKind,"ControlledLlamaCppServer",StringComparison.OrdinalIgnoreCase)).Where(x=>BackendMatches(x,family,expectedBackend,executions)).Where(x=>string.IsNullOrWhiteSpace(physicalOrRuntimeDeviceId)||!string.IsNullOrWhiteSpace(runtimeDeviceId)&&string.Equals(x.DeviceId,runtimeDeviceId,StringComparison.OrdinalIgnoreCase)).Where(x=>executions.Length==0||executions.Any(identity=>string.Equals(identity.ExecutableFingerprint,x.ExecutableFingerprint,StringComparison.Ordinal))).OrderByDescending(x=>x.LastTestedUtc).FirstOrDefault();}
 /// <summary>
 /// A cuda12 or cuda13 family also accepts a record whose backend is just "cuda", but only when
 /// that record's fingerprint matches a known execution. For example, a "cuda" record is accepted
 /// for llama.windows.x64.cuda12 only if its fingerprint appears in executions.
 /// </summary>
 static bool BackendMatches(LocalRuntimeDeviceHealthRecord record,string family,string expectedBackend,IReadOnlyList<TaiRuntimeExecutionIdentity> executions)=>string.Equals(record.BackendKind,expectedBackend,StringComparison.OrdinalIgnoreCase)||((family=="llama.windows.x64.cuda12"||family=="llama.windows.x64.cuda13")&&string.Equals(record.BackendKind,"cuda",StringComparison.OrdinalIgnoreCase)&&executions.Any(x=>string.Equals(x.ExecutableFingerprint,record.ExecutableFingerprint,StringComparison.Ordinal)));}
/// <summary>
/// LastSmokeTestSucceeded must be exactly true to pass. Otherwise RecentlyFailed gives Failed and
/// anything else, including stale or missing records, gives NotRun. The observed time falls back to
/// now when health has none.
/// </summary>
public sealed class TaiRuntimeVerificationAdapter(TaiRuntimeHealthAdapter health):IRuntimeVerificationProvider { public async ValueTask<RuntimeVerificationResult> GetVerificationAsync(string family,string? deviceId,WorkloadProfile workload,CancellationToken ct=default){ct.ThrowIfCancellationRequested();var state=await health.GetHealthAsync(family,deviceId,ct);return state.LastSmokeTestSucceeded==true?new(family,deviceId,RuntimeVerificationStatus.Passed,null,null,state.ObservedAt??DateTimeOffset.UtcNow,"TAI.PERSISTED_VERIFICATION_PASSED",null,null):state.RecentlyFailed?new(family,deviceId,RuntimeVerificationStatus.Failed,null,null,state.ObservedAt??DateTimeOffset.UtcNow,state.ReasonCode??"TAI.PERSISTED_VERIFICATION_FAILED",null,null):new(family,deviceId,RuntimeVerificationStatus.NotRun,null,null,state.ObservedAt??DateTimeOffset.UtcNow,state.ReasonCode??"TAI.VERIFICATION_NOT_RUN",null,null);}}
