/*
 * Matches a hardware snapshot against a capability registry. Entries of kind cpu or host are
 * tested against the host alone, and every other entry is tested against each device in turn. An
 * entry matches when any of its clauses has all predicates true, and it scores that clause's
 * specificity, taking the highest if several match. For each device, the top-specificity entries
 * become the selection unless they disagree on vendor, device type or architecture, in which case
 * an ambiguity diagnostic is recorded instead.
 */
using System.Globalization;
using System.Text.Json;

namespace LocalInference.RuntimeSelection;

public sealed partial class HardwareCapabilityMatcher : IHardwareCapabilityMatcher
{
    public HardwareCapabilityMatchResult Match(HardwareSnapshot snapshot, HardwareCapabilityRegistryDocument registry)
    {
        if (snapshot.SchemaVersion != 1) throw new UnsupportedSchemaVersionException(snapshot.SchemaVersion);
        if (registry.SchemaVersion != 1) throw new UnsupportedSchemaVersionException(registry.SchemaVersion);
        var diagnostics = new List<HardwareMatchDiagnostic>();
        // Host entries get no device, so any predicate on a device.* field reads null and fails.
        // These results are neither sorted nor checked for ambiguity.
        var hostMatches = registry.Entries.Where(e => e.DeviceKind is "cpu" or "host").Select(e => MatchEntry(snapshot.Host, null!, e)).Where(x => x is not null).Cast<CapabilityMatch>().ToArray();
        var deviceMatches = new List<DeviceCapabilityMatch>();
        foreach (var device in snapshot.Devices)
        {
            // Sorting by specificity and then by ordinal Id makes the pick among equal peers
            // deterministic: with two peers at specificity 3, Id "a" wins over "b".
            var matches = registry.Entries.Where(e => e.DeviceKind is not "cpu" and not "host").Select(e => MatchEntry(snapshot.Host, device, e)).Where(x => x is not null).Cast<CapabilityMatch>().OrderByDescending(x => x.Specificity).ThenBy(x => x.Entry.Id, StringComparer.Ordinal).ToArray();
            // A device with no matching entry still gets a result row, with no selection and not
            // flagged ambiguous.
            if (matches.Length == 0) { diagnostics.Add(new("POLICY.UNKNOWN_HARDWARE", $"No capability entry matched device '{device.DeviceId}'.", device.DeviceId, null)); deviceMatches.Add(new(device.DeviceId, null, Array.Empty<CapabilityMatch>(), false)); continue; }
            var highest = matches[0].Specificity;
            var peers = matches.Where(x => x.Specificity == highest).ToArray();
            // Only conflicts with the first peer count. Peers that agree on vendor and device type
            // case-insensitively, with architecture equal or unset on either side, are treated as
            // interchangeable.
            var ambiguous = peers.Length > 1 && peers.Skip(1).Any(x => Incompatible(peers[0].Entry, x.Entry));
            if (ambiguous) diagnostics.Add(new("HARDWARE.AMBIGUOUS_MATCH", $"Equal-specificity capability entries conflict for device '{device.DeviceId}'.", device.DeviceId, peers.Select(x => x.Entry.Id).ToArray()));
            // When the match is ambiguous nothing is selected, but the full sorted match list is
            // still kept.
            deviceMatches.Add(new(device.DeviceId, ambiguous ? null : peers[0], matches, ambiguous));
        }
        return new(registry.RegistryId, registry.DataVersion, hostMatches, deviceMatches, diagnostics);
    }
    private static CapabilityMatch? MatchEntry(HostSnapshot host, ComputeDeviceSnapshot? device, HardwareCapabilityEntry entry)
    {
        // A clause with an empty predicate list matches vacuously. Entry specificity is the
        // maximum over matching clauses only.
        var clauses = entry.Match.Where(c => c.All.All(p => Predicate(host, device, p))).ToArray();
        return clauses.Length == 0 ? null : new(entry, clauses.Max(c => c.Specificity));
    }
    private static bool Incompatible(HardwareCapabilityEntry a, HardwareCapabilityEntry b) => !string.Equals(a.Vendor, b.Vendor, StringComparison.OrdinalIgnoreCase) || !string.Equals(a.Facts.DeviceType, b.Facts.DeviceType, StringComparison.OrdinalIgnoreCase) || (a.Facts.Architecture is not null && b.Facts.Architecture is not null && !string.Equals(a.Facts.Architecture, b.Facts.Architecture, StringComparison.OrdinalIgnoreCase));
    private static bool TryValue(HostSnapshot h, ComputeDeviceSnapshot? d, string path, out object? value)
    {
        value = path switch
        {
            "host.processArchitecture" => h.ProcessArchitecture,
            "host.osArchitecture" => h.OsArchitecture,
            "host.physicalMemoryBytes" => h.PhysicalMemoryBytes,
            "host.os.family" => h.Os.Family,
            "host.cpu.vendor" => h.Cpu.Vendor,
            "host.cpu.architecture" => h.Cpu.Architecture,
            "device.deviceId" => d?.DeviceId,
            "device.kind" => d?.Kind,
            "device.vendor" => d?.Vendor,
            "device.vendorId" => d?.VendorId,
            "device.pciDeviceId" => d?.PciDeviceId,
            "device.subsystemId" => d?.SubsystemId,
            "device.name" => d?.Name,
            "device.architecture" => d?.Architecture,
            "device.integrated" => d?.Integrated,
            "device.dedicatedMemoryBytes" => d?.DedicatedMemoryBytes,
            "device.sharedMemoryBytes" => d?.SharedMemoryBytes,
            "device.driverVersion" => d?.DriverVersion,
            "device.nvidia.computeCapability" => d?.Nvidia?.ComputeCapability,
            "device.amd.gfxTarget" => d?.Amd?.GfxTarget,
            "device.intel.executionUnits" => d?.Intel?.ExecutionUnits,
            "device.qualcomm.adrenoFamily" => d?.Qualcomm?.AdrenoFamily,
            _ => Missing.Value
        };
        // Unknown paths and null values both count as absent, so "exists" and even "notEquals"
        // fail for them.
        return value != Missing.Value && value is not null;
    }
    private sealed class Missing { public static readonly Missing Value = new(); }
    /// <summary>
    /// An absent fact never matches, whatever the operator; "in" lists compare item by item with Equal.
    /// </summary>
    private static bool Predicate(HostSnapshot host, ComputeDeviceSnapshot? device, HardwareMatchPredicate predicate)
    {
        if (!TryValue(host, device, predicate.Field, out var actual)) return false;
        // Arrays and objects become null here. The in and notIn operators read the array directly
        // instead, so their Value must be a JSON array.
        var expected = Scalar(predicate.Value);
        return predicate.Op switch
        {
            "equals" => Equal(actual, expected),
            "notEquals" => !Equal(actual, expected),
            "in" => predicate.Value.EnumerateArray().Any(x => Equal(actual, Scalar(x))),
            "notIn" => !predicate.Value.EnumerateArray().Any(x => Equal(actual, Scalar(x))),
            "startsWith" => Text(actual).StartsWith(Text(expected), StringComparison.OrdinalIgnoreCase),
            "contains" => Text(actual).Contains(Text(expected), StringComparison.OrdinalIgnoreCase),
            "gt" => Number(actual) > Number(expected),
            "gte" => Number(actual) >= Number(expected),
            "lt" => Number(actual) < Number(expected),
            "lte" => Number(actual) <= Number(expected),
            "exists" => true,
            _ => false
        };
    }
    private static object? Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
    /// <summary>
    /// Null becomes an empty string, so startsWith with a JSON null expected value matches
    /// anything.
    /// </summary>
    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// Two numbers compare as doubles, so int 8 equals JSON 8.0. Otherwise both sides become
    /// invariant strings compared case-insensitively, so bool true equals "TRUE" and 8 equals "8".
    /// </summary>
    private static bool Equal(object? a, object? b) => a is null || b is null ? a is null && b is null : Numeric(a) && Numeric(b) ? Number(a) == Number(b) : string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    private static bool Numeric(object x) => x is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
    private static double Number(object? x) => x is null || !Numeric(x) ? throw new InvalidCastException() : Convert.ToDouble(x, CultureInfo.InvariantCulture);
}
