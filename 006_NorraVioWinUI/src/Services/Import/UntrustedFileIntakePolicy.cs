using System.IO.Compression;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Checks a file from outside before any parser opens it: it must exist, stay under the size
/// limit, start with the signature its extension promises, and, for ZIP-based documents, not
/// expand into an archive bomb.
/// </summary>
public static class UntrustedFileIntakePolicy
{
    public const long MaximumFileBytes = 512L * 1024 * 1024;
    public const int MaximumArchiveEntries = 10_000;
    public const long MaximumArchiveExpandedBytes = 1024L * 1024 * 1024;
    public const int MaximumCompressionRatio = 200;

    private static readonly byte[] Zip = "PK"u8.ToArray();
    private static readonly Dictionary<string, byte[][]> Signatures = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = [Zip],
        [".odt"] = [Zip],
        [".pptx"] = [Zip],
        [".xlsx"] = [Zip],
        [".pdf"] = ["%PDF"u8.ToArray()],
        [".png"] = [[0x89, 0x50, 0x4E, 0x47]],
        [".jpg"] = [[0xFF, 0xD8, 0xFF]],
        [".jpeg"] = [[0xFF, 0xD8, 0xFF]],
        [".gif"] = ["GIF8"u8.ToArray()],
        [".wav"] = ["RIFF"u8.ToArray()],
        [".flac"] = ["fLaC"u8.ToArray()],
        [".ogg"] = ["OggS"u8.ToArray()],
        [".webm"] = [[0x1A, 0x45, 0xDF, 0xA3]],
        [".mp3"] = ["ID3"u8.ToArray(), [0xFF, 0xFB], [0xFF, 0xF3], [0xFF, 0xF2]]
    };

    public static void Validate(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileIntakeException(FileIntakeFailureKind.Missing, "The file could not be found.");
        }

        var info = new FileInfo(filePath);
        if (info.Length > MaximumFileBytes)
        {
            throw new FileIntakeException(FileIntakeFailureKind.TooLarge, "The file is too large to import.");
        }

        var extension = Path.GetExtension(filePath);
        if (Signatures.TryGetValue(extension, out var accepted) && !StartsWithAny(filePath, accepted))
        {
            throw new FileIntakeException(FileIntakeFailureKind.SignatureMismatch, "The file content does not match its file type.");
        }

        if (accepted is not null && accepted.Contains(Zip))
        {
            ValidateArchive(filePath, info.Length);
        }
    }

    private static bool StartsWithAny(string filePath, byte[][] signatures)
    {
        var header = new byte[signatures.Max(signature => signature.Length)];
        int read;
        using (var stream = File.OpenRead(filePath))
        {
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }

        return signatures.Any(signature => read >= signature.Length && header.AsSpan(0, signature.Length).SequenceEqual(signature));
    }

    private static void ValidateArchive(string filePath, long fileLength)
    {
        try
        {
            using var archive = ZipFile.OpenRead(filePath);
            if (archive.Entries.Count > MaximumArchiveEntries)
            {
                throw new FileIntakeException(FileIntakeFailureKind.UnsafeArchive, "The document contains too many parts.");
            }

            long expanded = 0;
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.FullName))
                {
                    throw new FileIntakeException(FileIntakeFailureKind.UnsafeArchive, "The document contains an unsafe part name.");
                }

                expanded += entry.Length;
                if (expanded > MaximumArchiveExpandedBytes ||
                    (entry.CompressedLength > 0 && entry.Length / entry.CompressedLength > MaximumCompressionRatio))
                {
                    throw new FileIntakeException(FileIntakeFailureKind.UnsafeArchive, "The document expands to an unsafe size.");
                }
            }

            if (fileLength > 0 && expanded / fileLength > MaximumCompressionRatio)
            {
                throw new FileIntakeException(FileIntakeFailureKind.UnsafeArchive, "The document expands to an unsafe size.");
            }
        }
        catch (InvalidDataException)
        {
            throw new FileIntakeException(FileIntakeFailureKind.UnsafeArchive, "The document archive is damaged.");
        }
    }
}
