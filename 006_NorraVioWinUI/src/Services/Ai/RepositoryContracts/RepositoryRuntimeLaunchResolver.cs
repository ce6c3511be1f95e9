/*
 * Records that carry device backend flags, a resolved runtime and model launch plan, and the
 * outcome of choosing one. Supports maps a backend name to its availability flag, and a selection
 * result succeeds only with a plan and no failure.
 */
using SoldeRen.Repository.Contracts.Models;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>Read-only device evidence used to check backend support.</summary>
public sealed record RepositoryRuntimeDeviceEvidence(
    bool CpuAvailable,
    bool VulkanAvailable,
    bool CudaAvailable,
    bool RocmAvailable = false,
    bool SyclAvailable = false)
{
    /// <summary>
    /// Compares the name case-insensitively against fixed backend names; a null name gives false.
    /// </summary>
    public bool Supports(string? backend)
    {
        if (backend is null)
        {
            return false;
        }

        if (backend.Equals("cpu", StringComparison.OrdinalIgnoreCase))
        {
            return CpuAvailable;
        }

        if (backend.Equals("vulkan", StringComparison.OrdinalIgnoreCase))
        {
            return VulkanAvailable;
        }

        // This is a prefix match, so a name such as "cuda12" also maps to the CUDA flag.
        if (backend.StartsWith("cuda", StringComparison.OrdinalIgnoreCase))
        {
            return CudaAvailable;
        }

        if (backend.Equals("rocm", StringComparison.OrdinalIgnoreCase))
        {
            return RocmAvailable;
        }

        // A name that matches none of the checks gives false, even when every flag is set.
        return backend.Equals("sycl", StringComparison.OrdinalIgnoreCase) && SyclAvailable;
    }
}

/// <summary>Successful launch-plan resolution.</summary>
public sealed record ResolvedAiLaunchPlan(
    string RuntimePackageId,
    string RuntimeEntryPointPath,
    string ModelPackageId,
    string ModelFilePath,
    string? OptionalProjectorPath,
    string RuntimeKind,
    string DeviceKind,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    long CatalogRevision);

/// <summary>Outcome from <see cref="RepositoryRuntimeLaunchResolver"/>.</summary>
public sealed record RepositoryRuntimeLaunchSelectionResult(
    ResolvedAiLaunchPlan? LaunchPlan,
    RepositoryRuntimeLaunchFailure? Failure,
    string? Detail,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Both checks are needed, because a result holding a plan and also a failure is not a success.
    /// </summary>
    public bool Success => LaunchPlan is not null && Failure is null;
}
