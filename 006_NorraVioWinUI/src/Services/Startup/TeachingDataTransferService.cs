/*
 * Exports the active teaching database to a file, and registers an external database file as the
 * default profile. Export uses SQLite's online backup to write a uniquely named temporary file
 * beside the destination. It checks that file with quick_check and only then moves it over the
 * destination, so a failed export leaves no partial file. Import first validates the file
 * read-only, requiring a passing integrity check and a user_profiles table. It then hands the file
 * to the profile service, but skips registration when the file already is the active profile.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record TeachingDataTransferResult(
    bool Success,
    string SafeMessage,
    string? Path = null,
    DataProfileDescriptor? Profile = null);

public sealed class TeachingDataTransferService(
    IDatabaseConnectionFactory connectionFactory,
    ITeachingDataProfileService profiles) : ITeachingDataTransferService
{
    public TeachingDataTransferResult Export(string destinationPath)
    {
        var destination = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("The export destination is unavailable."));
        // The random suffix keeps repeated exports from colliding, and because the temporary file
        // shares the destination's directory, the final move stays on the same volume.
        var temporary = destination + ".exporting-" + Guid.NewGuid().ToString("N");

        try
        {
            // Pooling=False releases the file handle when each connection is disposed, which the
            // later verification, move or delete of the temporary file depends on.
            using (var source = connectionFactory.OpenConnection())
            using (var target = new SqliteConnection("Data Source=" + temporary + ";Mode=ReadWriteCreate;Pooling=False"))
            {
                target.Open();
                source.BackupDatabase(target);
            }

            using (var verification = new SqliteConnection("Data Source=" + temporary + ";Mode=ReadOnly;Pooling=False"))
            {
                verification.Open();
                using var command = verification.CreateCommand();
                command.CommandText = "PRAGMA quick_check;";
                // quick_check returns the single value "ok" when it finds no problems; any other
                // text, or no result, counts as failure.
                if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The exported database did not pass its integrity check.");
                }
            }

            File.Move(temporary, destination, overwrite: true);
            return new TeachingDataTransferResult(
                true,
                "Teaching data was exported as a consistent SQLite backup.",
                destination);
        }
        catch
        {
            // Any failure, including a failed integrity check, removes the temporary file and
            // rethrows the original exception.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }

            throw;
        }
    }

    public TeachingDataTransferResult RegisterImport(string sourcePath)
    {
        var source = Path.GetFullPath(sourcePath);
        ValidateImport(source);

        var active = profiles.GetDefaultProfile();
        // Paths are compared case-insensitively, so the active file chosen with different letter
        // casing is reported as already active without re-registering.
        if (active is not null && string.Equals(active.DatabasePath, source, StringComparison.OrdinalIgnoreCase))
        {
            return new TeachingDataTransferResult(
                true,
                "The selected database is already the active teaching-data profile.",
                source,
                active);
        }

        var descriptor = profiles.RegisterExisting(
            source,
            Path.GetFileNameWithoutExtension(source),
            DataProfileSourceKind.Imported,
            makeDefault: true);

        // The profile service's availability state is the final gate; an unusable file surfaces as
        // an exception, never as a result with Success false.
        if (descriptor.AvailabilityState != DataProfileAvailabilityState.Available)
        {
            throw new InvalidDataException("The selected file is not a usable NorraVio database.");
        }

        return new TeachingDataTransferResult(
            true,
            "The imported teaching-data profile will become active after restarting the application.",
            source,
            descriptor);
    }

    private static void ValidateImport(string source)
    {
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The selected teaching database does not exist.", source);
        }

        using var connection = new SqliteConnection("Data Source=" + source + ";Mode=ReadOnly;Pooling=False");
        connection.Open();

        using (var integrity = connection.CreateCommand())
        {
            integrity.CommandText = "PRAGMA quick_check;";
            if (!string.Equals(integrity.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The selected teaching database is corrupt.");
            }
        }

        using var tableProbe = connection.CreateCommand();
        tableProbe.CommandText = """
SELECT COUNT(*)
FROM sqlite_master
WHERE type = 'table' AND name = 'user_profiles';
""";
        // Exactly one table named user_profiles is required for the file to be accepted as this
        // application's database.
        if (Convert.ToInt32(tableProbe.ExecuteScalar()) != 1)
        {
            throw new InvalidDataException("The selected file is not a NorraVio database.");
        }
    }
}
