using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>Declarative runtime requirements for profile evaluation; measurements remain inputs from the host.</summary>
/// <param name="MinimumRamMiB">Minimum RAM in mebibytes for the configuration.</param>
/// <param name="RecommendedRamMiB">Recommended RAM in mebibytes for ordinary use.</param>
/// <param name="MinimumVramMiB">Minimum dedicated VRAM in mebibytes for a GPU configuration.</param>
/// <param name="RecommendedVramMiB">Recommended dedicated VRAM in mebibytes for ordinary GPU use.</param>
/// <param name="CpuFallback">Whether the selected configuration itself can complete on CPU when allowed.</param>
/// <param name="OffloadingSupport">System-memory offloading support of the selected configuration.</param>
/// <param name="HardwareNotes">Neutral display notes, such as thermal or power considerations.</param>
public sealed record AiHardwareRequirements(
    long MinimumRamMiB,
    long RecommendedRamMiB,
    long MinimumVramMiB,
    long RecommendedVramMiB,
    bool CpuFallback,
    AiOffloadingSupport OffloadingSupport,
    IReadOnlyList<string> HardwareNotes);
