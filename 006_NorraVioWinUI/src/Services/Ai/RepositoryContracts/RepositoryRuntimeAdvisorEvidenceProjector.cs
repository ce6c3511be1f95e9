/*
 * Turns the local device advisor's health records into runtime device evidence, counting only
 * records whose result is "Success" in any letter case.
 */
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class RepositoryRuntimeAdvisorEvidenceProjector
{
    private readonly ILocalRuntimeDeviceAdvisor _advisor;

    public RepositoryRuntimeAdvisorEvidenceProjector(ILocalRuntimeDeviceAdvisor advisor) =>
        _advisor = advisor;

    /// <summary>
    /// Reads the advisor's health records afresh on each call.
    /// </summary>
    public RepositoryRuntimeDeviceEvidence GetEvidence() => Project(_advisor.GetHealthRecords());

    public static RepositoryRuntimeDeviceEvidence Project(
        IReadOnlyList<LocalRuntimeDeviceHealthRecord> records)
    {
        var successful = records
            .Where(x => string.Equals(x.Result, "Success", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // The first flag is true only on Windows x64. The next two report whether any successful
        // record used the Vulkan or the CUDA backend, and the last two are always false.
        return new(
            OperatingSystem.IsWindows() &&
                System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
                    System.Runtime.InteropServices.Architecture.X64,
            successful.Any(x => string.Equals(x.BackendKind, "Vulkan", StringComparison.OrdinalIgnoreCase)),
            successful.Any(x => string.Equals(x.BackendKind, "CUDA", StringComparison.OrdinalIgnoreCase)),
            false,
            false);
    }
}
