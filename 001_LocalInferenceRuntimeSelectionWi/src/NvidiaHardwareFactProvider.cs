/*
 * Reads the compute capability of an NVIDIA device by running nvidia-smi and matching its CSV rows
 * against the requested PCI device id. The result never includes an architecture. When there is no
 * id, the process fails to start, the exit code is nonzero, no row matches, or a Win32 or
 * invalid-operation exception occurs, the result is facts with every field null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LocalInference.RuntimeSelection.Windows;

[SupportedOSPlatform("windows")]
public sealed class NvidiaHardwareFactProvider : IVendorHardwareFactProvider
{
    public bool CanHandle(string vendor, string vendorId) =>
        vendor.Equals("nvidia", StringComparison.OrdinalIgnoreCase) || vendorId == "10DE";

    public async ValueTask<VendorDeviceFacts> ProbeAsync(string deviceId, string vendor, string vendorId, string? pciDeviceId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pciDeviceId))
        {
            return new VendorDeviceFacts(null, null, null, null, null);
        }

        try {
            // The query prints one row per GPU, holding the PCI device id and the compute
            // capability, with no header and no units.
            using var process = new Process { StartInfo = new ProcessStartInfo("nvidia-smi.exe", "--query-gpu=pci.device_id,compute_cap --format=csv,noheader,nounits") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
            if (!process.Start())
            {
                return new VendorDeviceFacts(null, null, null, null, null);
            }

            // Output is read to the end before waiting for exit. Cancellation is not caught here,
            // so it reaches the caller.
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                return new VendorDeviceFacts(null, null, null, null, null);
            }

            foreach (var line in output.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(',', StringSplitOptions.TrimEntries);
                // The first run of four hex digits in the first column is compared with the id,
                // ignoring case. For example, 0x1234ABCD yields 1234. The capability is parsed
                // with the invariant culture, so 8.9 becomes 8.9.
                if (parts.Length >= 2 && Regex.Match(parts[0], "[0-9A-Fa-f]{4}").Value.Equals(pciDeviceId, StringComparison.OrdinalIgnoreCase) && double.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var capability))
                {
                    return new VendorDeviceFacts(null, new NvidiaDeviceFacts(capability), null, null, null);
                }
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }

        // This line is reached when no row matches or when a caught exception occurs.
        return new VendorDeviceFacts(null, null, null, null, null);
    }
}
