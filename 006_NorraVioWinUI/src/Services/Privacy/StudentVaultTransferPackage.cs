/*
 * Builds and reads a password-protected, chunked container used to move vault records between
 * installations. Writer derives a wrapping key from the password with PBKDF2, wraps a random
 * package key with AES-GCM inside a plaintext JSON header, then frames the manifest, records and a
 * trailer into one byte stream. That stream is cut into 1 MiB chunks, and each chunk is sealed
 * with AES-GCM under the package key. The associated data of every chunk binds the package id, a
 * hash of the exact header bytes, the chunk index, a final flag and a hash of the previous chunk.
 * Reader checks the header without a password, unwraps the key, then DecryptedChunkReader streams
 * plaintext across chunk boundaries while the manifest and record frames are hashed and compared
 * with the digest in the trailer. Writer calls must run in this order: constructor, WriteManifest,
 * WriteRecord per record, Complete, then Dispose.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Holds the format constants and shared helpers. Writer and Reader use the same AAD builders,
/// Chain and Decode, so any change to a helper's byte layout must be made on both sides, or
/// existing packages stop opening.
/// </summary>
internal static class StudentVaultTransferPackage
{
    /// <summary>
    /// Written as the int32 after the magic bytes. Reader rejects any other value as unsupported
    /// before it parses the header.
    /// </summary>
    internal const int ContainerVersion = 1;
    /// <summary>
    /// ValidateHeader compares this and FormatName ordinally, so any difference in case or
    /// whitespace rejects the header.
    /// </summary>
    internal const string FormatVersion = "1.0";
    internal const string FormatName = "NorraVio.StudentVaultTransfer";
    /// <summary>
    /// The iteration bounds are enforced in three places. CalibrateIterations clamps to them, the
    /// Writer constructor rejects values outside them, and ValidateHeader rejects out-of-range
    /// headers before any PBKDF2 work. A header therefore cannot make the reader run more than two
    /// million iterations.
    /// </summary>
    internal const int MinimumIterations = 250_000;
    internal const int DefaultIterations = 600_000;
    internal const int MaximumIterations = 2_000_000;
    /// <summary>
    /// Fixed plaintext size of every non-final chunk. It is also written into the header and into
    /// the wrapper AAD, and ValidateHeader refuses any other value, so changing it makes earlier
    /// packages unreadable.
    /// </summary>
    internal const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// Size caps are checked on both write and read. On the read side each claimed length is
    /// checked against its cap before a buffer of that length is allocated.
    /// </summary>
    internal const int MaximumHeaderBytes = 64 * 1024;
    internal const int MaximumManifestBytes = 16 * 1024 * 1024;
    internal const int MaximumRecordMetadataBytes = 64 * 1024;
    internal const long MaximumRecordBytes = 256L * 1024 * 1024;
    internal const long MaximumPayloadBytes = 64L * 1024 * 1024 * 1024;
    /// <summary>
    /// Bounds both the manifest's RecordCount and the number of frames Writer accepts.
    /// </summary>
    internal const int MaximumRecords = 10_000_000;
    /// <summary>
    /// Checked before each chunk is encrypted or read.
    /// </summary>
    internal const int MaximumChunks = 1_000_000;

    /// <summary>
    /// These are the first eight bytes of every package, and Reader compares them before reading
    /// anything else.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TAIVAULT");
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. The header hash
    /// covers the exact serialized bytes these options produce.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Times 50,000 PBKDF2-SHA256 iterations on this machine, scales the count linearly to a 500 ms
    /// target, then clamps it to the supported range. Example: 40 ms gives 50,000 × 12.5 = 625,000.
    /// A 5 ms run gives 5,000,000, which is clamped to 2,000,000. A 250 ms run gives 100,000, which
    /// is raised to 250,000.
    /// </summary>
    internal static int CalibrateIterations()
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        byte[]? derived = null;
        try
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            derived = Rfc2898DeriveBytes.Pbkdf2(
                "NorraVio transfer KDF calibration",
                salt,
                50_000,
                HashAlgorithmName.SHA256,
                32);
            stopwatch.Stop();

            // Floors the elapsed time at 1 ms so a very fast run cannot divide by zero. At 1 ms
            // the formula gives 25,000,000, which is then clamped.
            var elapsed = Math.Max(1, stopwatch.Elapsed.TotalMilliseconds);
            var iterations = (int)Math.Round(50_000 * (500.0 / elapsed), MidpointRounding.AwayFromZero);
            return Math.Clamp(iterations, MinimumIterations, MaximumIterations);
        }
        finally
        {
            // The salt and derived bytes only served as work to time, so both are cleared.
            CryptographicOperations.ZeroMemory(salt);
            if (derived != null)
                CryptographicOperations.ZeroMemory(derived);
        }
    }

    /// <summary>
    /// Accepts a header only if the format strings, algorithm names, chunk size and KDF bounds
    /// match what Writer emits, PayloadLength is 0, CreatedAtUtc is set and no recovery key is
    /// present.
    /// </summary>
    private static void ValidateHeader(PackageHeader header)
    {
        if (!string.Equals(header.Format, FormatName, StringComparison.Ordinal) ||
            !string.Equals(header.FormatVersion, FormatVersion, StringComparison.Ordinal) ||
            !string.Equals(header.Kdf.Algorithm, "PBKDF2-HMAC-SHA256", StringComparison.Ordinal) ||
            !string.Equals(header.PayloadAlgorithm, "AES-256-GCM-CHUNKED", StringComparison.Ordinal) ||
            header.ChunkSize != ChunkSize ||
            header.PayloadLength != 0 ||
            header.Kdf.Iterations < MinimumIterations ||
            header.Kdf.Iterations > MaximumIterations ||
            header.CreatedAtUtc == default ||
            header.RecoveryWrappedPek is not null)
        {
            // Picks the error code from the iteration count alone. Example: valid strings with
            // 100,000 iterations give KdfRejected, while 600,000 iterations with a wrong format
            // name give HeaderInvalid.
            throw new StudentVaultTransferException(
                header.Kdf.Iterations is >= MinimumIterations and <= MaximumIterations
                    ? "StudentVaultTransfer.HeaderInvalid"
                    : "StudentVaultTransfer.KdfRejected",
                "The package header contains unsupported or invalid cryptographic parameters.");
        }

        // Decodes each base64 field only to check its length and discards the bytes. The
        // constructor and UnlockPek decode them again when they need them. Bad base64 or a wrong
        // size throws HeaderInvalid.
        _ = Decode(header.PackageId, 32, "StudentVaultTransfer.HeaderInvalid");
        _ = Decode(header.Kdf.Salt, 32, "StudentVaultTransfer.HeaderInvalid");
        _ = Decode(header.PasswordWrappedPek.Nonce, 12, "StudentVaultTransfer.HeaderInvalid");
        _ = Decode(header.PasswordWrappedPek.Ciphertext, 32, "StudentVaultTransfer.HeaderInvalid");
        _ = Decode(header.PasswordWrappedPek.Tag, 16, "StudentVaultTransfer.HeaderInvalid");
    }

    /// <summary>
    /// Requires a RecordCount in range, a descriptor list of exactly that length, and unique
    /// references under ordinal comparison. Example: RecordCount 3 with references a, b, a yields 2
    /// distinct values, so the manifest is rejected.
    /// </summary>
    private static void ValidateManifest(StudentVaultTransferManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.LogicalVaultId) ||
            manifest.LogicalVaultId.Length > 128 ||
            manifest.VaultSchemaVersion != 1 ||
            manifest.TransferSchemaVersion != 1 ||
            manifest.RecordCount is < 0 or > MaximumRecords ||
            manifest.RecordDescriptors.Count != manifest.RecordCount ||
            manifest.RecordDescriptors
                .Select(x => x.Reference)
                .Distinct(StringComparer.Ordinal)
                .Count() != manifest.RecordCount)
        {
            throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The encrypted package manifest is inconsistent.");
        }

        // Checks each descriptor with the same rules that are applied later to every record frame
        // read from the payload.
        foreach (var descriptor in manifest.RecordDescriptors)
            ValidateRecordMetadata(descriptor);
    }

    /// <summary>
    /// Bounds the descriptor strings and versions. A default CreatedAtUtc, which deserialization
    /// leaves when the property is absent, is rejected.
    /// </summary>
    private static void ValidateRecordMetadata(StudentVaultTransferRecordMetadata value)
    {
        if (string.IsNullOrWhiteSpace(value.Reference) ||
            value.Reference.Length > 256 ||
            string.IsNullOrWhiteSpace(value.OwnerKind) ||
            value.OwnerKind.Length > 128 ||
            string.IsNullOrWhiteSpace(value.OwnerId) ||
            value.OwnerId.Length > 256 ||
            value.PayloadSchemaVersion is < 1 or > 1000 ||
            value.RecordVersion < 1 ||
            value.CreatedAtUtc == default)
        {
            throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A package record descriptor is invalid.");
        }
    }

    /// <summary>
    /// Export-side check: the password must be non-null and at least 12 UTF-16 characters. The
    /// Writer constructor calls it before the output is created.
    /// </summary>
    private static void ValidatePassword(string password)
    {
        if (password is null || password.Length < 12)
            throw new StudentVaultTransferException("StudentVaultTransfer.ExportFailed", "Use at least 12 characters for the transfer password.");
    }

    /// <summary>
    /// Rejects only null. The password length is not checked here.
    /// </summary>
    private static void ValidatePasswordForUnlock(string? password)
    {
        if (password is null)
            throw new StudentVaultTransferException("StudentVaultTransfer.PackageUnlockFailed", "A transfer password is required.");
    }

    /// <summary>
    /// Builds the associated data for the wrapped package key, binding it to the package id, salt,
    /// iteration count and chunk size. Reader rebuilds this from the header, so editing any of
    /// those header fields makes the unwrap fail just as a wrong password would. Numbers are
    /// formatted with the invariant culture so the text is identical on every locale.
    /// </summary>
    private static byte[] WrapperAad(byte[] packageId, byte[] salt, int iterations) =>
        Encoding.UTF8.GetBytes($"TAIVAULT|1|{Convert.ToBase64String(packageId)}|PBKDF2-HMAC-SHA256|{Convert.ToBase64String(salt)}|{iterations.ToString(System.Globalization.CultureInfo.InvariantCulture)}|AES-256-GCM-CHUNKED|{ChunkSize.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

    /// <summary>
    /// Builds the associated data for one chunk: package id, SHA-256 of the raw header bytes, chunk
    /// index, the previous chunk's chain value (32 zero bytes for chunk 0) and the final flag. A
    /// swapped, repeated or dropped chunk, or one taken from another package, changes this string
    /// and fails AES-GCM authentication.
    /// </summary>
    private static byte[] ChunkAad(byte[] packageId, byte[] headerHash, int index, byte[] previous, bool final) =>
        Encoding.UTF8.GetBytes($"TAIVAULT|1|{Convert.ToBase64String(packageId)}|{Convert.ToBase64String(headerHash)}|{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{Convert.ToBase64String(previous)}|{(final ? "1" : "0")}");

    /// <summary>
    /// Hashes a chunk's index, final flag, nonce, ciphertext and tag into the 32-byte value fed
    /// into the next chunk's AAD. Writer computes it after emitting a chunk and
    /// DecryptedChunkReader after decrypting one, so both must hash the same fields in the same
    /// order.
    /// </summary>
    private static byte[] Chain(int index, bool final, byte[] nonce, byte[] cipher, byte[] tag)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The index is hashed as 4 little-endian bytes, the same encoding as the chunk frame.
        Span<byte> indexBytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(indexBytes, index);
        hash.AppendData(indexBytes);
        Span<byte> finalByte = stackalloc byte[] { (byte)(final ? 1 : 0) };
        hash.AppendData(finalByte);
        hash.AppendData(nonce);
        hash.AppendData(cipher);
        hash.AppendData(tag);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Base64-decodes a value and requires an exact byte length. A wrong length is routed through
    /// FormatException, so malformed text and a wrong size surface as the same
    /// StudentVaultTransferException with the caller's code. A null value is treated as empty text
    /// and fails the length check.
    /// </summary>
    private static byte[] Decode(string value, int length, string code)
    {
        try
        {
            var bytes = Convert.FromBase64String(value ?? "");
            if (bytes.Length != length)
            {
                // Clears the wrong-sized bytes before they are dropped.
                CryptographicOperations.ZeroMemory(bytes);
                throw new FormatException();
            }
            return bytes;
        }
        catch (FormatException ex)
        {
            throw new StudentVaultTransferException(code, "The package contains invalid cryptographic metadata.", ex);
        }
    }

    /// <summary>
    /// Null or whitespace becomes "unknown", and longer strings are cut to their first 64
    /// characters. Example: a 70-character version keeps characters 0 to 63.
    /// </summary>
    private static string SafeVersion(string value) =>
        string.IsNullOrWhiteSpace(value) ? "unknown" : value.Length <= 64 ? value : value[..64];

    /// <summary>
    /// Reads exactly four bytes as a little-endian int32. A short stream throws PackageTruncated
    /// instead of returning a partial value.
    /// </summary>
    private static int ReadInt32(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[4];
        ReadExactly(stream, bytes, "StudentVaultTransfer.PackageTruncated");
        return BinaryPrimitives.ReadInt32LittleEndian(bytes);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. A zero return means the
    /// stream ended before the span was filled, which is reported with the caller's code.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> destination, string code)
    {
        var read = 0;
        while (read < destination.Length)
        {
            var count = stream.Read(destination[read..]);
            if (count == 0)
                throw new StudentVaultTransferException(code, "The package is truncated.");
            read += count;
        }
    }

    /// <summary>
    /// Plaintext JSON header stored in front of the chunks and readable without the password.
    /// Reader hashes its raw bytes into every chunk's AAD, so no byte of it can change without
    /// breaking decryption.
    /// </summary>
    internal sealed class PackageHeader
    {
        public string Format { get; set; } = "";
        public string FormatVersion { get; set; } = "";
        public string PackageId { get; set; } = "";
        public DateTimeOffset CreatedAtUtc { get; set; }
        public string ApplicationVersion { get; set; } = "";
        public KdfHeader Kdf { get; set; } = new();
        /// <summary>
        /// Holds the package key encrypted under the PBKDF2 key, as base64 nonce, ciphertext and
        /// tag.
        /// </summary>
        public WrappedKeyHeader PasswordWrappedPek { get; set; } = new();
        public object? RecoveryWrappedPek { get; set; }
        public string PayloadAlgorithm { get; set; } = "";
        public int ChunkSize { get; set; }
        public long PayloadLength { get; set; }
    }

    internal sealed class KdfHeader
    {
        public string Algorithm { get; set; } = "";
        public string Salt { get; set; } = "";
        public int Iterations { get; set; }
    }

    /// <summary>
    /// ValidateHeader requires these fields to decode to 12, 32 and 16 bytes respectively.
    /// </summary>
    internal sealed class WrappedKeyHeader
    {
        public string Nonce { get; set; } = "";
        public string Ciphertext { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    /// <summary>
    /// Streams one package to the output. The constructor writes the container prefix and header,
    /// WriteManifest and WriteRecord append framed plaintext, and Complete appends the trailer and
    /// seals the last chunk. Chunks are encrypted as the 1 MiB buffer fills, with one full chunk
    /// held back so the last one can be flagged final. Disposing without Complete drops the held
    /// and partial chunks, which leaves no final chunk, and Reader rejects such a package as
    /// truncated.
    /// </summary>
    internal sealed class Writer : IDisposable
    {
        private readonly Stream _stream;
        private readonly byte[] _pek;
        private readonly byte[] _packageId;
        private readonly byte[] _headerHash;
        /// <summary>
        /// Covers the manifest and record frames only. The trailer frame is written unhashed
        /// because it carries this digest.
        /// </summary>
        private readonly IncrementalHash _payloadHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        /// <summary>
        /// Gathers plaintext up to ChunkSize. _pendingChunk holds the last full chunk until more
        /// data shows that it is not final.
        /// </summary>
        private readonly MemoryStream _chunk = new(ChunkSize);
        private byte[]? _pendingChunk;
        /// <summary>
        /// Chain value of the previous chunk. It is 32 zero bytes before chunk 0, the same start
        /// value DecryptedChunkReader uses.
        /// </summary>
        private byte[] _chain = new byte[32];
        private int _chunkIndex;
        private int _recordCount;
        /// <summary>
        /// Total plaintext framed so far, trailer frame included. Complete uses it to predict the
        /// chunk count.
        /// </summary>
        private long _payloadBytes;
        private bool _completed;

        /// <summary>
        /// Validates the password and iteration count before creating the output, so bad inputs
        /// never leave a file behind.
        /// </summary>
        internal Writer(string path, string password, int iterations, string applicationVersion, IStudentVaultTransferOutputStreamFactory? outputFactory = null)
        {
            ValidatePassword(password);
            if (iterations is < MinimumIterations or > MaximumIterations)
            {
                throw new StudentVaultTransferException(
                    "StudentVaultTransfer.KdfRejected",
                    "The transfer key-derivation work factor is outside the supported range.");
            }

            _stream = (outputFactory ?? new FileStudentVaultTransferOutputStreamFactory()).CreateNew(path);
            // This key encrypts every chunk. Only its password-wrapped form is written, and
            // Dispose clears it.
            _pek = RandomNumberGenerator.GetBytes(32);
            _packageId = RandomNumberGenerator.GetBytes(32);
            var salt = RandomNumberGenerator.GetBytes(32);
            // Derives the wrapping key with PBKDF2-HMAC-SHA256 from the password and a fresh
            // 32-byte salt, so the same password gives a different key for every package.
            var wrapKey = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var encryptedPek = new byte[32];
            var tag = new byte[16];

            try
            {
                using var wrapper = new AesGcm(wrapKey, 16);
                // Encrypts the 32-byte package key with a random 12-byte nonce and a 16-byte tag.
                // WrapperAad makes the KDF parameters stored in the header part of the
                // authenticated data.
                wrapper.Encrypt(nonce, _pek, encryptedPek, tag, WrapperAad(_packageId, salt, iterations));

                var header = new PackageHeader
                {
                    Format = FormatName,
                    FormatVersion = FormatVersion,
                    PackageId = Convert.ToBase64String(_packageId),
                    CreatedAtUtc = DateTimeOffset.UtcNow,
                    ApplicationVersion = SafeVersion(applicationVersion),
                    Kdf = new KdfHeader
                    {
                        Algorithm = "PBKDF2-HMAC-SHA256",
                        Salt = Convert.ToBase64String(salt),
                        Iterations = iterations,
                    },
                    PasswordWrappedPek = new WrappedKeyHeader
                    {
                        Nonce = Convert.ToBase64String(nonce),
                        Ciphertext = Convert.ToBase64String(encryptedPek),
                        Tag = Convert.ToBase64String(tag),
                    },
                    PayloadAlgorithm = "AES-256-GCM-CHUNKED",
                    ChunkSize = ChunkSize,
                    PayloadLength = 0,
                };
                // These serialized bytes are exactly the bytes written and hashed. Reader hashes
                // the bytes it reads rather than a re-serialization, so the two hashes match only
                // if the header is unchanged.
                var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, JsonOptions);
                if (headerBytes.Length > MaximumHeaderBytes)
                    throw new StudentVaultTransferException("StudentVaultTransfer.HeaderInvalid", "The package header is too large.");
                // This header hash enters every chunk's AAD and ties the payload to this exact
                // header.
                _headerHash = SHA256.HashData(headerBytes);
                // Container prefix, all unencrypted: 8 magic bytes, an int32 container version, an
                // int32 header length, then the header JSON.
                _stream.Write(Magic);
                StudentVaultTransferPackage.WriteInt32(_stream, ContainerVersion);
                StudentVaultTransferPackage.WriteInt32(_stream, headerBytes.Length);
                _stream.Write(headerBytes);
                CryptographicOperations.ZeroMemory(headerBytes);
            }
            finally
            {
                // Temporary key material is cleared on both success and failure. The package id
                // and package key stay in fields for chunk encryption.
                CryptographicOperations.ZeroMemory(salt);
                CryptographicOperations.ZeroMemory(wrapKey);
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(encryptedPek);
                CryptographicOperations.ZeroMemory(tag);
            }
        }

        /// <summary>
        /// Must be called before any WriteRecord, because the reader expects the manifest marker
        /// first. The frame holds the marker, an int32 length and the JSON, and all of it goes into
        /// the payload hash.
        /// </summary>
        internal void WriteManifest(StudentVaultTransferManifest manifest)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            // Rejects an empty manifest or one over 16 MiB, the same bound the reader checks
            // before allocating.
            if (bytes.Length is <= 0 or > MaximumManifestBytes)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The encrypted manifest is outside supported bounds.");
            WriteHashedByte(0x4D); // M
            WriteHashedInt32(bytes.Length);
            WriteHashed(bytes);
            CryptographicOperations.ZeroMemory(bytes);
        }

        /// <summary>
        /// Appends one record frame: marker, int32 descriptor length, descriptor JSON, int64
        /// payload length, then the payload. The reader bounds that int64 by MaximumRecordBytes
        /// before it reads the payload.
        /// </summary>
        internal void WriteRecord(StudentVaultTransferRecordMetadata metadata, ReadOnlySpan<byte> payload)
        {
            // Checks the count before incrementing it, so at most MaximumRecords frames are
            // written.
            if (_recordCount >= MaximumRecords || payload.Length > MaximumRecordBytes)
                throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A Vault record is outside supported bounds.");
            var descriptor = JsonSerializer.SerializeToUtf8Bytes(metadata, JsonOptions);
            if (descriptor.Length is <= 0 or > MaximumRecordMetadataBytes)
                throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A Vault record descriptor is outside supported bounds.");
            WriteHashedByte(0x52); // R
            WriteHashedInt32(descriptor.Length);
            WriteHashed(descriptor);
            WriteHashedInt64(payload.Length);
            WriteHashed(payload);
            // Counted only after the whole frame is buffered. Complete compares this total with
            // the caller's expected count.
            _recordCount++;
            CryptographicOperations.ZeroMemory(descriptor);
        }

        /// <summary>
        /// Returns immediately once a previous call has finished. Throws, before any trailer is
        /// written, if the number of records written differs from expectedRecords.
        /// </summary>
        internal void Complete(int expectedRecords)
        {
            if (_completed)
                return;
            if (_recordCount != expectedRecords)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The exported record count changed during package creation.");
            // Takes the final digest of all manifest and record frame bytes. This resets
            // _payloadHash, so nothing written after this point is hashed.
            var digest = _payloadHash.GetHashAndReset();
            // The count covers every chunk before the final one, including any chunk boundary
            // that the trailer frame itself crosses. Its length depends on the count, so the
            // count is recomputed until it is stable.
            var dataChunkCount = 0;
            byte[] trailerBytes;
            while (true)
            {
                // The trailer JSON holds the marker, record count, number of non-final chunks and
                // the base64 payload digest, and the reader checks all four.
                var trailer = new StudentVaultTransferTrailer
                {
                    Marker = "TAIVAULT-END",
                    RecordCount = _recordCount,
                    DataChunkCount = dataChunkCount,
                    PayloadSha256 = Convert.ToBase64String(digest),
                };
                trailerBytes = JsonSerializer.SerializeToUtf8Bytes(trailer, JsonOptions);
                // The trailer frame adds one marker byte and a 4-byte length.
                var count = (int)((_payloadBytes + 5 + trailerBytes.Length - 1) / ChunkSize);
                // Stops when the count written into the JSON reproduces itself. A change such as 9
                // to 10 adds a digit to the JSON, which can move T across a chunk boundary and
                // then needs another pass.
                if (count == dataChunkCount)
                    break;
                CryptographicOperations.ZeroMemory(trailerBytes);
                dataChunkCount = count;
            }
            // The trailer frame uses the unhashed writers, so it stays outside the digest it
            // carries.
            WriteByte(0x54); // T
            WriteInt32(trailerBytes.Length);
            WriteRaw(trailerBytes);
            // Runs after the trailer is written, so the trailer bytes land in the chunk flagged
            // final.
            FlushFinal();
            // A FileStream is flushed through to disk, and other streams get a normal Flush.
            if (_stream is FileStream fileStream)
                fileStream.Flush(flushToDisk: true);
            else
                _stream.Flush();
            // Set only after the flush succeeds. An exception earlier leaves it false.
            _completed = true;
            CryptographicOperations.ZeroMemory(digest);
            CryptographicOperations.ZeroMemory(trailerBytes);
        }

        /// <summary>
        /// The hashed writers feed the same bytes to the payload digest and to the chunk buffer,
        /// with integers in little-endian order. This matches the Hashed reads of
        /// DecryptedChunkReader.
        /// </summary>
        private void WriteHashedByte(byte value)
        {
            Span<byte> bytes = stackalloc byte[] { value };
            _payloadHash.AppendData(bytes);
            WriteRaw(bytes);
        }

        private void WriteHashedInt32(int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            _payloadHash.AppendData(bytes);
            WriteRaw(bytes);
        }

        private void WriteHashedInt64(long value)
        {
            Span<byte> bytes = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
            _payloadHash.AppendData(bytes);
            WriteRaw(bytes);
        }

        private void WriteHashed(ReadOnlySpan<byte> value)
        {
            _payloadHash.AppendData(value);
            WriteRaw(value);
        }

        /// <summary>
        /// WriteByte and WriteInt32 skip the digest. Complete uses them for the trailer frame.
        /// </summary>
        private void WriteByte(byte value)
        {
            Span<byte> bytes = stackalloc byte[] { value };
            WriteRaw(bytes);
        }

        private void WriteInt32(int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            WriteRaw(bytes);
        }

        /// <summary>
        /// Counts bytes against the 64 GiB cap with checked arithmetic, then copies them into the
        /// chunk buffer in pieces that fill it to exactly ChunkSize. When the buffer fills, the
        /// previously held chunk is encrypted as non-final and the new full chunk becomes the held
        /// one. Example: writing 2.5 MiB into an empty writer encrypts chunk 0, holds chunk 1 and
        /// leaves 0.5 MiB buffered.
        /// </summary>
        private void WriteRaw(ReadOnlySpan<byte> value)
        {
            _payloadBytes = checked(_payloadBytes + value.Length);
            if (_payloadBytes > MaximumPayloadBytes)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The package payload exceeds the supported size.");
            while (!value.IsEmpty)
            {
                var count = Math.Min(ChunkSize - (int)_chunk.Length, value.Length);
                _chunk.Write(value[..count]);
                value = value[count..];
                if (_chunk.Length == ChunkSize)
                {
                    if (_pendingChunk is not null)
                    {
                        EncryptChunk(_pendingChunk, final: false);
                        CryptographicOperations.ZeroMemory(_pendingChunk);
                    }
                    // ToArray copies the buffer, so SetLength(0) can reuse the MemoryStream for
                    // the next chunk.
                    _pendingChunk = _chunk.ToArray();
                    _chunk.SetLength(0);
                }
            }
        }

        /// <summary>
        /// Decides which plaintext is sealed as final. With a held chunk and buffered bytes, the
        /// held chunk goes out non-final and the buffered bytes become final. With only a held
        /// chunk, as when the data ends exactly on a chunk boundary, that chunk is final. The
        /// trailer frame is at least five bytes, so by the time Complete calls this there is always
        /// something to seal.
        /// </summary>
        private void FlushFinal()
        {
            if (_pendingChunk is not null && _chunk.Length > 0)
            {
                EncryptChunk(_pendingChunk, final: false);
                CryptographicOperations.ZeroMemory(_pendingChunk);
                _pendingChunk = null;
            }
            var final = _chunk.Length > 0 ? _chunk.ToArray() : _pendingChunk ?? Array.Empty<byte>();
            if (final.Length == 0)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The package did not contain an authenticated trailer.");
            EncryptChunk(final, final: true);
            CryptographicOperations.ZeroMemory(final);
            _pendingChunk = null;
            _chunk.SetLength(0);
        }

        /// <summary>
        /// Seals one chunk with a fresh random 12-byte nonce under the package key. It writes the
        /// frame as int32 index, final byte, int32 ciphertext length, nonce, ciphertext and 16-byte
        /// tag. The chain and index advance only after the frame is written, so the AAD of chunk n
        /// always uses the chain of chunk n−1.
        /// </summary>
        private void EncryptChunk(byte[] plaintext, bool final)
        {
            if (_chunkIndex >= MaximumChunks)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The package contains too many chunks.");
            var nonce = RandomNumberGenerator.GetBytes(12);
            // AES-GCM ciphertext has the plaintext's length, and the final chunk may be shorter
            // than ChunkSize.
            var cipher = new byte[plaintext.Length];
            var tag = new byte[16];
            try
            {
                using var aes = new AesGcm(_pek, 16);
                aes.Encrypt(nonce, plaintext, cipher, tag, ChunkAad(_packageId, _headerHash, _chunkIndex, _chain, final));
                StudentVaultTransferPackage.WriteInt32(_stream, _chunkIndex);
                _stream.WriteByte(final ? (byte)1 : (byte)0);
                StudentVaultTransferPackage.WriteInt32(_stream, cipher.Length);
                _stream.Write(nonce);
                _stream.Write(cipher);
                _stream.Write(tag);
                var newChain = Chain(_chunkIndex, final, nonce, cipher, tag);
                CryptographicOperations.ZeroMemory(_chain);
                _chain = newChain;
                _chunkIndex++;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(cipher);
                CryptographicOperations.ZeroMemory(tag);
            }
        }

        /// <summary>
        /// Disposes the hash, the buffer and the output stream, and clears the key material, header
        /// hash, chain and any held chunk. It does not call Complete.
        /// </summary>
        public void Dispose()
        {
            _payloadHash.Dispose();
            _chunk.Dispose();
            _stream.Dispose();
            CryptographicOperations.ZeroMemory(_pek);
            CryptographicOperations.ZeroMemory(_packageId);
            CryptographicOperations.ZeroMemory(_headerHash);
            CryptographicOperations.ZeroMemory(_chain);
            if (_pendingChunk is not null)
                CryptographicOperations.ZeroMemory(_pendingChunk);
        }
    }

    /// <summary>
    /// Opens a package for reading. The constructor checks the prefix and the header without any
    /// password, and Inspection reports header fields. UnlockAndRead or TryUnlockAndRead then
    /// unwraps the package key and reads the whole payload in one forward pass over the file.
    /// </summary>
    internal sealed class Reader : IDisposable
    {
        private readonly FileStream _stream;
        private readonly PackageHeader _header;
        private readonly byte[] _headerHash;
        private readonly byte[] _packageId;
        private byte[]? _pek;

        internal Reader(string path)
        {
            // Opens the file read-only while letting others read it too. SequentialScan matches
            // the single forward pass.
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
            Span<byte> magic = stackalloc byte[Magic.Length];
            ReadExactly(_stream, magic, "StudentVaultTransfer.PackageTruncated");
            if (!magic.SequenceEqual(Magic))
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "This is not a Student Vault package.");
            // The container version is checked before the header length is trusted.
            if (ReadInt32(_stream) != ContainerVersion)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageUnsupported", "The Student Vault package version is not supported.");
            var headerLength = ReadInt32(_stream);
            // The length is bounded before allocation, so a corrupt prefix cannot request a huge
            // buffer.
            if (headerLength is <= 0 or > MaximumHeaderBytes)
                throw new StudentVaultTransferException("StudentVaultTransfer.HeaderInvalid", "The package header is outside supported bounds.");
            var headerBytes = new byte[headerLength];
            try
            {
                ReadExactly(_stream, headerBytes, "StudentVaultTransfer.PackageTruncated");
                // Hashes the raw bytes exactly as Writer hashed them. The result becomes part of
                // every chunk's AAD.
                _headerHash = SHA256.HashData(headerBytes);
                _header = JsonSerializer.Deserialize<PackageHeader>(headerBytes, JsonOptions)
                    ?? throw new StudentVaultTransferException("StudentVaultTransfer.HeaderInvalid", "The package header is invalid.");
                // The header is fully validated here, so a wrong format or an out-of-range
                // iteration count fails before any password is asked for.
                ValidateHeader(_header);
                _packageId = Decode(_header.PackageId, 32, "StudentVaultTransfer.HeaderInvalid");
            }
            catch (JsonException ex)
            {
                throw new StudentVaultTransferException("StudentVaultTransfer.HeaderInvalid", "The package header is invalid.", ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(headerBytes);
            }
        }

        /// <summary>
        /// Uses only plaintext header fields, so it needs no password.
        /// </summary>
        internal StudentVaultPackageInspectionResult Inspection =>
            new(true, _header.CreatedAtUtc, _header.ApplicationVersion, _header.Kdf.Iterations, "", "The encrypted Student Vault package header is supported.");

        /// <summary>
        /// Throwing wrapper over TryUnlockAndRead. A false result turns into PackageUnlockFailed;
        /// it covers a blank or wrong password, or a header whose authenticated fields were
        /// changed. Faults found after unlocking still throw their own codes from ReadUnlocked.
        /// </summary>
        internal StudentVaultTransferManifest UnlockAndRead(
            string password,
            Action<StudentVaultTransferRecordMetadata, byte[]>? recordConsumer = null,
            IProgress<StudentVaultTransferProgress>? progress = null)
        {
            return TryUnlockAndRead(password, recordConsumer, progress, out var manifest)
                ? manifest!
                : throw new StudentVaultTransferException("StudentVaultTransfer.PackageUnlockFailed", "The transfer password is incorrect or the package header was modified.");
        }

        /// <summary>
        /// Returns false without reading the payload when the password is null, empty or
        /// whitespace, or when the wrapped key fails authentication. Once the key unwraps, any
        /// payload fault throws instead of returning false.
        /// </summary>
        internal bool TryUnlockAndRead(
            string? password,
            Action<StudentVaultTransferRecordMetadata, byte[]>? recordConsumer,
            IProgress<StudentVaultTransferProgress>? progress,
            out StudentVaultTransferManifest? manifest)
        {
            manifest = null;

            if (string.IsNullOrWhiteSpace(password) ||
                !UnlockPek(password))
            {
                return false;
            }

            manifest = ReadUnlocked(recordConsumer, progress);
            return true;
        }

        /// <summary>
        /// Reads frames in a fixed order from the decrypted stream: manifest, then records, then
        /// trailer, hashing the manifest and record bytes. Each record goes to recordConsumer as
        /// soon as its chunks decrypt, before the trailer digest and end-of-file checks run. A
        /// later failure therefore throws after earlier records were already delivered.
        /// </summary>
        private StudentVaultTransferManifest ReadUnlocked(
            Action<StudentVaultTransferRecordMetadata, byte[]>? recordConsumer,
            IProgress<StudentVaultTransferProgress>? progress)
        {
            // _pek is set by UnlockPek, which TryUnlockAndRead calls before this method.
            var decrypted = new DecryptedChunkReader(_stream, _pek!, _packageId, _headerHash);
            using var payloadHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            if (decrypted.ReadByteHashed(payloadHash) != 0x4D)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The encrypted manifest is missing.");
            var manifestLength = decrypted.ReadInt32Hashed(payloadHash);
            // The manifest length is bounded before its buffer is allocated.
            if (manifestLength is <= 0 or > MaximumManifestBytes)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The encrypted manifest is outside supported bounds.");
            var manifestBytes = decrypted.ReadBytesHashed(manifestLength, payloadHash);
            StudentVaultTransferManifest manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<StudentVaultTransferManifest>(manifestBytes, JsonOptions)
                    ?? throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The encrypted manifest is invalid.");
            }
            catch (JsonException ex)
            {
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The encrypted manifest is invalid.", ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(manifestBytes);
            }
            // Validation runs before any record is read, so RecordCount can drive the loop below.
            ValidateManifest(manifest);

            // Exactly RecordCount record frames are expected. An extra record frame makes the
            // trailer marker check fail, and a missing one makes the record marker check fail.
            for (var index = 0; index < manifest.RecordCount; index++)
            {
                if (decrypted.ReadByteHashed(payloadHash) != 0x52)
                    throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "A package record frame is missing.");
                var descriptorLength = decrypted.ReadInt32Hashed(payloadHash);
                if (descriptorLength is <= 0 or > MaximumRecordMetadataBytes)
                    throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A record descriptor is outside supported bounds.");
                var descriptorBytes = decrypted.ReadBytesHashed(descriptorLength, payloadHash);
                StudentVaultTransferRecordMetadata metadata;
                try
                {
                    metadata = JsonSerializer.Deserialize<StudentVaultTransferRecordMetadata>(descriptorBytes, JsonOptions)
                        ?? throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A record descriptor is invalid.");
                }
                catch (JsonException ex)
                {
                    throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A record descriptor is invalid.", ex);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(descriptorBytes);
                }
                ValidateRecordMetadata(metadata);
                var payloadLength = decrypted.ReadInt64Hashed(payloadHash);
                // The payload length must be non-negative and at most 256 MiB before its buffer is
                // allocated.
                if (payloadLength is < 0 or > MaximumRecordBytes || payloadLength > int.MaxValue)
                    throw new StudentVaultTransferException("StudentVaultTransfer.RecordValidationFailed", "A record payload is outside supported bounds.");
                var payload = decrypted.ReadBytesHashed((int)payloadLength, payloadHash);
                try
                {
                    // The payload array is cleared right after the consumer returns, so a consumer
                    // that keeps the data must copy it.
                    recordConsumer?.Invoke(metadata, payload);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(payload);
                }
                // Progress is reported once per record, after the consumer returns.
                progress?.Report(new StudentVaultTransferProgress(
                    StudentVaultTransferPhase.ImportingRecords,
                    index + 1,
                    manifest.RecordCount,
                    $"Validated encrypted record {index + 1} of {manifest.RecordCount}."));
            }

            // The trailer frame is read with the raw readers, matching Writer's unhashed trailer,
            // so it stays outside the computed digest.
            if (decrypted.ReadByteRaw() != 0x54)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The authenticated package trailer is missing.");
            var trailerLength = decrypted.ReadInt32Raw();
            // The trailer JSON is limited to 64 KiB, checked before allocation.
            if (trailerLength is <= 0 or > 64 * 1024)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The package trailer is outside supported bounds.");
            var trailerBytes = decrypted.ReadBytesRaw(trailerLength);
            StudentVaultTransferTrailer trailer;
            try
            {
                trailer = JsonSerializer.Deserialize<StudentVaultTransferTrailer>(trailerBytes, JsonOptions)
                    ?? throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The package trailer is invalid.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(trailerBytes);
            }

            // Digest of every manifest and record frame byte read so far.
            var computed = payloadHash.GetHashAndReset();
            try
            {
                // The claimed digest must decode to 32 bytes, otherwise PackageTampered is thrown.
                var claimed = Decode(trailer.PayloadSha256, 32, "StudentVaultTransfer.PackageTampered");
                try
                {
                    // All three must hold: the marker text, a record count equal to the
                    // manifest's, and equal digests compared in fixed time.
                    if (!string.Equals(trailer.Marker, "TAIVAULT-END", StringComparison.Ordinal) ||
                trailer.RecordCount != manifest.RecordCount ||
                !CryptographicOperations.FixedTimeEquals(computed, claimed))
                    {
                        throw new StudentVaultTransferException("StudentVaultTransfer.PackageTampered", "The package authentication trailer did not validate.");
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(claimed);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(computed);
            }

            // Requires the plaintext to be fully consumed, the last chunk to be flagged final, and
            // no bytes after it in the file.
            decrypted.RequireAuthenticatedEnd();
            // ChunksRead counts every decrypted chunk including the final one, so the trailer's
            // non-final count must be one less. Example: a package of three chunks needs
            // DataChunkCount 2.
            if (trailer.DataChunkCount != decrypted.ChunksRead - 1)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageTampered", "The package trailer chunk count did not validate.");
            return manifest;
        }

        /// <summary>
        /// Decodes the salt and wrapped-key fields from the header and derives the wrapping key
        /// with the header's iteration count. It then tries to decrypt the package key with the
        /// same AAD Writer used. The key is stored in _pek only on success, and all temporaries are
        /// cleared either way.
        /// </summary>
        private bool UnlockPek(string password)
        {
            var salt = Decode(_header.Kdf.Salt, 32, "StudentVaultTransfer.HeaderInvalid");
            var nonce = Decode(_header.PasswordWrappedPek.Nonce, 12, "StudentVaultTransfer.HeaderInvalid");
            var ciphertext = Decode(_header.PasswordWrappedPek.Ciphertext, 32, "StudentVaultTransfer.HeaderInvalid");
            var tag = Decode(_header.PasswordWrappedPek.Tag, 16, "StudentVaultTransfer.HeaderInvalid");
            // This is the slow step. The iteration count comes from the already validated header,
            // so it is at most 2,000,000.
            var wrapKey = Rfc2898DeriveBytes.Pbkdf2(password, salt, _header.Kdf.Iterations, HashAlgorithmName.SHA256, 32);
            var pek = new byte[32];
            try
            {
                if (!TryDecryptPasswordEnvelope(wrapKey, nonce, ciphertext, tag, WrapperAad(_packageId, salt, _header.Kdf.Iterations), pek))
                {
                    CryptographicOperations.ZeroMemory(pek);
                    return false;
                }
                _pek = pek;
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(salt);
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(ciphertext);
                CryptographicOperations.ZeroMemory(tag);
                CryptographicOperations.ZeroMemory(wrapKey);
            }
        }

        /// <summary>
        /// Decrypts the 32-byte wrapped key with AES-GCM. Returns false only on authentication
        /// failure; other provider errors throw PackageUnlockFailed. Off Windows it uses the
        /// managed AesGcm class, and on Windows it calls the CNG BCrypt functions directly.
        /// </summary>
        private static bool TryDecryptPasswordEnvelope(
            byte[] key,
            byte[] nonce,
            byte[] ciphertext,
            byte[] tag,
            byte[] associatedData,
            byte[] plaintext)
        {
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    // AesGcm raises CryptographicException on a tag mismatch, which here means a
                    // wrong password or changed AAD fields.
                    using var portableAes = new AesGcm(key, tag.Length);
                    portableAes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
                    return true;
                }
                catch (CryptographicException)
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                    return false;
                }
            }

            var algorithm = IntPtr.Zero;
            var keyHandle = IntPtr.Zero;
            GCHandle nonceHandle = default, tagHandle = default, aadHandle = default;
            try
            {
                // Opens the CNG AES provider. The handle is released in finally.
                EnsureBcryptSuccess(
                    BCryptOpenAlgorithmProvider(out algorithm, "AES", null, 0),
                    "The Windows AES provider could not be opened.");
                // CNG takes property string values as null-terminated UTF-16, hence the Unicode
                // encoding and the trailing terminator.
                var gcmMode = Encoding.Unicode.GetBytes("ChainingModeGCM\0");
                try
                {
                    EnsureBcryptSuccess(
                        BCryptSetProperty(algorithm, "ChainingMode", gcmMode, gcmMode.Length, 0),
                        "The Windows AES-GCM provider could not be configured.");
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(gcmMode);
                }
                // Creates a key object from the raw 32 bytes. No key object buffer is passed, so
                // CNG allocates that memory itself.
                EnsureBcryptSuccess(
                    BCryptGenerateSymmetricKey(algorithm, out keyHandle, IntPtr.Zero, 0, key, key.Length, 0),
                    "The package password key could not be prepared.");

                // The arrays are pinned because the mode struct passes raw addresses to native
                // code, and the GC must not move them before BCryptDecrypt returns.
                nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
                tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
                aadHandle = GCHandle.Alloc(associatedData, GCHandleType.Pinned);
                // Describes the nonce, associated data and tag for GCM. Size and Version 1 are the
                // values the native structure expects.
                var mode = new BcryptAuthenticatedCipherModeInfo
                {
                    Size = Marshal.SizeOf<BcryptAuthenticatedCipherModeInfo>(),
                    Version = 1,
                    Nonce = nonceHandle.AddrOfPinnedObject(),
                    NonceSize = nonce.Length,
                    AuthenticationData = aadHandle.AddrOfPinnedObject(),
                    AuthenticationDataSize = associatedData.Length,
                    Tag = tagHandle.AddrOfPinnedObject(),
                    TagSize = tag.Length,
                    DataSize = ciphertext.Length,
                };

                // No IV buffer is passed, because GCM receives its nonce through the mode struct.
                // The output is written straight into the caller's plaintext array.
                var status = BCryptDecrypt(
                    keyHandle,
                    ciphertext,
                    ciphertext.Length,
                    ref mode,
                    IntPtr.Zero,
                    0,
                    plaintext,
                    plaintext.Length,
                    out var resultSize,
                    0);
                // A tag mismatch is the expected outcome of a wrong password, so it returns false
                // instead of throwing.
                if (status == StatusAuthTagMismatch)
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                    return false;
                }

                EnsureBcryptSuccess(status, "The Student Vault password envelope could not be decrypted.");
                // A successful call must also fill all 32 bytes of the key buffer.
                if (resultSize != plaintext.Length)
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                    throw new StudentVaultTransferException(
                        "StudentVaultTransfer.PackageUnlockFailed",
                        "The Student Vault password envelope has an invalid length.");
                }
                return true;
            }
            finally
            {
                // Releases the handles in reverse order of creation on every path, then clears the
                // associated data array.
                if (aadHandle.IsAllocated) aadHandle.Free();
                if (tagHandle.IsAllocated) tagHandle.Free();
                if (nonceHandle.IsAllocated) nonceHandle.Free();
                if (keyHandle != IntPtr.Zero) BCryptDestroyKey(keyHandle);
                if (algorithm != IntPtr.Zero) BCryptCloseAlgorithmProvider(algorithm, 0);
                CryptographicOperations.ZeroMemory(associatedData);
            }
        }

        /// <summary>
        /// CNG status code for a failed authentication tag check.
        /// </summary>
        private const int StatusAuthTagMismatch = unchecked((int)0xC000A002);

        /// <summary>
        /// The field order and types must mirror the native authenticated cipher mode structure.
        /// The MAC context and flag fields stay zero for a one-shot decrypt.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BcryptAuthenticatedCipherModeInfo
        {
            public int Size;
            public int Version;
            public IntPtr Nonce;
            public int NonceSize;
            public IntPtr AuthenticationData;
            public int AuthenticationDataSize;
            public IntPtr Tag;
            public int TagSize;
            public IntPtr MacContext;
            public int MacContextSize;
            public int AuthenticationDataProcessed;
            public long DataSize;
            public int Flags;
        }

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(
            out IntPtr algorithm,
            string algorithmId,
            string? implementation,
            int flags);

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptSetProperty(
            IntPtr objectHandle,
            string property,
            byte[] input,
            int inputSize,
            int flags);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptGenerateSymmetricKey(
            IntPtr algorithm,
            out IntPtr key,
            IntPtr keyObject,
            int keyObjectSize,
            byte[] secret,
            int secretSize,
            int flags);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptDecrypt(
            IntPtr key,
            byte[] input,
            int inputSize,
            ref BcryptAuthenticatedCipherModeInfo paddingInfo,
            IntPtr initializationVector,
            int initializationVectorSize,
            byte[] output,
            int outputSize,
            out int resultSize,
            int flags);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptDestroyKey(IntPtr key);

        [DllImport("bcrypt.dll")]
        private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

        /// <summary>
        /// CNG returns NTSTATUS values, where a negative value means failure. Any such value maps
        /// to PackageUnlockFailed with the given message.
        /// </summary>
        private static void EnsureBcryptSuccess(int status, string message)
        {
            if (status < 0)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageUnlockFailed", message);
        }

        /// <summary>
        /// Closes the file and clears the header hash, the package id and, if unlocked, the package
        /// key.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
            CryptographicOperations.ZeroMemory(_headerHash);
            CryptographicOperations.ZeroMemory(_packageId);
            if (_pek is not null) CryptographicOperations.ZeroMemory(_pek);
        }
    }

    /// <summary>
    /// Presents the chunk sequence as one continuous plaintext stream, so frame reads can cross
    /// chunk boundaries. It decrypts one chunk at a time on demand and checks index order and the
    /// chain through the AAD. _plain and _offset hold the current chunk and the read position,
    /// _expectedIndex the next required index, _chain the previous chunk's hash, and _finalSeen
    /// whether the final chunk has been read.
    /// </summary>
    private sealed class DecryptedChunkReader(Stream stream, byte[] pek, byte[] packageId, byte[] headerHash)
    {
        private readonly Stream _stream = stream;
        private readonly byte[] _pek = pek;
        private readonly byte[] _packageId = packageId;
        private readonly byte[] _headerHash = headerHash;
        private byte[] _plain = Array.Empty<byte>();
        private int _offset;
        private int _expectedIndex;
        private bool _finalSeen;
        /// <summary>
        /// Starts as 32 zero bytes, the same as Writer's initial chain.
        /// </summary>
        private byte[] _chain = new byte[32];

        /// <summary>
        /// Equals the number of chunks decrypted so far, since the expected index advances once per
        /// chunk.
        /// </summary>
        internal int ChunksRead => _expectedIndex;

        /// <summary>
        /// The hashed readers append exactly the bytes they return to the caller's hash, mirroring
        /// Writer's hashed writers.
        /// </summary>
        internal byte ReadByteHashed(IncrementalHash hash)
        {
            var value = ReadByteRaw();
            Span<byte> bytes = stackalloc byte[] { value };
            hash.AppendData(bytes);
            return value;
        }

        internal int ReadInt32Hashed(IncrementalHash hash)
        {
            var bytes = ReadBytesRaw(4);
            hash.AppendData(bytes);
            var value = BinaryPrimitives.ReadInt32LittleEndian(bytes);
            CryptographicOperations.ZeroMemory(bytes);
            return value;
        }

        internal long ReadInt64Hashed(IncrementalHash hash)
        {
            var bytes = ReadBytesRaw(8);
            hash.AppendData(bytes);
            var value = BinaryPrimitives.ReadInt64LittleEndian(bytes);
            CryptographicOperations.ZeroMemory(bytes);
            return value;
        }

        internal byte[] ReadBytesHashed(int count, IncrementalHash hash)
        {
            var value = ReadBytesRaw(count);
            hash.AppendData(value);
            return value;
        }

        internal byte ReadByteRaw()
        {
            EnsureAvailable();
            return _plain[_offset++];
        }

        internal int ReadInt32Raw()
        {
            var bytes = ReadBytesRaw(4);
            var value = BinaryPrimitives.ReadInt32LittleEndian(bytes);
            CryptographicOperations.ZeroMemory(bytes);
            return value;
        }

        /// <summary>
        /// Copies count bytes, pulling in new chunks whenever the current one runs out. Example:
        /// with 100 bytes left in the current chunk, a 300-byte read takes 100 from it and 200 from
        /// the next chunk.
        /// </summary>
        internal byte[] ReadBytesRaw(int count)
        {
            if (count < 0)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "A package length was invalid.");
            var destination = new byte[count];
            var written = 0;
            while (written < count)
            {
                EnsureAvailable();
                var copy = Math.Min(count - written, _plain.Length - _offset);
                _plain.AsSpan(_offset, copy).CopyTo(destination.AsSpan(written));
                _offset += copy;
                written += copy;
            }
            return destination;
        }

        internal void RequireAuthenticatedEnd()
        {
            if (_offset != _plain.Length)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageTampered", "The package contains appended authenticated payload data.");
            CryptographicOperations.ZeroMemory(_plain);
            _plain = Array.Empty<byte>();
            if (!_finalSeen || _stream.ReadByte() != -1)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageTampered", "The package is missing its final marker or contains appended data.");
        }

        /// <summary>
        /// Loads the next chunk only when the current one is used up. After the final chunk no more
        /// chunks are read, so any further request is treated as truncation.
        /// </summary>
        private void EnsureAvailable()
        {
            if (_offset < _plain.Length)
                return;
            if (_finalSeen)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageTruncated", "The package payload is truncated.");
            CryptographicOperations.ZeroMemory(_plain);
            _plain = ReadChunk();
            _offset = 0;
        }

        /// <summary>
        /// Reads one chunk frame and requires its index to equal the expected one and its length to
        /// be at most ChunkSize. It then decrypts with AAD built from the current chain. An
        /// authentication failure throws PackageTampered; on success the chain and index advance
        /// and the final flag is recorded.
        /// </summary>
        private byte[] ReadChunk()
        {
            if (_expectedIndex >= MaximumChunks)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageInvalid", "The package contains too many chunks.");
            var index = ReadInt32(_stream);
            // Any value other than 0 or 1, including -1 at end of stream, is reported as a
            // truncated chunk header.
            var finalByte = _stream.ReadByte();
            if (finalByte is not 0 and not 1)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageTruncated", "A package chunk header is truncated.");
            var final = finalByte == 1;
            var cipherLength = ReadInt32(_stream);
            // The index is checked before decryption so an out-of-order chunk fails early,
            // although the AAD would reject it as well.
            if (index != _expectedIndex || cipherLength is < 0 or > ChunkSize)
                throw new StudentVaultTransferException("StudentVaultTransfer.PackageTampered", "The package chunk order or size is invalid.");
            var nonce = new byte[12];
            // The length was bounded to ChunkSize above, so each of these buffers is at most 1
            // MiB.
            var cipher = new byte[cipherLength];
            var tag = new byte[16];
            var plain = new byte[cipherLength];
            try
            {
                ReadExactly(_stream, nonce, "StudentVaultTransfer.PackageTruncated");
                ReadExactly(_stream, cipher, "StudentVaultTransfer.PackageTruncated");
                ReadExactly(_stream, tag, "StudentVaultTransfer.PackageTruncated");

                using var aes = new AesGcm(_pek, 16);
                try
                {
                    aes.Decrypt(nonce, cipher, tag, plain, ChunkAad(_packageId, _headerHash, index, _chain, final));
                }
                catch (CryptographicException ex)
                {
                    CryptographicOperations.ZeroMemory(plain);
                    throw new StudentVaultTransferException("StudentVaultTransfer.PackageTampered", "The encrypted package payload was modified.", ex);
                }

                // Chains the ciphertext and tag exactly as they were read, matching what Writer
                // hashed after writing them.
                var next = Chain(index, final, nonce, cipher, tag);
                CryptographicOperations.ZeroMemory(_chain);
                _chain = next;
                _expectedIndex++;
                // Overwritten for every chunk, so only the last chunk read decides whether the
                // payload may end.
                _finalSeen = final;
                return plain;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(cipher);
                CryptographicOperations.ZeroMemory(tag);
            }
        }
    }
}
