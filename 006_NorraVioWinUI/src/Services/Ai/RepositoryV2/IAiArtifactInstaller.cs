using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>Consented Artifact install request.</summary>
public sealed record AiArtifactInstallRequest(
    NormalizedAiCatalog Catalog,
    AiArtifactRelease Artifact,
    AiRepositoryChannel SourceChannel,
    long SourceSnapshotRevision,
    IReadOnlyList<AiInstalledArtifact> Inventory,
    bool ExplicitUserConsent);

/// <summary>Safe installation progress phase.</summary>
public sealed record AiArtifactInstallProgress(string Stage, long CompletedBytes, long TotalBytes);

/// <summary>Install result.</summary>
public sealed record AiArtifactInstallResult(AiInstalledArtifactReceiptV2? Receipt, AiRepositoryV2Failure? Failure)
{
    /// <summary>Whether the artifact is installed and verified.</summary>
    public bool Success => Receipt is not null && Failure is null;
}
