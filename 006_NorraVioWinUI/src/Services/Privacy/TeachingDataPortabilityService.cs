using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// A package is a ZIP with a JSON manifest and the database snapshot encrypted with AES-GCM under a
/// key derived from the package password. An import is decrypted into a staged file, checked like
/// any teaching database, and only then copied over the managed database; the replaced file is kept
/// beside it.
/// </summary>
public sealed class TeachingDataPortabilityService : ITeachingDataPortabilityService
{
    /// <summary>
    /// ReadManifest accepts only this version, and new export material is stamped with it.
    /// </summary>
    private const int CurrentPasswordVersion = 1;
    /// <summary>
    /// Written into each manifest. Decryption uses the manifest's count, so a change affects only
    /// new packages.
    /// </summary>
    private const int KdfIterations = 210_000;
    private const int SaltBytes = 16;
    /// <summary>
    /// 64 KiB, that is 65,536 bytes of uncompressed manifest. A larger entry is rejected before
    /// parsing.
    /// </summary>
    private const long MaximumManifestBytes = 64 * 1024;
    private readonly IDatabaseConnectionFactory _connections;

    public TeachingDataPortabilityService(IDatabaseConnectionFactory connections)
    {
        _connections = connections;
    }

    public string ManagedDatabasePath
    {
        get
        {
            // Opens a connection only to read its data source; GetFullPath makes a relative source
            // absolute.
            using var connection = _connections.CreateConnection();
            return Path.GetFullPath(connection.DataSource);
        }
    }

    public Task<TeachingDataSourceMaterial> CreateSourceMaterialAsync(string source, CancellationToken cancellationToken = default)
    {
        // An empty source gets a new salt, so two exports with the same password still use
        // different keys.
        if (string.IsNullOrWhiteSpace(source))
        {
            return Task.FromResult(new TeachingDataSourceMaterial
            {
                PersistedPasswordSalt = RandomNumberGenerator.GetBytes(SaltBytes),
                PersistedPasswordVersion = CurrentPasswordVersion
            });
        }

        // Throws TeachingDataTransferException when the package cannot be read or has an
        // unsupported version.
        var manifest = ReadManifest(source);
        return Task.FromResult(new TeachingDataSourceMaterial
        {
            SourcePasswordSalt = Convert.FromBase64String(manifest.PasswordSalt),
            SourcePasswordVersion = manifest.PasswordVersion
        });
    }

    public async Task<TeachingDataPortabilityResult> ExportAsync(TeachingDataExportRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only null or empty is refused; a whitespace password is accepted.
        if (string.IsNullOrEmpty(request.Password))
        {
            return new(false, TeachingDataTransferCodes.PasswordRequired, "Enter a password for the export.");
        }

        if (!File.Exists(request.Source.Path))
        {
            return new(false, TeachingDataTransferCodes.SourceUnavailable, "The teaching database could not be found. Nothing was exported.");
        }

        // A new GUID per export, so concurrent exports never share a snapshot file.
        var snapshotPath = Path.Combine(Path.GetTempPath(), "NorraVio", "teaching-export-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            progress?.Report("Copying the teaching database...");
            Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath)!);
            // Uses SQLite's backup API rather than a file copy, so the snapshot is a consistent
            // database even while the source is open.
            Snapshot(request.Source.Path, snapshotPath);
            var plaintext = await File.ReadAllBytesAsync(snapshotPath, cancellationToken);
            var manifest = new TeachingDataPackageManifest
            {
                ExportedUtc = DateTimeOffset.UtcNow,
                MaximumSchemaVersion = TeachingDatabaseInspector.Inspect(snapshotPath).SchemaVersion,
                PasswordVersion = request.Source.PasswordVersion,
                PasswordSalt = Convert.ToBase64String(request.Source.PasswordSalt),
                KdfIterations = KdfIterations
            };
            progress?.Report("Encrypting the package...");
            // Encrypt fills in Nonce and Tag on the manifest, so the manifest must be serialized
            // after this call.
            var ciphertext = Encrypt(plaintext, request.Password, request.Source.PasswordSalt, manifest);
            CryptographicOperations.ZeroMemory(plaintext);
            // Written to .part and moved only when complete, so the destination never holds a
            // partial ZIP.
            var partPath = request.DestinationPath + ".part";
            // The archive must be disposed, which writes the ZIP directory, before the move below.
            await using (var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                await WriteEntryAsync(zip, TeachingDataPackageFormat.ManifestEntry, JsonSerializer.SerializeToUtf8Bytes(manifest), cancellationToken);
                await WriteEntryAsync(zip, TeachingDataPackageFormat.DatabaseEntry, ciphertext, cancellationToken);
            }

            File.Move(partPath, request.DestinationPath, overwrite: true);
            return new(true, TeachingDataTransferCodes.Exported, "The teaching data was exported. Keep the password; it is needed to import the package.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            return new(false, TeachingDataTransferCodes.DestinationUnavailable, "The package could not be written. Choose another location.");
        }
        finally
        {
            // Releases pooled SQLite handles before the snapshot file is deleted.
            SqliteConnection.ClearAllPools();
            // A failed delete is ignored and leaves the snapshot in the temp folder.
            try { if (File.Exists(snapshotPath)) File.Delete(snapshotPath); } catch (IOException) { }
        }
    }

    public Task<TeachingDataImportPreviewResult> UnlockAndPreviewAsync(TeachingDataPackageUnlockMaterial material, CancellationToken cancellationToken = default)
    {
        // An unreadable or unsupported package throws TeachingDataTransferException instead of
        // returning a result.
        var manifest = ReadManifest(material.Path);
        // The decrypted bytes only prove the password; disposing zeroes them straight away.
        using (var database = Decrypt(material, manifest))
        {
            if (database is null)
            {
                return Task.FromResult(new TeachingDataImportPreviewResult(false, TeachingDataTransferCodes.WrongPassword, "The password does not open this package.", manifest, false, false));
            }
        }

        // Existing data yields CanImport false with CanRequestReplacement true, so the caller can
        // ask to confirm replacement.
        return Task.FromResult(HasTeachingData(ManagedDatabasePath)
            ? new TeachingDataImportPreviewResult(false, TeachingDataTransferCodes.TargetNotEmpty, "This computer already has teaching data. Importing replaces it; the current database is kept as a copy.", manifest, manifest.HasAttachments, true)
            : new TeachingDataImportPreviewResult(true, TeachingDataTransferCodes.Ready, "The package can be imported.", manifest, manifest.HasAttachments, false));
    }

    public async Task<TeachingDataPortabilityResult> ImportAsync(TeachingDataImportRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var manifest = ReadManifest(request.Package.Path);
        var target = ManagedDatabasePath;
        // Both flags are needed only when the target already holds data. An empty or missing
        // target is imported without them.
        if (HasTeachingData(target) && !(request.AllowReplacingExistingData && request.ReplaceExistingData))
        {
            return new(false, TeachingDataTransferCodes.TargetNotEmpty, "Existing teaching data was not replaced. Nothing was imported.");
        }

        progress?.Report("Decrypting the package...");
        // Disposal zeroes the decrypted bytes on every exit path.
        using var database = Decrypt(request.Package, manifest);
        if (database is null)
        {
            return new(false, TeachingDataTransferCodes.WrongPassword, "The password does not open this package.");
        }

        // Staged beside the target so the final move stays on the same volume.
        var staged = target + ".importing-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(staged, database.Bytes, cancellationToken);
            // The staged file must pass the same startup inspection as the live database before
            // the target is touched.
            if (TeachingDatabaseInspector.Inspect(staged).State != TeachingDatabaseStartupState.Available)
            {
                return new(false, TeachingDataTransferCodes.PackageInvalid, "The package does not contain a usable teaching database. No local Teaching Data was changed.");
            }

            progress?.Report("Replacing the teaching database...");
            // No pooled connection may keep the target open during the copy and move.
            SqliteConnection.ClearAllPools();
            if (File.Exists(target))
            {
                // overwrite is false, so a second import within the same second throws IOException
                // here. That returns DestinationUnavailable with the target still unchanged.
                File.Copy(target, target + ".before-import-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), overwrite: false);
            }

            // After the move no staged file remains, so the finally block has nothing to delete.
            File.Move(staged, target, overwrite: true);
            return new(true, TeachingDataTransferCodes.Imported, "The teaching data was imported. Restart NorraVio to load it everywhere.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, TeachingDataTransferCodes.DestinationUnavailable, "The teaching database could not be replaced. No local Teaching Data was changed.");
        }
        finally
        {
            // Removes the staged file after a failed inspection, an error or cancellation.
            try { if (File.Exists(staged)) File.Delete(staged); } catch (IOException) { }
        }
    }

    private static TeachingDataPackageManifest ReadManifest(string packagePath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(packagePath);
            var entry = zip.GetEntry(TeachingDataPackageFormat.ManifestEntry);
            // entry.Length is the uncompressed size declared in the ZIP.
            if (entry is null || entry.Length > MaximumManifestBytes)
            {
                throw new TeachingDataTransferException(TeachingDataTransferCodes.PackageInvalid, "The file is not a NorraVio teaching data package.");
            }

            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<TeachingDataPackageManifest>(stream);
            // A null manifest also fails this pattern, and both versions must equal the current
            // ones.
            return manifest is { FormatVersion: TeachingDataPackageFormat.FormatVersion, PasswordVersion: CurrentPasswordVersion }
                ? manifest
                : throw new TeachingDataTransferException(TeachingDataTransferCodes.PackageInvalid, "This teaching data package was made by a version that cannot be read here.");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            throw new TeachingDataTransferException(TeachingDataTransferCodes.PackageInvalid, "The file is not a NorraVio teaching data package.");
        }
    }

    private static byte[] Encrypt(byte[] plaintext, string password, byte[] salt, TeachingDataPackageManifest manifest)
    {
        var key = DeriveKey(password, salt, manifest.KdfIterations);
        // AesGcm's largest nonce is 12 bytes and its largest tag 16. The nonce is random for every
        // export.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        // GCM output is exactly as long as its input.
        var ciphertext = new byte[plaintext.Length];
        using (var aes = new AesGcm(key, tag.Length))
        {
            aes.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData(manifest));
        }

        CryptographicOperations.ZeroMemory(key);
        manifest.Nonce = Convert.ToBase64String(nonce);
        manifest.Tag = Convert.ToBase64String(tag);
        return ciphertext;
    }

    /// <summary>
    /// Returns null for a wrong password or a changed package; both fail the AES-GCM tag check.
    /// </summary>
    private static DecryptedDatabase? Decrypt(TeachingDataPackageUnlockMaterial material, TeachingDataPackageManifest manifest)
    {
        byte[] ciphertext;
        try
        {
            using var zip = ZipFile.OpenRead(material.Path);
            var entry = zip.GetEntry(TeachingDataPackageFormat.DatabaseEntry)
                ?? throw new TeachingDataTransferException(TeachingDataTransferCodes.PackageInvalid, "The package holds no teaching database.");
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            ciphertext = buffer.ToArray();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            throw new TeachingDataTransferException(TeachingDataTransferCodes.PackageInvalid, "The package could not be read.");
        }

        // Uses the salt from the unlock material, not from the manifest. If the two differ, the
        // key differs and the tag check fails.
        var key = DeriveKey(material.Secret, material.PasswordSalt, manifest.KdfIterations);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            aes.Decrypt(Convert.FromBase64String(manifest.Nonce), ciphertext, Convert.FromBase64String(manifest.Tag), plaintext, AssociatedData(manifest));
            return new DecryptedDatabase(plaintext);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Iterations below 1 are raised to 1, and a null password counts as empty. The 32-byte key
    /// selects AES-256.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, salt, Math.Max(iterations, 1), HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// For format 1, password version 1, 210,000 iterations and schema 7 this is
    /// "1|1|&lt;salt&gt;|210000|7". Changing any of these fields makes decryption fail.
    /// </summary>
    private static byte[] AssociatedData(TeachingDataPackageManifest manifest) =>
        Encoding.UTF8.GetBytes(string.Join("|", manifest.FormatVersion, manifest.PasswordVersion, manifest.PasswordSalt, manifest.KdfIterations, manifest.MaximumSchemaVersion));

    private static void Snapshot(string sourcePath, string snapshotPath)
    {
        // Pooling is off so neither file keeps an open handle after the snapshot.
        using var source = TeachingDatabaseConnectionPolicy.Create(sourcePath, SqliteOpenMode.ReadOnly, pooling: false);
        using var destination = TeachingDatabaseConnectionPolicy.Create(snapshotPath, SqliteOpenMode.ReadWriteCreate, pooling: false);
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// A database counts as holding teaching data once it has a classroom or a material.
    /// </summary>
    private static bool HasTeachingData(string databasePath)
    {
        if (!File.Exists(databasePath))
        {
            return false;
        }

        using var connection = TeachingDatabaseConnectionPolicy.Create(databasePath, SqliteOpenMode.ReadOnly, pooling: false);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT (SELECT COUNT(*) FROM classrooms) + (SELECT COUNT(*) FROM materials);";
        try
        {
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
        catch (SqliteException)
        {
            return true;
        }
    }

    private static async Task WriteEntryAsync(ZipArchive zip, string name, byte[] data, CancellationToken cancellationToken)
    {
        await using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        await stream.WriteAsync(data, cancellationToken);
    }

    /// <summary>
    /// Dispose zeroes Bytes in place, so the array must not be used afterwards.
    /// </summary>
    private sealed class DecryptedDatabase(byte[] bytes) : IDisposable
    {
        public byte[] Bytes { get; } = bytes;

        public void Dispose() => CryptographicOperations.ZeroMemory(Bytes);
    }
}
