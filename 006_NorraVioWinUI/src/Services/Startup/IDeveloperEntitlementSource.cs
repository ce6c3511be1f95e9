/*
 * Declares access to a developer entitlement stored at a fixed path: test whether it exists, read
 * its text, import it from another file, or remove it.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IDeveloperEntitlementSource
{
    string EntitlementPath { get; }

    bool Exists { get; }

    Task<string> ReadAsync(CancellationToken cancellationToken = default);
    Task ImportAsync(string sourcePath, CancellationToken cancellationToken = default);
    Task RemoveAsync(CancellationToken cancellationToken = default);
}
