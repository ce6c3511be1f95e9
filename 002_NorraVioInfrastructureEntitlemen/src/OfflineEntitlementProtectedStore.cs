/*
 * Keeps imported entitlement containers in a per-user store folder, each beside its derived key
 * encrypted by a pluggable protector; a current-user DPAPI protector is supplied here. Import
 * names both files from the container's SHA-256 hash and writes each through a pending file that
 * is then moved into place. Enumerate rebuilds entries from container file names alone, and
 * ReadAsync reads a pair back and decrypts the key.
 */
using System.Security.Cryptography;
using NorraVio.Application.Storage;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed record ProtectedEntitlementEntry(
    string ContainerPath,
    string ProtectedKeyPath,
    OfflineEntitlementFamily Family,
    string ContainerFingerprint);

public sealed class CurrentUserDpapiUnlockMaterialProtector : IUnlockMaterialProtector
{
    private static ReadOnlySpan<byte> Entropy => "NorraVio.OfflineEntitlement.V1"u8;
    public byte[] Protect(ReadOnlySpan<byte> value)
    {
        // The span is copied because ProtectedData takes an array, and the copy is zeroed whether
        // or not protection succeeds.
        var copy = value.ToArray();
        try { return ProtectedData.Protect(copy, Entropy.ToArray(), DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(copy); }
    }
    public byte[] Unprotect(ReadOnlySpan<byte> value) => ProtectedData.Unprotect(value.ToArray(), Entropy.ToArray(), DataProtectionScope.CurrentUser);
}

public sealed class OfflineEntitlementProtectedStore
{
    private readonly string _storeRoot;
    private readonly IUnlockMaterialProtector _protector;

    public OfflineEntitlementProtectedStore(IUnlockMaterialProtector protector, string? storeRoot = null)
    {
        _protector = protector;
        // An empty or whitespace root falls back to an Entitlements folder under the application
        // data directory.
        _storeRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(storeRoot)
            ? Path.Combine(ApplicationDataRoot.DirectoryPath, "Entitlements")
            : storeRoot);
    }

    public string StoreRoot => _storeRoot;

    public async Task<ProtectedEntitlementEntry> ImportAsync(
        ReadOnlyMemory<byte> originalContainer,
        ReadOnlyMemory<byte> derivedKey,
        OfflineEntitlementFamily family,
        CancellationToken cancellationToken = default)
    {
        // Containers must be 1 to 1,048,576 bytes long, and the key must be exactly 32 bytes.
        if (originalContainer.Length is < 1 or > 1048576 ||
            derivedKey.Length != 32)
            throw new ArgumentException("Protected entitlement import data is invalid.");
        Directory.CreateDirectory(_storeRoot);
        var hash = SHA256.HashData(originalContainer.Span);
        var fingerprint = Convert.ToHexString(hash).ToLowerInvariant();
        // The file name is the first 24 hex characters of the hash, so importing identical
        // container bytes again lands on the same two files and overwrites them.
        var name = fingerprint[..24];
        var extension = ActivationCodeClassifier.GetExtension(family);
        var containerPath = Path.Combine(_storeRoot, name + extension);
        var keyPath = Path.Combine(_storeRoot, name + ".key.dpapi");
        var protectedKey = _protector.Protect(derivedKey.Span);
        try
        {
            // The key is written first. If the second write fails, a key is left without a
            // container, which Enumerate ignores, rather than a listed container with no key.
            await AtomicWriteAsync(keyPath, protectedKey, cancellationToken);
            await AtomicWriteAsync(containerPath, originalContainer, cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedKey);
            CryptographicOperations.ZeroMemory(hash);
        }
        // The returned fingerprint is 16 hex characters, matching what Enumerate takes from the
        // file name.
        return new(containerPath, keyPath, family, fingerprint[..16]);
    }

    public IReadOnlyList<ProtectedEntitlementEntry> Enumerate(OfflineEntitlementFamily family)
    {
        if (!Directory.Exists(_storeRoot)) return [];
        var extension = ActivationCodeClassifier.GetExtension(family);
        try
        {
            return Directory.EnumerateFiles(_storeRoot, "*" + extension, SearchOption.TopDirectoryOnly)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(path =>
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    return new ProtectedEntitlementEntry(path,
                        Path.Combine(_storeRoot, name + ".key.dpapi"),
                        family, name.Length >= 16 ? name[..16] : name);
                }).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Exceptions from reading either file or from Unprotect propagate. The protected bytes are
    /// zeroed afterwards, and the returned key belongs to the caller.
    /// </summary>
    public async Task<(byte[] Container, byte[] Key)> ReadAsync(ProtectedEntitlementEntry entry, CancellationToken cancellationToken = default)
    {
        var container = await File.ReadAllBytesAsync(entry.ContainerPath, cancellationToken);
        var protectedKey = await File.ReadAllBytesAsync(entry.ProtectedKeyPath, cancellationToken);
        try { return (container, _protector.Unprotect(protectedKey)); }
        finally { CryptographicOperations.ZeroMemory(protectedKey); }
    }

    private static async Task AtomicWriteAsync(string destination, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        // Data goes to a uniquely named pending file beside the destination and is flushed with
        // write-through. Only then does one Move replace the destination. If anything fails first,
        // the finally deletes the pending file and the old destination stays as it was.
        var pending = destination + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                81920, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            File.Move(pending, destination, overwrite: true);
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
}

/// <summary>
/// Wraps a storage failure in a fixed message and keeps the original exception as the inner
/// exception.
/// </summary>
public sealed class EntitlementProtectedStoreException : Exception
{
    public EntitlementProtectedStoreException(Exception innerException)
        : base("Protected entitlement storage is unavailable.", innerException) { }
}
