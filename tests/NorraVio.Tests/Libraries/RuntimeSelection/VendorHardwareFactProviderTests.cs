/*
 * Checks the AMD, Intel, Qualcomm and NVIDIA vendor providers. CanHandle decides from a vendor
 * name and a PCI vendor id, and ProbeAsync looks up the device id in the table each provider is
 * given.
 */
using LocalInference.RuntimeSelection;
using LocalInference.RuntimeSelection.Windows;
using Xunit;

namespace NorraVio.Tests.Libraries.RuntimeSelection;

public sealed class VendorHardwareFactProviderTests
{
    [Fact]
    public async Task Providers_ClaimTheirVendorAndReadTheirPciTable()
    {
        var amd = new AmdHardwareFactProvider(new Dictionary<string, AmdPciFacts>(StringComparer.OrdinalIgnoreCase) { ["744C"] = new("rdna3", "gfx1100") });
        var intel = new IntelHardwareFactProvider(new Dictionary<string, IntelPciFacts> { ["56A0"] = new("xe-hpg", 512) });
        var qualcomm = new QualcommHardwareFactProvider(new Dictionary<string, QualcommPciFacts> { ["0636"] = new("adreno-x1", "x1") });

        // Intel must accept the name alone, Qualcomm the id alone, and the AMD provider must
        // decline the nvidia pair.
        Assert.Equal((true, true, true, false), (amd.CanHandle("Advanced", "1002"), intel.CanHandle("INTEL", ""), qualcomm.CanHandle("", "17CB"), amd.CanHandle("nvidia", "10DE")));
        // The AMD table uses a case-insensitive comparer, so the lower-case 744c still finds the
        // 744C entry.
        Assert.Equal(new VendorDeviceFacts("rdna3", Amd: new AmdDeviceFacts("gfx1100")), await amd.ProbeAsync("gpu0", "amd", "1002", "744c"));
        Assert.Equal(new VendorDeviceFacts("xe-hpg", Intel: new IntelDeviceFacts(512)), await intel.ProbeAsync("gpu0", "intel", "8086", "56A0"));
        Assert.Equal(new VendorDeviceFacts("adreno-x1", Qualcomm: new QualcommDeviceFacts("x1")), await qualcomm.ProbeAsync("gpu0", "qualcomm", "17CB", "0636"));
        // An id missing from the table, and NVIDIA with no table and a null device id, both yield
        // empty facts.
        Assert.Equal(new VendorDeviceFacts(), await intel.ProbeAsync("gpu0", "intel", "8086", "FFFF"));
        Assert.Equal(new VendorDeviceFacts(), await new NvidiaHardwareFactProvider().ProbeAsync("gpu0", "nvidia", "10DE", null));
    }
}
