
/*
 * Describes how a contract repository snapshot was obtained. A result pairs an optional snapshot
 * with an optional failure and may carry a diagnostic. The diagnostic records credential stages,
 * metadata requests, the remote failure, remote and last-known-good revisions, and the final
 * source, and renders them as multi-line text.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public enum ContractsRepositorySource { Cache, LastKnownGood, Remote }

public sealed record ContractsRepositoryAcquisitionDiagnostic(
    IReadOnlyList<ContractsRepositoryCredentialObservation> Credentials,
    IReadOnlyList<ContractsMetadataRequestObservation> Requests,
    ContractsRepositoryFailure? RemoteFailure,
    long? RemoteRevision,
    long? LkgRevision,
    ContractsRepositorySource? Source)
{
    /// <summary>
    /// Printed with the N0 format, which rounds to whole milliseconds and adds culture group
    /// separators: 1234.6 ms in en-US gives "1,235".
    /// </summary>
    public TimeSpan RemoteElapsed { get; init; }

    /// <summary>
    /// Absent values print "none", or "unavailable" for the remote revision. LKG outcome maps
    /// LastKnownGood to "LkgFallback", Remote to "committed", and Cache or null to "unavailable".
    /// </summary>
    public string Format() =>
        "Repository acquisition:\n" +
        string.Join("\n", Credentials.Select(x =>
            $"  {x.Stage}: {x.State} category={x.FailureCategory ?? "none"} http={x.HttpStatus?.ToString() ?? "none"}")) +
        "\n" +
        string.Join("\n", Requests.Select(x => $"  {x.Path}: http={x.StatusCode?.ToString() ?? "none"} elapsedMs={x.Elapsed.TotalMilliseconds:N0}")) +
        $"\n  remote validation: {(RemoteFailure is null ? "success" : "failure")}" +
        $" stage={RemoteFailure?.Stage ?? "none"}" +
        $" category={RemoteFailure?.Category ?? "none"}" +
        $" reason={RemoteFailure?.SafeReason ?? "none"}" +
        $" http={RemoteFailure?.HttpStatus?.ToString() ?? "none"}" +
        $" elapsedMs={RemoteElapsed.TotalMilliseconds:N0}" +
        $"\n  remote revision: {RemoteRevision?.ToString() ?? "unavailable"}" +
        $"\n  fallback used: {Source == ContractsRepositorySource.LastKnownGood}" +
        $"\n  LKG revision: {LkgRevision?.ToString() ?? "none"}" +
        $"\n  LKG outcome: {(Source == ContractsRepositorySource.LastKnownGood ? "LkgFallback" : Source == ContractsRepositorySource.Remote ? "committed" : "unavailable")}" +
        $"\n  final source: {Source?.ToString() ?? "none"}";
}

public sealed record ContractsRepositoryResult(
    ValidatedRepositorySnapshot? Snapshot,
    ContractsRepositoryFailure? Failure)
{
    /// <summary>
    /// A result that holds both a snapshot and a failure counts as unsuccessful.
    /// </summary>
    public bool Success => Snapshot is not null && Failure is null;
    public ContractsRepositoryAcquisitionDiagnostic? Diagnostic { get; init; }
}
