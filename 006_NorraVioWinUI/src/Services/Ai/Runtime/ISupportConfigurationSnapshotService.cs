/*
 * Builds a support configuration snapshot, writes it out, and copies it to the clipboard. It also
 * returns the support config and folder paths; the two path getters take no cancellation token.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ISupportConfigurationSnapshotService
{
    Task<SupportConfigurationSnapshot> BuildSnapshotAsync(CancellationToken cancellationToken = default);

    Task<string> WriteSnapshotAsync(CancellationToken cancellationToken = default);

    Task<string> GetSupportConfigPathAsync();

    Task<string> GetSupportFolderPathAsync();

    Task<string> CopySnapshotToClipboardAsync(CancellationToken cancellationToken = default);
}
