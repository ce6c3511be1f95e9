/*
 * Declares the lower-level seams of the contracts repository flow: fetching documents, resolving
 * signing keys, and the error codes the flow can report.
 */
using System;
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

/// <summary>
/// Fetches one document by repository-relative path; maximumBytes bounds how large a response the
/// caller will accept.
/// </summary>
public interface IContractsRepositoryTransport { Task<ContractsTransportResult> GetAsync(string relativePath, long maximumBytes, CancellationToken cancellationToken); }
/// <summary>
/// Resolves a public key from key id, algorithm, catalog revision and the current time; when it
/// returns false, the out key must not be used.
/// </summary>
public interface IContractsRepositoryTrustStore { bool TryResolve(string keyId, string algorithm, long catalogRevision, DateTimeOffset now, out byte[] publicKey); }
public enum ContractsRepositoryError
{ Cancelled, RepositoryUnavailable, AuthenticationRequired, Unauthorized, ResponseTooLarge, RepositoryStatusInvalid,
  CatalogEnvelopeInvalid, CatalogContractInvalid, UnknownSigningKey, CatalogSignatureInvalid, CatalogProductMismatch, CatalogRollbackRejected,
  ManifestHashMismatch, ManifestContractInvalid, ManifestIdentityMismatch, PolicyHashMismatch, PolicyContractInvalid, LastKnownGoodUnavailable,
  StorageFailure, ConfigurationInvalid }
