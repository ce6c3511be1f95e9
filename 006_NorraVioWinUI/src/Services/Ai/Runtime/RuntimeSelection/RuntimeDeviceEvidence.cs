/*
 * Matches each GPU reported by the inference runtime to one device in a hardware snapshot.
 * ReconcileOne tries identity signals from strongest to weakest: instance id, stable id, LUID, PCI
 * location, PCI vendor/device/subsystem, vendor/device plus memory, and finally the normalized
 * name. The first step that finds a single device decides the result. A step that finds several
 * devices returns Ambiguous at once instead of falling through to weaker evidence. Result and
 * Ambiguous build the returned records, and Equal enforces that blank identifiers never match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LocalInference.RuntimeSelection;
namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;
public sealed record RuntimeDeviceEvidence(string RuntimeDeviceId,string RuntimeBackend,string RuntimeDeviceName,string? SnapshotDeviceId,RuntimeDeviceMappingConfidence Confidence,string EvidenceCode,string? Warning=null);
public sealed record LlamaRuntimeDeviceEvidence(string DeviceId,string Backend,string DisplayName,string Vendor="",long MemoryMiB=0,string? StableId=null,string? Luid=null,
 string? PciVendorId=null,string? PciDeviceId=null,string? SubsystemId=null,string? PciLocation=null,string? VendorUuid=null,string? DeviceInstanceId=null);
public sealed class RuntimeDeviceIdentityReconciler
{
 /// <summary>
 /// Each runtime device is reconciled on its own, so two runtime devices may map to the same
 /// snapshot device.
 /// </summary>
 public IReadOnlyList<RuntimeDeviceEvidence> Reconcile(HardwareSnapshot snapshot,IReadOnlyList<LlamaRuntimeDeviceEvidence> runtimeDevices)=>runtimeDevices.Select(runtime=>ReconcileOne(snapshot,runtime)).ToArray();
 public RuntimeDeviceEvidence ReconcileOne(HardwareSnapshot snapshot,LlamaRuntimeDeviceEvidence runtime)
 {
  // No match falls through to weaker evidence, but duplicate matches end the search as Ambiguous.
  if(!string.IsNullOrWhiteSpace(runtime.DeviceInstanceId)){var exact=snapshot.Devices.Where(x=>string.Equals(x.DeviceId,runtime.DeviceInstanceId,StringComparison.OrdinalIgnoreCase)).ToArray();if(exact.Length==1)return Result(runtime,exact[0],RuntimeDeviceMappingConfidence.Exact,"STABLE_COMMON_HARDWARE_ID");if(exact.Length>1)return Ambiguous(runtime,"DUPLICATE_STABLE_HARDWARE_ID");}
  // Takes the first equal device id without counting matches.
  if(!string.IsNullOrWhiteSpace(runtime.StableId)){var found=snapshot.Devices.FirstOrDefault(x=>string.Equals(x.DeviceId,runtime.StableId,StringComparison.OrdinalIgnoreCase));if(found!=null)return Result(runtime,found,RuntimeDeviceMappingConfidence.Exact,"EXACT_STABLE_ID");}
  // The LUID only has to appear somewhere inside the snapshot device id, so several devices can
  // contain it.
  if(!string.IsNullOrWhiteSpace(runtime.Luid)){var l=snapshot.Devices.Where(x=>x.DeviceId.Contains(runtime.Luid!,StringComparison.OrdinalIgnoreCase)).ToArray();if(l.Length==1)return Result(runtime,l[0],RuntimeDeviceMappingConfidence.Exact,"EXACT_LUID");if(l.Length>1)return Ambiguous(runtime,"AMBIGUOUS_LUID");}
  if(!string.IsNullOrWhiteSpace(runtime.PciLocation)){var l=snapshot.Devices.Where(x=>x.DeviceId.Contains(runtime.PciLocation!,StringComparison.OrdinalIgnoreCase)).ToArray();if(l.Length==1)return Result(runtime,l[0],RuntimeDeviceMappingConfidence.Exact,"PCI_LOCATION_MATCH");if(l.Length>1)return Ambiguous(runtime,"DUPLICATE_PCI_LOCATION");}
  // Equal rejects blank values, so a missing vendor or device id yields no matches. A null
  // SubsystemId skips the subsystem check, while an empty one matches nothing.
  var pci=snapshot.Devices.Where(x=>Equal(x.VendorId,runtime.PciVendorId)&&Equal(x.PciDeviceId,runtime.PciDeviceId)&&(runtime.SubsystemId==null||Equal(x.SubsystemId,runtime.SubsystemId))).ToArray();
  if(!string.IsNullOrWhiteSpace(runtime.PciDeviceId)){if(pci.Length==1)return Result(runtime,pci[0],runtime.SubsystemId==null?RuntimeDeviceMappingConfidence.High:RuntimeDeviceMappingConfidence.Exact,runtime.SubsystemId==null?"PCI_VENDOR_DEVICE":"PCI_VENDOR_DEVICE_SUBSYSTEM");if(pci.Length>1)return Ambiguous(runtime,"AMBIGUOUS_PCI_IDENTITY");}
  // If reached with a null SubsystemId, pci was already empty and this set is empty too, so it
  // only helps when a subsystem was given but failed to match. Memory is compared in MiB:
  // 8589934592 bytes is 8192 MiB, and a runtime value of 8000 differs by 192, which is under 1024,
  // so it matches.
  var vend=snapshot.Devices.Where(x=>Equal(x.VendorId,runtime.PciVendorId)&&Equal(x.PciDeviceId,runtime.PciDeviceId)&&runtime.MemoryMiB>0&&x.DedicatedMemoryBytes.HasValue&&Math.Abs(x.DedicatedMemoryBytes!.Value/1048576d-runtime.MemoryMiB)<1024).ToArray();
  if(vend.Length==1)return Result(runtime,vend[0],RuntimeDeviceMappingConfidence.High,"VENDOR_DEVICE_MEMORY_MATCH");if(vend.Length>1)return Ambiguous(runtime,"DUPLICATE_VENDOR_DEVICE_MEMORY");
  // For example, "GeForce RTX-4090 " normalizes to "GEFORCERTX4090".
  var name=Normalize(runtime.DisplayName);
  // The vendor filter applies only when the runtime reports a vendor. The memory filter applies
  // only when both sides report memory.
  var names=snapshot.Devices.Where(x=>Normalize(x.Name)==name&&(string.IsNullOrWhiteSpace(runtime.Vendor)||string.Equals(x.Vendor,runtime.Vendor,StringComparison.OrdinalIgnoreCase))&&(runtime.MemoryMiB<=0||!x.DedicatedMemoryBytes.HasValue||Math.Abs(x.DedicatedMemoryBytes.Value/1048576d-runtime.MemoryMiB)<1024)).ToArray();
  if(names.Length==1)return Result(runtime,names[0],RuntimeDeviceMappingConfidence.Probable,"UNIQUE_NORMALIZED_NAME");if(names.Length>1)return Ambiguous(runtime,"DUPLICATE_DEVICE_AMBIGUITY");
  return new RuntimeDeviceEvidence(runtime.DeviceId,runtime.Backend,runtime.DisplayName,null,RuntimeDeviceMappingConfidence.Unmatched,"MISSING_RUNTIME_IDENTITY","No non-index identity evidence matched.");
 }
 private static RuntimeDeviceEvidence Result(LlamaRuntimeDeviceEvidence r,ComputeDeviceSnapshot d,RuntimeDeviceMappingConfidence c,string evidence)=>new(r.DeviceId,r.Backend,r.DisplayName,d.DeviceId,c,evidence,null);
 private static RuntimeDeviceEvidence Ambiguous(LlamaRuntimeDeviceEvidence r,string code)=>new(r.DeviceId,r.Backend,r.DisplayName,null,RuntimeDeviceMappingConfidence.Ambiguous,code,"Multiple physical devices matched; no guess was made.");
 /// <summary>
 /// Two blank values are also unequal, so missing data never counts as agreement.
 /// </summary>
 private static bool Equal(string? left,string? right)=>!string.IsNullOrWhiteSpace(left)&&!string.IsNullOrWhiteSpace(right)&&string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
 public static string Normalize(string value)=>new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
