/*
 * Immutable records carrying vendor-specific device facts, runtime installation state and package
 * availability; every member defaults to null except the boolean flags.
 */
using System.Text.Json.Serialization;
namespace LocalInference.RuntimeSelection;
public sealed record VendorDeviceFacts(
    string? Architecture = null,
    NvidiaDeviceFacts? Nvidia = null,
    AmdDeviceFacts? Amd = null,
    IntelDeviceFacts? Intel = null,
    QualcommDeviceFacts? Qualcomm = null);

public sealed record RuntimeInventoryState(bool Installed, string? Version = null);

public sealed record PackageAvailability(bool Available, string? Version = null);
