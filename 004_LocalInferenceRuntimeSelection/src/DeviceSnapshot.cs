using System.Collections.Generic;
using System.Text.Json;

namespace LocalInference.RuntimeSelection;

/// <summary>Immutable, fact-shaped snapshot of a Backend Interface as the host sees it right now.</summary>
public sealed record BackendInterfaceSnapshot(
    string Id,
    bool Available,
    string? Version = null,
    string? DeviceHandle = null,
    IReadOnlyDictionary<string, JsonElement>? Details = null);

/// <summary>NVIDIA-specific Compute Device facts.</summary>
public sealed record NvidiaDeviceFacts(double? ComputeCapability);

/// <summary>AMD-specific Compute Device facts.</summary>
public sealed record AmdDeviceFacts(string? GfxTarget);

/// <summary>Intel-specific Compute Device facts.</summary>
public sealed record IntelDeviceFacts(int? ExecutionUnits);

/// <summary>Qualcomm-specific Compute Device facts.</summary>
public sealed record QualcommDeviceFacts(string? AdrenoFamily);

/// <summary>Immutable, fact-shaped snapshot of a Compute Device as the host sees it right now. Vendor-specific extensions live in the matching nested object.</summary>
public sealed record ComputeDeviceSnapshot(
    string DeviceId,
    string Kind,
    string Vendor,
    string VendorId,
    string PciDeviceId,
    string SubsystemId,
    string Name,
    string Architecture,
    bool Integrated,
    long? DedicatedMemoryBytes,
    long? SharedMemoryBytes,
    string DriverVersion,
    NvidiaDeviceFacts? Nvidia = null,
    AmdDeviceFacts? Amd = null,
    IntelDeviceFacts? Intel = null,
    QualcommDeviceFacts? Qualcomm = null,
    IReadOnlyList<BackendInterfaceSnapshot>? Interfaces = null);
