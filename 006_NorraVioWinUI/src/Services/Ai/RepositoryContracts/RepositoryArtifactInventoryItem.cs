namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Represents the result of inspecting an installed artifact during inventory enumeration.
/// </summary>
/// <param name="Receipt">The installation receipt for the artifact.</param>
/// <param name="IsIntact">true if the artifact is present and verified as intact; otherwise, false.</param>
/// <param name="Issue">A description of the issue found if the artifact is not intact; otherwise, null.</param>
/// <param name="IntegrityVerified">true if the artifact's integrity was verified; otherwise, false.</param>
public sealed record RepositoryArtifactInventoryItem(
    RepositoryArtifactReceipt Receipt,
    bool IsIntact,
    string? Issue,
    bool IntegrityVerified = true);
