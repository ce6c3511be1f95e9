/*
 * Positional record bundling a repository catalog, its signature, model and runtime manifests and
 * two policies with their source, a staleness flag, a validation timestamp and a catalog SHA-256
 * string.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ValidatedRepositorySnapshot(
    SoldeRen.Repository.Contracts.Catalog.CatalogV1 Catalog,
    SoldeRen.Repository.Contracts.Security.CatalogSignatureV1 CatalogSignature,
    IReadOnlyList<SoldeRen.Repository.Contracts.Models.ModelManifestV1> ModelManifests,
    IReadOnlyList<SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1> RuntimeManifests,
    SoldeRen.Repository.Contracts.Policies.ModelSelectionPolicyV1 ModelSelectionPolicy,
    SoldeRen.Repository.Contracts.Policies.PromptInstructorsPolicyV1 PromptInstructorsPolicy,
    ContractsRepositorySource Source,
    bool IsStale,
    DateTimeOffset ValidatedAtUtc,
    string CanonicalCatalogSha256)
{
    /// <summary>
    /// Set only through an object initializer or with-expression, not the constructor, so it stays
    /// null unless supplied.
    /// </summary>
    public ContractsRepositoryFailure? RemoteFailure { get; init; }
}
