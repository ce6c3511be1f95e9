/*
 * Keeps the last known good contracts repository: metadata can be read on its own, metadata and
 * bytes loaded together, or a new pair committed.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;
using SoldeRen.Repository.Contracts.Artifacts;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using SoldeRen.Repository.Contracts.Validation;
using NorraVio.WinUI;

public interface IContractsRepositoryLastKnownGoodStore
{
    /// <summary>
    /// The result is nullable, and only the metadata is read, without the stored bytes.
    /// </summary>
    Task<ContractsRepositoryLkgMetadata?> ReadActiveMetadataAsync(
        CancellationToken ct);

    /// <summary>
    /// Metadata and bytes come back as one nullable tuple, so a caller gets either both or neither.
    /// </summary>
    Task<(
        ContractsRepositoryLkgMetadata Metadata,
        ContractsRepositoryLkgBytes Bytes
    )?> LoadAsync(CancellationToken ct);

    /// <summary>
    /// Metadata and bytes are passed together so they are committed as one pair.
    /// </summary>
    Task CommitAsync(
        ContractsRepositoryLkgMetadata metadata,
        ContractsRepositoryLkgBytes bytes,
        CancellationToken ct);
}
