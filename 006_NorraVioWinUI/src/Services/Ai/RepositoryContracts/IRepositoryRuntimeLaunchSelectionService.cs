/*
 * Selects a runtime launch asynchronously and names two separate code sets. Selection failures
 * cover no compatible runtime, missing or invalid runtime and model installs, and manual binding
 * problems. Launch errors cover process start, early exit, readiness timeout and shutdown.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using SoldeRen.Repository.Contracts.Validation;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public enum RepositoryRuntimeLaunchFailure
{
    NoCompatibleRuntime,
    RuntimeNotInstalled,
    RuntimeIntegrityInvalid,
    ModelNotInstalled,
    ModelIntegrityInvalid,
    MissingRuntimeEntryPoint,
    MissingModelArtifact,
    ManualBindingInvalid,
    ManualBindingActive,
}

public enum RepositoryRuntimeLaunchError
{
    RuntimeStartFailed,
    RuntimeExitedEarly,
    RuntimeReadinessTimeout,
    ShutdownFailed,
}

public interface IRepositoryRuntimeLaunchSelectionService
{
    /// <summary>
    /// The two overloads differ only in whether the caller supplies device evidence.
    /// </summary>
    Task<RepositoryRuntimeLaunchSelectionResult> SelectAsync(
        RepositoryRuntimeDeviceEvidence device,
        CancellationToken cancellationToken = default);

    Task<RepositoryRuntimeLaunchSelectionResult> SelectAsync(
        CancellationToken cancellationToken = default);
}
