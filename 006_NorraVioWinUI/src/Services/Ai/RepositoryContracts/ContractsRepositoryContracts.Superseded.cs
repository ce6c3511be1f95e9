// Second declarations of repository contract types that the build declares once elsewhere, from
// the first commit; kept out of the build.
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ContractsMetadataRequestObservation(
    string Path,
    int? StatusCode,
    TimeSpan Elapsed,
    bool AuthorizationStripped,
    bool ReusedCorrelation);

public sealed record ContractsRepositoryCredentialObservation(
    string Stage,
    string State,
    string? FailureCategory,
    int? HttpStatus);

/// <summary>
/// LastKnownGood means the remote fetch failed and stored data was used instead.
/// </summary>
public enum ContractsRepositorySource { Remote, LastKnownGood }
