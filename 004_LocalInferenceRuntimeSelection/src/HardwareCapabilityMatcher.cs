/*
 * Immutable records hold the output of a hardware capability match: matches for the host and for
 * each device, an ambiguity flag per device, and diagnostics.
 */
namespace LocalInference.RuntimeSelection;

public sealed record HardwareMatchDiagnostic(
    string Code,
    string Message,
    string? DeviceId = null,
    IReadOnlyList<string>? CapabilityIds = null);

public sealed record CapabilityMatch(HardwareCapabilityEntry Entry, int Specificity);

public sealed record DeviceCapabilityMatch(
    string DeviceId,
    CapabilityMatch? IdentityMatch,
    IReadOnlyList<CapabilityMatch> CompatibleMatches,
    bool Ambiguous);

public sealed record HardwareCapabilityMatchResult(
    string RegistryId,
    string DataVersion,
    IReadOnlyList<CapabilityMatch> HostMatches,
    IReadOnlyList<DeviceCapabilityMatch> Devices,
    IReadOnlyList<HardwareMatchDiagnostic> Diagnostics)
{
    /// <summary>
    /// Uses case-sensitive ordinal equality, returns the first device in list order when ids
    /// repeat, and null when none match.
    /// </summary>
    public DeviceCapabilityMatch? ForDevice(string id) => Devices.FirstOrDefault(x => x.DeviceId == id);
}
