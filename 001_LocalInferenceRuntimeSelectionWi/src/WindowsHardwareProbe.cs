/*
 * Builds a hardware snapshot of a Windows machine: host memory, processor and instruction-set
 * extensions from WMI and runtime intrinsics, then one compute-device entry per graphics adapter.
 * Adapters come from DXGI enumeration, and each is matched to a WMI video controller record for
 * vendor name and driver version. If DXGI fails with a COM, DLL-loading or type-initialization
 * error, the WMI records are used alone. Each adapter goes to the first vendor fact provider that
 * claims it, and the returned facts are merged into its device entry with JSON evidence of how it
 * was identified and classified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using Vortice.DXGI;
namespace LocalInference.RuntimeSelection.Windows;
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareProbe:IHardwareProbe{
 /// <summary>
 /// Order matters: CaptureAsync takes the first provider whose CanHandle accepts an adapter, so
 /// earlier providers win any overlap.
 /// </summary>
 private readonly IReadOnlyList<IVendorHardwareFactProvider> _vendorFactProviders;
 public WindowsHardwareProbe(IEnumerable<IVendorHardwareFactProvider>? vendorFactProviders=null)
 {
  // Supplied providers are copied into an array once. Null selects the four built-in providers,
  // while an empty sequence leaves none, so every device then gets all-null vendor facts.
  _vendorFactProviders=vendorFactProviders?.ToArray() ?? new IVendorHardwareFactProvider[]{
   new NvidiaHardwareFactProvider(),
   new AmdHardwareFactProvider(),
   new IntelHardwareFactProvider(),
   new QualcommHardwareFactProvider()
  };
 }
 /// <summary>
 /// WMI adapters are read before DXGI so the same list can both enrich DXGI adapters and serve as
 /// the fallback. Only the three filtered exception types trigger the fallback; any other exception
 /// propagates.
 /// </summary>
 public async ValueTask<HardwareSnapshot> CaptureAsync(CancellationToken cancellationToken=default){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("WindowsHardwareProbe requires Windows.");cancellationToken.ThrowIfCancellationRequested();var host=CaptureHost();var wmi=CaptureWmiAdapters();IReadOnlyList<AdapterRecord> records;try{records=CaptureDxgiAdapters(wmi);}catch(Exception ex) when(ex is COMException or DllNotFoundException or TypeInitializationException){records=wmi.Select((x,i)=>FromWmi(x,i)).ToArray();}
// Software adapters are typed "other" and their dxgi backend is marked unavailable. Evidence
// records the software flag, the identity source and the reason behind the integrated flag.
var devices=new List<ComputeDeviceSnapshot>();foreach(var a in records){cancellationToken.ThrowIfCancellationRequested();var vendorFacts=new VendorDeviceFacts(null,null,null,null,null);var provider=_vendorFactProviders.FirstOrDefault(x=>x.CanHandle(a.Vendor,a.VendorId));if(provider is not null)vendorFacts=await provider.ProbeAsync(a.StableId,a.Vendor,a.VendorId,a.DeviceId,cancellationToken).ConfigureAwait(false);var evidence=new Dictionary<string,JsonElement>{["softwareAdapter"]=JsonSerializer.SerializeToElement(a.Software),["identitySource"]=JsonSerializer.SerializeToElement(a.IdentitySource),["classification"]=JsonSerializer.SerializeToElement(a.IntegratedEvidence)};devices.Add(new(a.StableId,a.Software?"other":"gpu",a.Vendor,a.VendorId,a.DeviceId,a.SubsystemId,a.Name,vendorFacts.Architecture,a.Integrated,a.DedicatedMemoryBytes,a.SharedMemoryBytes,a.DriverVersion,vendorFacts.Nvidia,vendorFacts.Amd,vendorFacts.Intel,vendorFacts.Qualcomm,new[]{new BackendInterfaceSnapshot("dxgi",!a.Software,null,null,evidence)}));}
// Each capture gets a fresh GUID and a UTC timestamp.
return new(1,Guid.NewGuid().ToString("D"),DateTimeOffset.UtcNow,host,devices);}

 private static IReadOnlyList<AdapterRecord> CaptureDxgiAdapters(IReadOnlyList<WmiAdapter> wmi){
  var list=new List<AdapterRecord>();
  using var factory=DXGI.CreateDXGIFactory1<IDXGIFactory1>();
  // EnumAdapters1 stops returning success past the last adapter index, which ends the loop.
  for(uint i=0;factory.EnumAdapters1(i,out var adapter).Success;i++){
   using(adapter){
    // IDs are formatted as four uppercase hex digits so they compare equal to the IDs MatchId
    // parses from PNPDeviceID.
    var d=adapter.Description1;var vendorId=d.VendorId.ToString("X4");var deviceId=d.DeviceId.ToString("X4");
    // An exact vendor and device ID match is preferred, then a case-insensitive substring name
    // match. Two identical cards therefore both match the first such WMI entry.
    var match=wmi.FirstOrDefault(x=>x.VendorId==vendorId&&x.DeviceId==deviceId)??wmi.FirstOrDefault(x=>SimilarName(x.Name,d.Description));
    const int swFlag=2; // DXGI_ADAPTER_FLAG_SOFTWARE
    bool software=((int)d.Flags&swFlag)!=0;
    // Heuristic example: dedicated 0 with shared 8 GiB counts as integrated; dedicated 4 GiB does
    // not, whatever the shared amount.
    bool integrated=!software&&d.DedicatedVideoMemory==0&&(ulong)d.SharedSystemMemory!=0;
    // The stable ID comes from the adapter LUID; a zero subsystem ID is reported as null.
    list.Add(new AdapterRecord($"dxgi:{d.Luid}",NormalizeVendor(match?.VendorName,vendorId),vendorId,deviceId,d.SubsystemId==0?null:d.SubsystemId.ToString("X8"),d.Description,match?.DriverVersion,(long)(ulong)d.DedicatedVideoMemory,(long)(ulong)d.SharedSystemMemory,software,integrated,integrated?"integrated-heuristic-no-dedicated-memory":"unknown","dxgi+wmi"));
  }} return list;
 }
 /// <summary>
 /// A missing Name becomes "Unknown GPU"; AdapterRAM is converted to long only when present.
 /// </summary>
 private static IReadOnlyList<WmiAdapter> CaptureWmiAdapters(){var list=new List<WmiAdapter>();using var searcher=new ManagementObjectSearcher("SELECT Name,PNPDeviceID,DriverVersion,AdapterRAM,AdapterCompatibility FROM Win32_VideoController");foreach(ManagementObject mo in searcher.Get()){var pnp=mo["PNPDeviceID"] as string;list.Add(new(pnp,MatchId(pnp,"VEN"),MatchId(pnp,"DEV"),mo["Name"] as string??"Unknown GPU",mo["DriverVersion"] as string,mo["AdapterCompatibility"] as string,ToLong(mo["AdapterRAM"])));}return list;}
 /// <summary>
 /// Without a PNP ID the adapter is identified by its index. Shared memory is unknown, and the
 /// adapter is never flagged software or integrated.
 /// </summary>
 private static AdapterRecord FromWmi(WmiAdapter w,int index)=>new(w.PnpId??$"wmi:gpu:{index}",NormalizeVendor(w.VendorName,w.VendorId),w.VendorId,w.DeviceId,null,w.Name,w.DriverVersion,w.AdapterRam,null,false,false,"unknown","wmi-fallback");
private static AdapterRecord FromWmi(WmiAdapter w)=>FromWmi(w,0);
/// <summary>
/// Total memory keeps the last row's value. Processor fields come from the first Win32_Processor
/// row only and default to "unknown".
/// </summary>
private static HostSnapshot CaptureHost(){ulong total=0;string mfr="unknown",model="unknown",family="";using(var s=new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))foreach(ManagementObject mo in s.Get())total=Convert.ToUInt64(mo["TotalPhysicalMemory"] ?? 0UL);using(var s=new ManagementObjectSearcher("SELECT Manufacturer,Name,Family FROM Win32_Processor"))foreach(ManagementObject mo in s.Get()){mfr=mo["Manufacturer"] as string??"unknown";model=mo["Name"] as string??"unknown";family=Convert.ToString(mo["Family"])??"";break;}
// Total memory is clamped to long.MaxValue, and GC available memory is reported only when
// positive. Only x86 extensions are checked, so on Arm64 the list is empty.
var extensions=new List<string>();if(System.Runtime.Intrinsics.X86.Sse2.IsSupported)extensions.Add("sse2");if(System.Runtime.Intrinsics.X86.Sse41.IsSupported)extensions.Add("sse4.1");if(System.Runtime.Intrinsics.X86.Avx.IsSupported)extensions.Add("avx");if(System.Runtime.Intrinsics.X86.Avx2.IsSupported)extensions.Add("avx2");var gc=GC.GetGCMemoryInfo();return new(new("windows",Environment.OSVersion.Version.ToString(),Environment.OSVersion.Version.Build.ToString()),ArchitectureName(RuntimeInformation.ProcessArchitecture),ArchitectureName(RuntimeInformation.OSArchitecture),(long)Math.Min(total,long.MaxValue),gc.TotalAvailableMemoryBytes>0?gc.TotalAvailableMemoryBytes:null,new(mfr,ArchitectureName(RuntimeInformation.ProcessArchitecture),family,null,model,extensions));}
private sealed record WmiAdapter(string? PnpId,string? VendorId,string? DeviceId,string Name,string? DriverVersion,string? VendorName,long? AdapterRam);
private sealed record AdapterRecord(string StableId,string Vendor,string VendorId,string DeviceId,string? SubsystemId,string Name,string? DriverVersion,long? DedicatedMemoryBytes,long? SharedMemoryBytes,bool Software,bool Integrated,string IntegratedEvidence,string IdentitySource);
/// <summary>
/// MatchId example: "PCI\VEN_10de&amp;DEV_1234" with kind "VEN" yields "10DE". Anything other than
/// four hex digits yields null. NormalizeVendor decides by vendor ID first, mapping both 1002 and
/// 1022 to amd. Otherwise it checks the name for NVIDIA, Intel, AMD, then Qualcomm.
/// </summary>
private static bool SimilarName(string a,string b)=>a!=null&&b!=null&&(a.Contains(b,StringComparison.OrdinalIgnoreCase)||b.Contains(a,StringComparison.OrdinalIgnoreCase));private static string ArchitectureName(Architecture a)=>a switch{Architecture.X64=>"x64",Architecture.X86=>"x86",Architecture.Arm64=>"arm64",Architecture.Arm=>"arm",_=>a.ToString().ToLowerInvariant()};private static string? MatchId(string? pnp,string kind)=>pnp==null?null:Regex.Match(pnp,$"{kind}_([0-9A-Fa-f]{{4}})",RegexOptions.CultureInvariant).Groups[1].Value.ToUpperInvariant() is {Length:4} x?x:null;private static long? ToLong(object? x)=>x==null?null:Convert.ToInt64(x);private static string NormalizeVendor(string? name,string? id)=>id switch{"10DE"=>"nvidia","1002" or "1022"=>"amd","8086"=>"intel","17CB"=>"qualcomm",_=>name?.Contains("NVIDIA",StringComparison.OrdinalIgnoreCase)==true?"nvidia":name?.Contains("Intel",StringComparison.OrdinalIgnoreCase)==true?"intel":name?.Contains("AMD",StringComparison.OrdinalIgnoreCase)==true?"amd":name?.Contains("Qualcomm",StringComparison.OrdinalIgnoreCase)==true?"qualcomm":"unknown"};}
