/*
 * Gathers what is needed to pick a local model runtime: which runtime families are installed, with
 * executable paths and fingerprints, and which runtime device the user chose. The execution
 * identity provider scans two installed-artifact inventories and turns usable runtime packages
 * into execution identities. The decision provider resolves a selected device id into a runtime
 * family, backend and mapping confidence. A context record pairs such a decision with device
 * mappings and executions, and the accessor hands that context between threads as one whole
 * reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.RepositoryV2;
namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection; public sealed record TaiRuntimeExecutionIdentity(string RuntimeFamilyId,string PackageId,string PackageVersion,string ExecutablePath,string ExecutableFingerprint,string BackendFamily,string RuntimeDeviceId,string PhysicalDeviceId,string DriverFingerprint); public sealed record TaiRuntimeIdentityContext(TaiExistingRuntimeDecision Existing,IReadOnlyList<RuntimeDeviceEvidence> DeviceMappings,IReadOnlyList<TaiRuntimeExecutionIdentity> Executions){public RuntimeDeviceEvidence? FindActiveRuntimeDeviceMapping()=>string.IsNullOrWhiteSpace(Existing.RuntimeDeviceId)?null:DeviceMappings.FirstOrDefault(x=>string.Equals(x.RuntimeDeviceId,Existing.RuntimeDeviceId,StringComparison.OrdinalIgnoreCase));
/// <summary>
/// An id that already names a runtime device comes back in the mapping's own spelling. Any other id
/// is read as a snapshot device id, and its mappings are narrowed to the family's backend, where
/// the two CUDA families also accept a plain "cuda" backend. The method returns an id only when
/// exactly one mapping remains. For example, a GPU mapped under both cuda and vulkan with no family
/// gives two matches and so null.
/// </summary>
public string? ToRuntimeDeviceId(string? physicalOrRuntimeId,string? family=null){if(string.IsNullOrWhiteSpace(physicalOrRuntimeId))return null;var exact=DeviceMappings.FirstOrDefault(x=>string.Equals(x.RuntimeDeviceId,physicalOrRuntimeId,StringComparison.OrdinalIgnoreCase));if(exact!=null)return exact.RuntimeDeviceId;string? expectedBackend=TaiRuntimeFamily.Backend(family);var matches=DeviceMappings.Where(x=>string.Equals(x.SnapshotDeviceId,physicalOrRuntimeId,StringComparison.OrdinalIgnoreCase)).Where(x=>expectedBackend==null||string.Equals(x.RuntimeBackend,expectedBackend,StringComparison.OrdinalIgnoreCase)||((family=="llama.windows.x64.cuda12"||family=="llama.windows.x64.cuda13")&&string.Equals(x.RuntimeBackend,"cuda",StringComparison.OrdinalIgnoreCase))).ToArray();return matches.Length==1?matches[0].RuntimeDeviceId:null;}}
/// <summary>
/// The starting context holds an unmatched, not-selected decision and empty lists, so Current never
/// returns null before the first Set. The volatile read and write make a reader see either the old
/// context or the new one as a whole.
/// </summary>
public sealed class TaiRuntimeIdentityContextAccessor{private TaiRuntimeIdentityContext _current=new(new(null,null,null,null,RuntimeDeviceMappingConfidence.Unmatched,false),Array.Empty<RuntimeDeviceEvidence>(),Array.Empty<TaiRuntimeExecutionIdentity>());public TaiRuntimeIdentityContext Current=>Volatile.Read(ref _current);public void Set(TaiRuntimeIdentityContext context)=>Volatile.Write(ref _current,context);}
/// <summary>
/// The first pass reads reusable Runtime-category receipts. Arm64 maps to "arm64" and any other
/// architecture to "x64". Packages whose id maps to no family are skipped. With no executable
/// export, both path and fingerprint stay null. Device and driver fields are left null because the
/// identity describes a package, not a device.
/// </summary>
public sealed class TaiRuntimeExecutionIdentityProvider(IAiInstalledArtifactInventory inventory,IRepositoryArtifactAcquisitionService contractsInventory){public async Task<IReadOnlyList<TaiRuntimeExecutionIdentity>> GetInstalledAsync(CancellationToken ct=default){var result=new List<TaiRuntimeExecutionIdentity>();foreach(var e in (await inventory.GetAsync(true,ct).ConfigureAwait(false)).Where(x=>x.IsReusable&&x.Receipt.InstallCategory==AiInstallCategory.Runtime)){var arch=e.Receipt.Architecture==AiArchitecture.Arm64?"arm64":"x64";if(TaiRuntimeFamily.TryFromLegacyPackageId(e.Receipt.PackageId,arch,out var family)){var exe=e.Receipt.Exports.FirstOrDefault(x=>x.Type==AiPackageExportType.Executable);string? path=exe==null?null:Path.Combine(e.Receipt.InstallationPath,exe.RelativePath);result.Add(new(family!,e.Receipt.PackageId,e.Receipt.PackageVersion,path,string.IsNullOrWhiteSpace(path)?null:LocalRuntimeDeviceAdvisor.BuildFileFingerprint(path),TaiRuntimeFamily.Backend(family),null,null,null));}}
// The second pass always assumes x64. It keeps a runtime only if an entry point named
// llama-server.exe is also listed among the receipt files, comparing paths with forward slashes.
// The path used on disk is then rebuilt with the platform separator.
foreach(var e in (await contractsInventory.GetInventoryAsync(true,ct).ConfigureAwait(false)).Where(x=>x.IsIntact&&x.Receipt.PackageType=="runtime")){var r=e.Receipt;if(TaiRuntimeFamily.TryFromLegacyPackageId(r.PackageId,"x64",out var family)){var entry=r.EntryPoints.FirstOrDefault(x=>Path.GetFileName(x.Replace('\\','/')).Equals("llama-server.exe",StringComparison.OrdinalIgnoreCase));if(entry!=null&&r.Files.Any(x=>string.Equals(x.RelativePath,entry.Replace('\\','/'),StringComparison.OrdinalIgnoreCase))){var path=Path.Combine(r.InstallationPath,entry.Replace('/',Path.DirectorySeparatorChar));result.Add(new(family!,r.PackageId,r.PackageVersion,path,LocalRuntimeDeviceAdvisor.BuildFileFingerprint(path),TaiRuntimeFamily.Backend(family),null,null,null));}}}return result;}}
/// <summary>
/// "auto" means no explicit selection, and any other value, null included, counts as selected. For
/// the CUDA backend, a configured executable that matches a CUDA execution wins. Otherwise the
/// installed CUDA packages decide, but only a single distinct family is used: with both cuda12 and
/// cuda13 installed and no matching executable, the family stays null.
/// </summary>
public sealed class TaiExistingRuntimeDecisionProvider{public TaiExistingRuntimeDecision Build(string? selectedDeviceId,string? architecture,IReadOnlyList<NorraVio.WinUI.Models.Ai.Runtime.LlamaCppDeviceInfo> detectedDevices,IReadOnlyList<RuntimeDeviceEvidence> mappings,IReadOnlyList<TaiRuntimePackageEvidence> packages,IReadOnlyList<TaiRuntimeExecutionIdentity> executions,string? configuredExecutablePath){bool selected=!string.Equals(selectedDeviceId,"auto",StringComparison.OrdinalIgnoreCase);if(string.Equals(selectedDeviceId,"none",StringComparison.OrdinalIgnoreCase)){TaiRuntimeFamily.TryFromBackend("cpu",architecture,out var f);return new(f,"cpu",selectedDeviceId,null,RuntimeDeviceMappingConfidence.Exact,selected);}var d=detectedDevices.FirstOrDefault(x=>string.Equals(x.DeviceId,selectedDeviceId,StringComparison.OrdinalIgnoreCase));if(d==null)return new(null,null,selectedDeviceId,null,RuntimeDeviceMappingConfidence.Unmatched,selected);string? family=null;if(TaiRuntimeFamily.TryFromBackend(d.Backend,architecture,out var f0))family=f0;else if(string.Equals(d.Backend,"cuda",StringComparison.OrdinalIgnoreCase)){var active=executions.Where(x=>!string.IsNullOrWhiteSpace(configuredExecutablePath)&&!string.IsNullOrWhiteSpace(x.ExecutablePath)&&string.Equals(Path.GetFullPath(x.ExecutablePath!),Path.GetFullPath(configuredExecutablePath!),StringComparison.OrdinalIgnoreCase)&&(x.RuntimeFamilyId=="llama.windows.x64.cuda12"||x.RuntimeFamilyId=="llama.windows.x64.cuda13")).Select(x=>x.RuntimeFamilyId).Distinct().ToArray();var installed=active.Length==0?packages.Where(x=>x.Installed&&(x.RuntimeFamilyId=="llama.windows.x64.cuda12"||x.RuntimeFamilyId=="llama.windows.x64.cuda13")).Select(x=>x.RuntimeFamilyId).Distinct().ToArray():active;if(installed.Length==1)family=installed[0];}else if(string.Equals(d.Backend,"opencl",StringComparison.OrdinalIgnoreCase)&&string.Equals(architecture,"arm64",StringComparison.OrdinalIgnoreCase)&&packages.Where(x=>x.Installed&&x.RuntimeFamilyId=="llama.windows.arm64.opencl-adreno").ToArray().Length!=0)family="llama.windows.arm64.opencl-adreno";var map=mappings.FirstOrDefault(x=>string.Equals(x.RuntimeDeviceId,selectedDeviceId,StringComparison.OrdinalIgnoreCase));return new(family,family==null?null:TaiRuntimeFamily.Backend(family),selectedDeviceId,map?.SnapshotDeviceId,map?.Confidence??RuntimeDeviceMappingConfidence.Unmatched,selected);}}
