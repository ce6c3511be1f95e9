/*
 * Resolves dotted condition paths to values in a resolution context. A path must start with an
 * allowed namespace. Fixed host, device, capability and workload paths map to typed properties,
 * and any other path is walked through nested dictionaries. Each result carries a found flag, the
 * value, and an error code that ConditionEvaluator passes on when a lookup fails.
 */
namespace LocalInference.RuntimeSelection;
/// <summary>
/// The namespace is the text before the first dot, and it must be at least one character long. This
/// rejects paths such as 'host' or '.host' as well as unlisted roots.
/// </summary>
public sealed class ResolutionPathAccessor : IResolutionPathAccessor{private static readonly HashSet<string> Namespaces=new(){"host","device","capability","runtime","package","workload","health","policy"};public static bool IsAllowedNamespace(string path){var index=path.IndexOf('.');return index>0&&Namespaces.Contains(path[..index]);}
/// <summary>
/// Host paths are always found, even when the property is null. Device, capability and workload
/// paths report MissingValue when that part of the context is absent. A null vendor block, such as
/// Nvidia, yields a found null, which exists treats as absent. Unlisted paths fall through to
/// DictionaryPath.
/// </summary>
public PathAccessResult Access(ResolutionContext c,string path){if(!IsAllowedNamespace(path))return new(false,null,"UnknownPath");return path switch{"host.processArchitecture"=>Found(c.Host.ProcessArchitecture),"host.osArchitecture"=>Found(c.Host.OsArchitecture),"host.physicalMemoryBytes"=>Found(c.Host.PhysicalMemoryBytes),"host.availableMemoryBytes"=>Found(c.Host.AvailableMemoryBytes),"host.os.family"=>Found(c.Host.Os.Family),"host.os.version"=>Found(c.Host.Os.Version),"host.os.build"=>Found(c.Host.Os.Build),"host.cpu.vendor"=>Found(c.Host.Cpu.Vendor),"host.cpu.architecture"=>Found(c.Host.Cpu.Architecture),"host.cpu.family"=>Found(c.Host.Cpu.Family),"host.cpu.model"=>Found(c.Host.Cpu.Model),"host.cpu.name"=>Found(c.Host.Cpu.Name),"host.cpu.instructionSets"=>Found(c.Host.Cpu.InstructionSets),"device.deviceId"=>Device(c,x=>x.DeviceId),"device.kind"=>Device(c,x=>x.Kind),"device.vendor"=>Device(c,x=>x.Vendor),"device.vendorId"=>Device(c,x=>x.VendorId),"device.pciDeviceId"=>Device(c,x=>x.PciDeviceId),"device.subsystemId"=>Device(c,x=>x.SubsystemId),"device.name"=>Device(c,x=>x.Name),"device.architecture"=>Device(c,x=>x.Architecture),"device.integrated"=>Device(c,x=>x.Integrated),"device.dedicatedMemoryBytes"=>Device(c,x=>x.DedicatedMemoryBytes),"device.sharedMemoryBytes"=>Device(c,x=>x.SharedMemoryBytes),"device.driverVersion"=>Device(c,x=>x.DriverVersion),"device.nvidia.computeCapability"=>Device(c,x=>x.Nvidia?.ComputeCapability),"device.amd.gfxTarget"=>Device(c,x=>x.Amd?.GfxTarget),"device.intel.executionUnits"=>Device(c,x=>x.Intel?.ExecutionUnits),"device.qualcomm.adrenoFamily"=>Device(c,x=>x.Qualcomm?.AdrenoFamily),"capability.deviceType"=>Capability(c,x=>x.DeviceType),"capability.architecture"=>Capability(c,x=>x.Architecture),"capability.generation"=>Capability(c,x=>x.Generation),"capability.memoryModel"=>Capability(c,x=>x.MemoryModel),"capability.capabilityTags"=>Capability(c,x=>x.CapabilityTags),"workload.workloadId"=>Workload(c,x=>x.WorkloadId),"workload.runtimeId"=>Workload(c,x=>x.RuntimeId),"workload.modelFamily"=>Workload(c,x=>x.ModelFamily),"workload.modelPackageId"=>Workload(c,x=>x.ModelPackageId),"workload.modelClass"=>Workload(c,x=>x.ModelClass),"workload.quantization"=>Workload(c,x=>x.Quantization),"workload.estimatedWeightsBytes"=>Workload(c,x=>x.EstimatedWeightsBytes),"workload.estimatedCacheBytes"=>Workload(c,x=>x.EstimatedCacheBytes),"workload.contextTokens"=>Workload(c,x=>x.ContextTokens),"workload.batchSize"=>Workload(c,x=>x.BatchSize),"workload.requiredFeatures"=>Workload(c,x=>x.RequiredFeatures),"workload.preferredFeatures"=>Workload(c,x=>x.PreferredFeatures),"workload.tensorTypes"=>Workload(c,x=>x.TensorTypes),"workload.latencyClass"=>Workload(c,x=>x.LatencyClass),_=>DictionaryPath(c,path)};}
private static PathAccessResult Found(object? value)=>new(true,value,null);
private static PathAccessResult Device(ResolutionContext c,Func<ComputeDeviceSnapshot,object?> get)=>c.CurrentDevice is null?new(false,null,"MissingValue"):Found(get(c.CurrentDevice));
private static PathAccessResult Capability(ResolutionContext c,Func<HardwareFacts,object?> get)=>c.MatchedCapability is null?new(false,null,"MissingValue"):Found(get(c.MatchedCapability));
private static PathAccessResult Workload(ResolutionContext c,Func<WorkloadProfile,object?> get)=>c.Workload is null?new(false,null,"MissingValue"):Found(get(c.Workload));
/// <summary>
/// Only the runtime, package, health and policy roots are walked, so an unlisted host, device,
/// capability or workload path ends here as UnknownPath. Each later segment indexes a nested
/// IReadOnlyDictionary: 'policy.limits.maxBatch' reads Policy['limits']['maxBatch']. A null root, a
/// missing key, or a non-dictionary value before the last segment gives UnknownPath. The final
/// value may be of any type.
/// </summary>
private static PathAccessResult DictionaryPath(ResolutionContext c,string path){var parts=path.Split('.',2);var root=parts[0] switch{"runtime"=>c.Runtime,"package"=>c.Package,"health"=>c.Health,"policy"=>c.Policy,_=>null};if(root is null)return new(false,null,"UnknownPath");object? value=root;foreach(var part in parts[1].Split('.')){if(value is not IReadOnlyDictionary<string,object?> map||!map.TryGetValue(part,out value))return new(false,null,"UnknownPath");}return Found(value);}
}
