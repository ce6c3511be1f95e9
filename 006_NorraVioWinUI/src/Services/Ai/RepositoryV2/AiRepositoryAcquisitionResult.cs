using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// One repository acquisition: the normalized catalog when it could be read, the failure when it
/// could not, and whether the catalog came from the remote repository or the last-known-good copy.
/// </summary>
public sealed record AiRepositoryAcquisitionResult(
    bool Success,
    NormalizedAiCatalog? Catalog,
    AiRepositoryV2Failure? Failure,
    AiRepositoryAcquisitionSource? Source);
