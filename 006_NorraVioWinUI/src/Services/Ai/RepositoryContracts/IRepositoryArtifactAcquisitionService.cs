/*
 * Acquires model artifacts and runtimes from a validated repository snapshot with optional
 * progress reporting, lists the installed inventory and checks receipts. The error enum names the
 * stages a failure can come from: network, cancellation, download URI, size and hash checks,
 * archive safety and extraction, entry point, install promotion and inventory.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SoldeRen.Repository.Contracts.Artifacts;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using SoldeRen.Repository.Contracts.Validation;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public enum RepositoryArtifactAcquisitionError
{
    NetworkFailure,
    Cancelled,
    InvalidDownloadUri,
    SizeMismatch,
    HashMismatch,
    UnsafeArchive,
    ExtractionFailure,
    MissingEntryPoint,
    InstallPromotionFailure,
    InventoryFailure,
}

public interface IRepositoryArtifactAcquisitionService
{
    /// <summary>
    /// Needs both the model manifest and the specific artifact to acquire.
    /// </summary>
    Task<RepositoryArtifactAcquisitionResult> AcquireModelArtifactAsync(
        ValidatedRepositorySnapshot snapshot,
        ModelManifestV1 manifest,
        ArtifactV1 artifact,
        IProgress<RepositoryArtifactAcquisitionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A runtime is acquired from its manifest alone, with no separate artifact argument.
    /// </summary>
    Task<RepositoryArtifactAcquisitionResult> AcquireRuntimeAsync(
        ValidatedRepositorySnapshot snapshot,
        RuntimeManifestV1 manifest,
        IProgress<RepositoryArtifactAcquisitionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// verifyIntegrity defaults to false, so callers must pass true to ask for integrity checks.
    /// </summary>
    Task<IReadOnlyList<RepositoryArtifactInventoryItem>> GetInventoryAsync(
        bool verifyIntegrity = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives a yes-or-no answer for a single receipt.
    /// </summary>
    Task<bool> IsReceiptIntactAsync(
        RepositoryArtifactReceipt receipt,
        CancellationToken cancellationToken = default);
}
