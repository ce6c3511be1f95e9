/*
 * Supplies AMD device facts by looking up a PCI device id in a caller-supplied table, without
 * querying the hardware. A missing table or an unknown id yields facts whose fields are all null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LocalInference.RuntimeSelection.Windows;

public sealed record AmdPciFacts(string Architecture, string GfxTarget);

public sealed class AmdHardwareFactProvider : IVendorHardwareFactProvider
{
    private readonly IReadOnlyDictionary<string, AmdPciFacts> _mappings;

    public AmdHardwareFactProvider(IReadOnlyDictionary<string, AmdPciFacts>? verifiedPciMappings = null)
    {
        // Without a table every probe misses. The fallback dictionary ignores case, while a
        // supplied table keeps whatever comparer it was built with.
        _mappings = verifiedPciMappings ?? new Dictionary<string, AmdPciFacts>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The vendor name or either of the two PCI vendor ids is enough to claim a device.
    /// </summary>
    public bool CanHandle(string vendor, string vendorId) =>
        vendor.Equals("amd", StringComparison.OrdinalIgnoreCase) || vendorId is "1002" or "1022";

    public ValueTask<VendorDeviceFacts> ProbeAsync(
        string deviceId,
        string vendor,
        string vendorId,
        string? pciDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Only a non-null id found in the table fills the architecture and the AMD-specific slot.
        return pciDeviceId != null && _mappings.TryGetValue(pciDeviceId, out var facts)
            ? ValueTask.FromResult(new VendorDeviceFacts(facts.Architecture, null, new AmdDeviceFacts(facts.GfxTarget), null, null))
            : ValueTask.FromResult(new VendorDeviceFacts(null, null, null, null, null));
    }
}
