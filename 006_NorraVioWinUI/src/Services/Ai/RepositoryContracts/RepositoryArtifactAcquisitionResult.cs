namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Both fields may be set or both null; only a receipt with no failure counts as success.
/// </summary>
public sealed record RepositoryArtifactAcquisitionResult(
    RepositoryArtifactReceipt? Receipt,
    RepositoryArtifactAcquisitionFailure? Failure)
{
    /// <summary>
    /// True when the acquisition produced a receipt and no failure.
    /// </summary>
    public bool Success => Receipt is not null && Failure is null;
}
