/*
 * Builds a snapshot of a Windows machine's hardware: host memory, CPU identity and instruction-set
 * support, plus one device entry per graphics adapter. CaptureAsync reads host facts and the WMI
 * video-controller list first. It then enumerates adapters through DXGI and pairs each one with a
 * WMI entry to get its PNP ID and driver version. If DXGI fails to load or initialise, the WMI
 * list alone becomes the adapter list. Each adapter is then passed to the first vendor fact
 * provider that accepts it, and the result goes into a device snapshot with a single dxgi backend
 * entry.
 */
using System.Runtime.InteropServices;
using System.Management;
using System.Text.Json;
using Microsoft.Win32;
using Vortice.DXGI;
using LocalInference.RuntimeSelection;
using LocalInference.RuntimeSelection.Windows;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class TaiWindowsHardwareProbe : IHardwareProbe
{
    /// <summary>
    /// Order matters, because only the first provider whose CanHandle returns true is asked to
    /// probe an adapter.
    /// </summary>
    private readonly IReadOnlyList<IVendorHardwareFactProvider> _vendorFactProviders;

    public TaiWindowsHardwareProbe(IEnumerable<IVendorHardwareFactProvider>? vendorFactProviders = null) =>
        _vendorFactProviders = ResolveVendorFactProviders(vendorFactProviders);

    /// <summary>
    /// A null sequence and an empty sequence both fall back to the four built-in providers, so
    /// callers cannot turn vendor probing off by passing an empty list.
    /// </summary>
    public static IReadOnlyList<IVendorHardwareFactProvider> ResolveVendorFactProviders(
        IEnumerable<IVendorHardwareFactProvider>? providers)
    {
        var configured = providers?.ToArray();
        return configured is { Length: > 0 }
            ? configured
            :
        [
            new NvidiaHardwareFactProvider(),
            new AmdHardwareFactProvider(),
            new IntelHardwareFactProvider(),
            new QualcommHardwareFactProvider(),
        ];
    }

    public async ValueTask<HardwareSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("TaiWindowsHardwareProbe requires Windows.");
        cancellationToken.ThrowIfCancellationRequested();
        var host = CaptureHost();
        // WMI is read before DXGI because both the DXGI matching and the fallback path need this
        // list. Errors from WMI are not caught here and reach the caller.
        var wmi = CaptureWmiAdapters();
        IReadOnlyList<AdapterRecord> records;
        try
        {
            records = CaptureDxgiAdapters(wmi);
        }
        // DXGI may be unavailable; degrade to WMI facts rather than destabilizing startup hardware detection.
        catch (Exception exception) when (exception is COMException or DllNotFoundException or TypeInitializationException)
        {
            // Fallback records keep the WMI order. A controller without a PNP ID gets its position
            // as its ID, so the third one becomes "wmi:gpu:2". Shared memory is null and
            // integrated is false.
            records = wmi.Select((x, i) => FromWmi(x, i)).ToArray();
        }
        var devices = new List<ComputeDeviceSnapshot>();
        foreach (var adapter in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Adapters that no provider accepts keep these default facts, so every vendor-specific
            // field stays at whatever they hold.
            var specific = new VendorDeviceFacts(null);
            var capableProvider = _vendorFactProviders.FirstOrDefault(x => x.CanHandle(adapter.Vendor, adapter.VendorId));
            if (capableProvider is not null)
                specific = await capableProvider.ProbeAsync(
                    adapter.StableId, adapter.Vendor, adapter.VendorId, adapter.DeviceId, cancellationToken)
                    .ConfigureAwait(false);
            // Records where the adapter's identity came from and how the integrated flag was
            // decided, next to the software flag.
            var identity = new Dictionary<string, JsonElement>
            {
                ["softwareAdapter"] = JsonSerializer.SerializeToElement(adapter.Software),
                ["identitySource"] = JsonSerializer.SerializeToElement(adapter.IdentitySource),
                ["classification"] = JsonSerializer.SerializeToElement(adapter.IntegratedEvidence),
            };
            // Software adapters are reported as "other" rather than "gpu", and their dxgi backend
            // flag is the inverse of Software, so it is false for them.
            devices.Add(new ComputeDeviceSnapshot(adapter.StableId, adapter.Software ? "other" : "gpu", adapter.Vendor,
                adapter.VendorId, adapter.DeviceId, adapter.SubsystemId, adapter.Name, specific.Architecture,
                adapter.Integrated, adapter.DedicatedMemoryBytes, adapter.SharedMemoryBytes, adapter.DriverVersion,
                specific.Nvidia, specific.Amd, specific.Intel, specific.Qualcomm,
                new[] { new BackendInterfaceSnapshot("dxgi", !adapter.Software, null, null, identity) }));
        }
        return new HardwareSnapshot(1, Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow, host, devices);
    }

    /// <summary>
    /// The checked cast throws OverflowException for any count above long.MaxValue, for example
    /// 2^63 bytes, instead of wrapping to a negative size.
    /// </summary>
    public static long ConvertDxgiMemoryBytes(ulong bytes) => checked((long)bytes);
    public static long ConvertPhysicalMemoryBytes(ulong bytes) => checked((long)bytes);

    // DXGI's SDK type uses native pointer width; reject impossible 64-bit to signed-long conversions.
    public static long ConvertDxgiMemoryBytes(SharpGen.Runtime.PointerUSize bytes) => ConvertDxgiMemoryBytes((ulong)bytes);

    private static IReadOnlyList<AdapterRecord> CaptureDxgiAdapters(IReadOnlyList<WmiAdapter> wmi)
    {
        var records = new List<AdapterRecord>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Enumeration stops at the first index where EnumAdapters1 does not succeed. Each adapter
        // is disposed at the end of its own iteration.
        for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
        {
            using (adapter)
            {
            var d = adapter.Description1;
            // "X4" gives four uppercase hex digits, the same form MatchId returns, so the string
            // comparisons below can line up.
            var vendorId = d.VendorId.ToString("X4"); var deviceId = d.DeviceId.ToString("X4");
            // A match on vendor and device ID comes first, with name containment as the fallback.
            // Two identical adapters both take the first WMI entry with those IDs, so they share
            // its PNP ID.
            var matched = wmi.FirstOrDefault(x => x.VendorId == vendorId && x.DeviceId == deviceId)
                          ?? wmi.FirstOrDefault(x => SimilarName(x.Name, d.Description));
            var software = (d.Flags & AdapterFlags.Software) != 0;
            var dedicated = ConvertDxgiMemoryBytes(d.DedicatedVideoMemory);
            var shared = ConvertDxgiMemoryBytes(d.SharedSystemMemory);
            // An adapter is marked integrated only when it is hardware, has zero dedicated memory
            // and has some shared memory. Everything else is recorded with evidence "unknown".
            var integratedHeuristic = !software && dedicated == 0 && shared > 0;
            records.Add(new AdapterRecord(
                matched?.PnpId ?? $"dxgi:{d.Luid}",
                NormalizeVendor(matched?.VendorName, vendorId), vendorId, deviceId,
                d.SubsystemId == 0 ? null : d.SubsystemId.ToString("X8"), d.Description, matched?.DriverVersion,
                dedicated, shared, software, integratedHeuristic,
                integratedHeuristic ? "integrated-heuristic-no-dedicated-memory" : "unknown",
                "dxgi+wmi"));
            }
        }
        return records;
    }

    // WMI owns identity facts that DXGI does not expose (PNP IDs, driver strings, AdapterRAM).
    private static IReadOnlyList<WmiAdapter> CaptureWmiAdapters()
    {
        var results = new List<WmiAdapter>();
        using var searcher = new ManagementObjectSearcher("SELECT Name,PNPDeviceID,DriverVersion,AdapterRAM,AdapterCompatibility FROM Win32_VideoController");
        foreach (ManagementObject o in searcher.Get())
        {
            // PNP IDs carry the vendor and device codes as VEN_xxxx and DEV_xxxx, which MatchId
            // extracts.
            var pnp = o["PNPDeviceID"] as string;
            results.Add(new WmiAdapter(pnp, MatchId(pnp, "VEN"), MatchId(pnp, "DEV"), o["Name"] as string ?? "Unknown GPU",
                o["DriverVersion"] as string, o["AdapterCompatibility"] as string, ToLong(o["AdapterRAM"])));
        }
        return results;
    }
    private static AdapterRecord FromWmi(WmiAdapter adapter, int index) => new(adapter.PnpId ?? $"wmi:gpu:{index}", NormalizeVendor(adapter.VendorName, adapter.VendorId),
        adapter.VendorId, adapter.DeviceId, null, adapter.Name, adapter.DriverVersion, adapter.AdapterRam, null, false, false, "unknown", "wmi-fallback");

    private static HostSnapshot CaptureHost()
    {
        ulong physical = 0;
        var cpuVendor = "unknown";
        var cpuModel = "unknown";
        var cpuStepping = string.Empty;
        // If several rows come back, the last one wins. With no rows, physical memory stays 0.
        using (var cs = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
            foreach (ManagementObject o in cs.Get())
                physical = Convert.ToUInt64(o["TotalPhysicalMemory"] ?? 0UL);

        // Only the first processor row is read, because of the break below. Its Family value is
        // what fills cpuStepping.
        using (var cpu = new ManagementObjectSearcher("SELECT Manufacturer,Name,Family FROM Win32_Processor"))
            foreach (ManagementObject o in cpu.Get())
            {
                cpuVendor = o["Manufacturer"] as string ?? "unknown";
                cpuModel = o["Name"] as string ?? "unknown";
                cpuStepping = Convert.ToString(o["Family"]) ?? string.Empty;
                break;
            }

        var cpuFeatures = new List<string>();
        // These flags describe what the running .NET process reports. On an Arm64 process all four
        // are false, so the list is empty.
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported) cpuFeatures.Add("sse2");
        if (System.Runtime.Intrinsics.X86.Sse41.IsSupported) cpuFeatures.Add("sse4.1");
        if (System.Runtime.Intrinsics.X86.Avx.IsSupported) cpuFeatures.Add("avx");
        if (System.Runtime.Intrinsics.X86.Avx2.IsSupported) cpuFeatures.Add("avx2");

        var gcMemoryInfo = GC.GetGCMemoryInfo();
        // A value of zero or less is passed on as null rather than as a size.
        var totalAvailable = gcMemoryInfo.TotalAvailableMemoryBytes;
        var os = new OsSnapshot("windows", Environment.OSVersion.Version.ToString(), Environment.OSVersion.Version.Build.ToString());
        var process = ArchitectureName(RuntimeInformation.ProcessArchitecture);
        var osArch = ArchitectureName(RuntimeInformation.OSArchitecture);
        var physicalMemory = ConvertPhysicalMemoryBytes(physical);
        // The CPU architecture comes from the process architecture, not from the OS. Under
        // emulation, for example an x64 process on Arm64, the two differ.
        return new HostSnapshot(os, process, osArch, physicalMemory, totalAvailable > 0 ? totalAvailable : null,
            new CpuSnapshot(cpuVendor, ArchitectureName(RuntimeInformation.ProcessArchitecture), cpuStepping, null,
                cpuModel, cpuFeatures));
    }

    /// <summary>
    /// Containment runs in both directions and ignores case. A null on either side never matches,
    /// but an empty name is contained in every string, so it matches any description.
    /// </summary>
    private static bool SimilarName(string? left, string? right) =>
        left is not null && right is not null &&
        (left.Contains(right, StringComparison.OrdinalIgnoreCase) ||
         right.Contains(left, StringComparison.OrdinalIgnoreCase));

    private static string ArchitectureName(Architecture architecture) => architecture switch
    {
        Architecture.X64 => "x64", Architecture.X86 => "x86", Architecture.Arm64 => "arm64",
        Architecture.Arm => "arm", _ => architecture.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Takes the first "VEN_" or "DEV_" followed by four hex digits and returns them in uppercase.
    /// With no match the group is empty, so the result is null.
    /// </summary>
    private static string? MatchId(string? pnp, string kind)
    {
        if (pnp is null)
            return null;
        var m = System.Text.RegularExpressions.Regex.Match(pnp, kind + "_([0-9A-Fa-f]{4})",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var value = m.Groups[1].Value.ToUpperInvariant();
        return value.Length == 4 ? value : null;
    }
    /// <summary>
    /// Convert.ToInt64 throws if WMI returns a value it cannot convert to a number.
    /// </summary>
    private static long? ToLong(object? value) => value is null ? null : Convert.ToInt64(value);

    /// <summary>
    /// The numeric vendor ID decides first. Only for other IDs are the names checked, in the order
    /// NVIDIA, Intel, AMD, Qualcomm, with "unknown" as the last resort.
    /// </summary>
    private static string NormalizeVendor(string? name, string? id) => id switch
    {
        "10DE" => "nvidia", "1002" or "1022" => "amd", "8086" => "intel", "17CB" => "qualcomm", _ =>
            name?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) == true ? "nvidia" :
            name?.Contains("Intel", StringComparison.OrdinalIgnoreCase) == true ? "intel" :
            name?.Contains("AMD", StringComparison.OrdinalIgnoreCase) == true ? "amd" :
            name?.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase) == true ? "qualcomm" : "unknown",
    };

    /// <summary>
    /// VendorId and DeviceId are null when the PNP ID is missing or has no matching segment.
    /// </summary>
    private sealed record WmiAdapter(string? PnpId, string? VendorId, string? DeviceId, string Name,
        string? DriverVersion, string? VendorName, long? AdapterRam);
    /// <summary>
    /// DXGI-built records fill every field. WMI fallback records leave SubsystemId and
    /// SharedMemoryBytes null.
    /// </summary>
    private sealed record AdapterRecord(string StableId, string Vendor, string VendorId, string DeviceId,
        string? SubsystemId, string Name, string? DriverVersion, long? DedicatedMemoryBytes, long? SharedMemoryBytes,
        bool Software, bool Integrated, string IntegratedEvidence, string IdentitySource);
}
