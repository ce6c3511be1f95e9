/*
 * Supplies Qualcomm device facts by looking up a PCI device id in a caller-supplied table, without
 * querying the hardware. A missing table or an unknown id yields facts whose fields are all null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LocalInference.RuntimeSelection.Windows;

public sealed record QualcommPciFacts(string Architecture, string? AdrenoFamily);

public sealed class QualcommHardwareFactProvider : IVendorHardwareFactProvider
{
    private readonly IReadOnlyDictionary<string, QualcommPciFacts> _mappings;

    public QualcommHardwareFactProvider(IReadOnlyDictionary<string, QualcommPciFacts>? verifiedPciMappings = null)
    {
        // Without a table every probe misses. The fallback dictionary ignores case, while a
        // supplied table keeps its own comparer.
        _mappings = verifiedPciMappings ?? new Dictionary<string, QualcommPciFacts>(StringComparer.OrdinalIgnoreCase);
    }

    public bool CanHandle(string vendor, string vendorId) =>
        vendor.Equals("qualcomm", StringComparison.OrdinalIgnoreCase) || vendorId == "17CB";

    public ValueTask<VendorDeviceFacts> ProbeAsync(
        string deviceId,
        string vendor,
        string vendorId,
        string? pciDeviceId,
        CancellationToken cancellationToken = default)
    {
        // A hit fills the architecture and the Qualcomm slot, whose Adreno family may be null.
        return pciDeviceId != null && _mappings.TryGetValue(pciDeviceId, out var facts)
            ? ValueTask.FromResult(new VendorDeviceFacts(facts.Architecture, null, null, null, new QualcommDeviceFacts(facts.AdrenoFamily)))
            : ValueTask.FromResult(new VendorDeviceFacts(null, null, null, null, null));
    }
}
