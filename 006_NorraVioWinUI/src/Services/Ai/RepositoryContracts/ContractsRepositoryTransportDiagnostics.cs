/*
 * Defines the per-request metadata observation, which holds the path, status, byte count, 304 use
 * and elapsed time, and its static Capture and Record entry points. Capture returns one shared
 * scope whose Dispose does nothing.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ContractsMetadataRequestObservation(
    string Path,
    int? StatusCode,
    long BytesDownloaded,
    bool UsedHttp304,
    TimeSpan Elapsed);

public static class ContractsRepositoryTransportDiagnostics
{
    public static IDisposable Capture(Action<ContractsMetadataRequestObservation> observer)
    {
        _ = observer;
        return EmptyScope.Instance;
    }

    internal static void Record(ContractsMetadataRequestObservation value)
    {
        _ = value;
    }

    private sealed class EmptyScope : IDisposable { public static readonly EmptyScope Instance = new(); public void Dispose() { } }
}
