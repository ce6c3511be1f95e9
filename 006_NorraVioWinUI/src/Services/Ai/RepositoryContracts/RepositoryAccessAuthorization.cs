using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Whether this installation may ask the broker for a credential for one operation. A denial
/// carries no access class and a reason that is safe to show.
/// </summary>
public sealed record RepositoryAccessAuthorization
{
    public bool MayRequestCredential { get; init; }
    public RepositoryAccessClass? AccessClass { get; init; }
    public RepositoryPortfolioClass Portfolio { get; init; }
    public RepositoryOperation Operation { get; init; }
    public string? SafeDenialReason { get; init; }
}
