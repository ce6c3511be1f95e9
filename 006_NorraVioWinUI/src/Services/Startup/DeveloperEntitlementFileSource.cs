/*
 * Keeps one developer entitlement document at a fixed file path, which defaults to a
 * NorraVio\Licensing folder under the machine-wide application data directory. Importing copies a
 * chosen file into a uniquely named pending file beside the target and then moves it over the
 * target, so a reader finds either the old document or the whole new one. Reading returns null
 * when no file exists, and removing deletes the file.
 */
namespace NorraVio.WinUI.Services.Startup;

public sealed class DeveloperEntitlementFileSource(string? entitlementPath = null) : IDeveloperEntitlementSource
{
    /// <summary>
    /// Resolved once at construction to an absolute path; a null, empty or whitespace argument
    /// falls back to GetDefaultPath.
    /// </summary>
    public string? EntitlementPath { get; } = Path.GetFullPath(
        string.IsNullOrWhiteSpace(entitlementPath)
            ? GetDefaultPath()
            : entitlementPath!);
    public bool Exists => EntitlementPath is not null && File.Exists(EntitlementPath);

    public static string GetDefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NorraVio",
            "Licensing",
            "developer-entitlement.json");

    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (!Exists || EntitlementPath is null) return null;
        return await File.ReadAllTextAsync(EntitlementPath, cancellationToken);
    }

    public async Task ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (EntitlementPath is null)
            throw new InvalidOperationException("No developer-entitlement destination is configured.");

        var source = Path.GetFullPath(sourcePath);

        Directory.CreateDirectory(Path.GetDirectoryName(EntitlementPath)
            ?? throw new InvalidOperationException("No developer-entitlement destination directory is available."));

        // The 32-hex-digit GUID suffix keeps concurrent imports from sharing a pending name, and
        // CreateNew below makes any clash throw instead of overwriting.
        var pending = EntitlementPath + ".pending-" + Guid.NewGuid().ToString("N");

        try
        {
            await using (var input = File.OpenRead(source))
            await using (var output = new FileStream(
                pending,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true))
            {
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }

            // Runs only after both streams are disposed, so the pending file is closed and
            // complete before it replaces the target.
            File.Move(pending, EntitlementPath, overwrite: true);
        }
        finally
        {
            // Cleans up after a failed or cancelled copy or move; after a successful move the
            // pending file no longer exists.
            if (File.Exists(pending))
                File.Delete(pending);
        }
    }

    public Task RemoveAsync(CancellationToken cancellationToken = default)
    {
        if (EntitlementPath is not null && File.Exists(EntitlementPath))
            File.Delete(EntitlementPath);

        return Task.CompletedTask;
    }
}
