/*
 * Declares the single entry point that acquires the contracts repository asynchronously, with
 * optional cancellation, and returns a result; the imports bring in the contract artifact, model,
 * runtime and validation namespaces.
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

public interface IContractsRepositoryAcquisitionService { Task<ContractsRepositoryResult> AcquireAsync(CancellationToken cancellationToken = default); }
