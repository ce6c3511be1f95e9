/*
 * Supplies Intel device facts by looking up a PCI device id in a caller-supplied table, without
 * querying the hardware. A missing table or an unknown id yields facts whose fields are all null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LocalInference.RuntimeSelection.Windows;

public sealed record IntelPciFacts(string Architecture, int? ExecutionUnits);

public sealed class IntelHardwareFactProvider : IVendorHardwareFactProvider
{
    private readonly IReadOnlyDictionary<string, IntelPciFacts> _mappings;

    public IntelHardwareFactProvider(IReadOnlyDictionary<string, IntelPciFacts>? verifiedPciMappings = null)
    {
        // Without a table every probe misses. The fallback dictionary ignores case, while a
        // supplied table keeps its own comparer.
        _mappings = verifiedPciMappings ?? new Dictionary<string, IntelPciFacts>(StringComparer.OrdinalIgnoreCase);
    }

    public bool CanHandle(string vendor, string vendorId) =>
        vendor.Equals("intel", StringComparison.OrdinalIgnoreCase) || vendorId == "8086";

    public ValueTask<VendorDeviceFacts> ProbeAsync(
        string deviceId,
        string vendor,
        string vendorId,
        string? pciDeviceId,
        CancellationToken cancellationToken = default)
    {
        // A hit fills the architecture and the Intel slot; the execution-unit count may itself be
        // null.
        return pciDeviceId != null && _mappings.TryGetValue(pciDeviceId, out var facts)
            ? ValueTask.FromResult(new VendorDeviceFacts(facts.Architecture, null, null, new IntelDeviceFacts(facts.ExecutionUnits), null))
            : ValueTask.FromResult(new VendorDeviceFacts(null, null, null, null, null));
    }
}
