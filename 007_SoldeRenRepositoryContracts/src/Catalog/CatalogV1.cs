/*
 * Plain init-only shapes for a versioned catalog: a product id, a revision, lists of model and
 * runtime package entries, and a block of policy references. Each entry pins its manifest by a
 * SHA-256 string and may name the entry it supersedes. RepositoryJson maps the PascalCase members
 * to camelCase JSON and leaves a null Supersedes out when writing.
 */
using System.Collections.Generic;
using SoldeRen.Repository.Contracts.Enums;

namespace SoldeRen.Repository.Contracts.Catalog;

public sealed class CatalogV1
{
    public int SchemaVersion { get; init; }
    public long Revision { get; init; }
    public required string ProductId { get; init; }
    public required IReadOnlyList<ModelCatalogEntryV1> Models { get; init; }
    public required IReadOnlyList<RuntimeCatalogEntryV1> Runtimes { get; init; }
    public required PolicyReferencesV1 Policies { get; init; }
}

public sealed class ModelCatalogEntryV1
{
    public required string PackageId { get; init; }
    public required string ManifestSha256 { get; init; }
    public required LifecycleStatusV1 LifecycleStatus { get; init; }
    public required HighestRoleV1 HighestRole { get; init; }
    public required int PortfolioRank { get; init; }
    public string? Supersedes { get; init; }
}

public sealed class RuntimeCatalogEntryV1
{
    public required string PackageId { get; init; }
    public required string ManifestSha256 { get; init; }
    public required LifecycleStatusV1 LifecycleStatus { get; init; }
    public required bool Current { get; init; }
    public string? Supersedes { get; init; }
}
