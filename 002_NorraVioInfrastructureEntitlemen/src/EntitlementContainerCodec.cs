/*
 * Serializes and parses the binary offline entitlement container: a magic prefix, then big-endian
 * version and length fields, length-prefixed UTF-8 identifiers and byte fields, the issuer
 * certificate, the ciphertext and tag, and finally a length-prefixed 64-byte signature.
 * BuildUnsigned runs ValidateHeader and writes everything up to the signature, and AppendSignature
 * adds the signature to those bytes. Parse walks the same layout with a bounds-checked span reader
 * and turns framing errors into EntitlementContainerException. It returns the exact received
 * unsigned bytes for signature checking and a re-encoded authenticated header that binds the
 * certificate by its SHA-256 hash instead of its full bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

/// <summary>
/// Every instance carries the same fixed message, so only FailureCategory tells the causes apart.
/// Parse wraps low-level framing exceptions as the InnerException.
/// </summary>
public sealed class EntitlementContainerException(EntitlementFailureCategory failureCategory, Exception? innerException = null) : Exception("The entitlement container is not valid.", innerException)
{
    public EntitlementFailureCategory FailureCategory { get; } = failureCategory;
}

public static class EntitlementContainerCodec
{
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting replacement characters, so bad text
    /// surfaces as an exception that Parse can map. No byte order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Reads only the version, without parsing the rest of the container. The input needs at least
    /// the magic plus two bytes; too short a buffer or a magic mismatch is reported as
    /// UnrecognizedFormat rather than MalformedContainer.
    /// </summary>
    public static ushort ReadContainerVersion(ReadOnlySpan<byte> container)
    {
        if (container.Length < EntitlementAlgorithms.Magic.Length + 2 || !container[..EntitlementAlgorithms.Magic.Length].SequenceEqual(EntitlementAlgorithms.Magic))
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.UnrecognizedFormat);
        }

        return BinaryPrimitives.ReadUInt16BigEndian(container.Slice(EntitlementAlgorithms.Magic.Length, 2));
    }

    /// <summary>
    /// Writes the header fields in container order, but differs from BuildUnsigned in two ways. The
    /// 32-byte certificate hash stands in for the length-prefixed certificate, and only the
    /// ciphertext length (uint32) and tag length (uint16) appear, not their bytes. Parse rebuilds
    /// this from the parsed values, so both sides get identical bytes only while both go through
    /// this method.
    /// </summary>
    public static byte[] BuildAuthenticatedHeader(OfflineEntitlementContainerHeader header)
    {
        using var stream = new MemoryStream();
        stream.Write(EntitlementAlgorithms.Magic);
        WriteUInt16(stream, header.ContainerVersion);
        WriteText(stream, header.ProductId);
        stream.WriteByte((byte)header.EntitlementFamily);
        WriteText(stream, header.IssuerKeyId);
        WriteBytes8(stream, header.IssuerCertificateHash);
        WriteText(stream, header.KdfAlgorithmId);
        WriteText(stream, header.KdfParameterSetId);
        // Checked casts throw OverflowException for negative counts instead of writing a huge
        // unsigned value.
        WriteUInt32(stream, checked((uint)header.KdfMemoryKiB));
        WriteUInt32(stream, checked((uint)header.KdfIterations));
        WriteUInt32(stream, checked((uint)header.KdfParallelism));
        WriteBytes8(stream, header.Salt);
        WriteText(stream, header.EncryptionAlgorithmId);
        WriteBytes8(stream, header.Nonce);
        WriteUInt32(stream, checked((uint)header.CiphertextLength));
        WriteUInt16(stream, checked((ushort)header.AuthenticationTagLength));
        WriteText(stream, header.SignatureAlgorithmId);
        return stream.ToArray();
    }

    /// <summary>
    /// Produces everything up to, but not including, the signature length field. These exact bytes
    /// are what Parse later returns as UnsignedContainerBytes.
    /// </summary>
    public static byte[] BuildUnsigned(OfflineEntitlementContainerHeader header, ReadOnlySpan<byte> issuerCertificate, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> authenticationTag)
    {
        ValidateHeader(header);
        // The header's hash must be the SHA-256 of the certificate actually embedded, because
        // Parse recomputes IssuerCertificateHash from the embedded bytes.
        if (!SHA256.HashData(issuerCertificate).AsSpan().SequenceEqual(header.IssuerCertificateHash))
        {
            throw new InvalidOperationException("Issuer-certificate hash does not match the header.");
        }

        // These limits mirror the reader limits in Parse (65536-byte certificate, 262144-byte
        // ciphertext), so anything built here can be read back. The component lengths must also
        // agree with the header, whose length fields are part of the authenticated header.
        if (issuerCertificate.Length > 65536 ||
            ciphertext.Length > 262144 ||
            ciphertext.Length != header.CiphertextLength ||
            authenticationTag.Length != header.AuthenticationTagLength)
        {
            throw new InvalidOperationException("Container component length is invalid.");
        }

        using var stream = new MemoryStream();
        stream.Write(EntitlementAlgorithms.Magic);
        WriteUInt16(stream, header.ContainerVersion);
        WriteText(stream, header.ProductId);
        stream.WriteByte((byte)header.EntitlementFamily);
        WriteText(stream, header.IssuerKeyId);
        // The certificate takes a 32-bit length prefix, unlike the 8-bit prefixes used for salt,
        // nonce and tag.
        WriteUInt32(stream, checked((uint)issuerCertificate.Length));
        stream.Write(issuerCertificate);
        WriteText(stream, header.KdfAlgorithmId);
        WriteText(stream, header.KdfParameterSetId);
        WriteUInt32(stream, checked((uint)header.KdfMemoryKiB));
        WriteUInt32(stream, checked((uint)header.KdfIterations));
        WriteUInt32(stream, checked((uint)header.KdfParallelism));
        WriteBytes8(stream, header.Salt);
        WriteText(stream, header.EncryptionAlgorithmId);
        WriteBytes8(stream, header.Nonce);
        WriteUInt32(stream, checked((uint)ciphertext.Length));
        stream.Write(ciphertext);
        // The tag gets a one-byte length prefix; ValidateHeader has already fixed its length at
        // 16.
        WriteBytes8(stream, authenticationTag);
        WriteText(stream, header.SignatureAlgorithmId);
        return stream.ToArray();
    }

    /// <summary>
    /// Adds a 16-bit big-endian length, which is always 64, followed by the fixed-width P1363
    /// signature.
    /// </summary>
    public static byte[] AppendSignature(ReadOnlySpan<byte> unsignedContainer, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64)
        {
            throw new ArgumentException("V1 signatures must use 64-byte P1363 encoding.", nameof(signature));
        }

        using var stream = new MemoryStream();
        stream.Write(unsignedContainer);
        WriteUInt16(stream, checked((ushort)signature.Length));
        stream.Write(signature);
        // The size is checked after writing, so the whole output is built before it can be
        // rejected. The limit is inclusive, so exactly 1048576 bytes passes, the same bound Parse
        // accepts.
        if (stream.Length > 1048576L)
        {
            throw new InvalidOperationException("Container exceeds the configured limit.");
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Reads fields in exactly the order BuildUnsigned writes them, so a change to the order on
    /// either side breaks the other. Parse itself checks framing, length limits and the family
    /// value; version, product, algorithm and KDF values are the job of ValidateHeader.
    /// </summary>
    public static ParsedOfflineEntitlementContainer Parse(ReadOnlySpan<byte> container)
    {
        // This size cap applies before any reading. Because it uses > rather than >=, a container
        // of exactly 1 MiB is accepted.
        if (container.Length > 1048576)
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.LimitExceeded);
        }

        try
        {
            var reader = new StrictReader(container);
            var magic = reader.ReadBytes(EntitlementAlgorithms.Magic.Length);
            if (!magic.SequenceEqual(EntitlementAlgorithms.Magic))
            {
                throw new EntitlementContainerException(EntitlementFailureCategory.UnrecognizedFormat);
            }

            var containerVersion = reader.ReadUInt16();
            var productId = reader.ReadText();
            var familyValue = reader.ReadByte();
            // Byte values with no named enum member get their own category instead of
            // MalformedContainer.
            if (!Enum.IsDefined((OfflineEntitlementFamily)familyValue))
            {
                throw new EntitlementContainerException(EntitlementFailureCategory.UnsupportedEntitlementFamily);
            }
            var family = (OfflineEntitlementFamily)familyValue;
            var issuerKeyId = reader.ReadText();
            // ToArray copies out of the caller's span, so the results do not alias the input
            // buffer.
            var certificate = reader.ReadBytes32(65536).ToArray();
            var kdfAlgorithm = reader.ReadText();
            var kdfParameterSet = reader.ReadText();
            // Each count is read as uint32 and converted with checked, so a value above
            // int.MaxValue raises OverflowException. The catch below maps that to
            // MalformedContainer.
            var memoryKiB = reader.ReadUInt32AsInt();
            var iterations = reader.ReadUInt32AsInt();
            var parallelism = reader.ReadUInt32AsInt();
            // Salt, nonce and tag may be up to 64 bytes here; only ValidateHeader enforces their
            // exact sizes of 16, 12 and 16.
            var salt = reader.ReadBytes8(64).ToArray();
            var encryptionAlgorithm = reader.ReadText();
            var nonce = reader.ReadBytes8(64).ToArray();
            var ciphertext = reader.ReadBytes32(262144).ToArray();
            var tag = reader.ReadBytes8(64).ToArray();
            var signatureAlgorithm = reader.ReadText();
            // The position just before the signature length field marks the end of the signed
            // region. For example, a 500-byte container ending in 2 length bytes and 64 signature
            // bytes gives unsignedLength 434.
            var unsignedLength = reader.Position;
            var signatureLength = reader.ReadUInt16();
            // A signature length other than 64 is reported as AuthenticationFailed rather than as
            // a format error.
            if (signatureLength != 64)
            {
                throw new EntitlementContainerException(EntitlementFailureCategory.AuthenticationFailed);
            }

            var signature = reader.ReadBytes(signatureLength).ToArray();
            // Any bytes left after the signature are rejected, so a valid container has exactly
            // one length.
            if (!reader.IsComplete)
            {
                throw new EntitlementContainerException(EntitlementFailureCategory.MalformedContainer);
            }

            var header = new OfflineEntitlementContainerHeader
            {
                ContainerVersion = containerVersion,
                ProductId = productId,
                EntitlementFamily = family,
                IssuerKeyId = issuerKeyId,
                IssuerCertificateHash = SHA256.HashData(certificate),
                KdfAlgorithmId = kdfAlgorithm,
                KdfParameterSetId = kdfParameterSet,
                KdfMemoryKiB = memoryKiB,
                KdfIterations = iterations,
                KdfParallelism = parallelism,
                Salt = salt,
                EncryptionAlgorithmId = encryptionAlgorithm,
                Nonce = nonce,
                CiphertextLength = ciphertext.Length,
                AuthenticationTagLength = tag.Length,
                SignatureAlgorithmId = signatureAlgorithm
            };
            // container[..unsignedLength] copies the exact received bytes, not a re-encoding, for
            // signature verification.
            return new ParsedOfflineEntitlementContainer(header, certificate, ciphertext, tag, signature, container[..unsignedLength].ToArray(), BuildAuthenticatedHeader(header));
        }
        catch (EntitlementContainerException)
        {
            throw;
        }
        catch (Exception exception) when (exception is EndOfStreamException or OverflowException or DecoderFallbackException or ArgumentException)
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.MalformedContainer, exception);
        }
    }

    /// <summary>
    /// Pins V1 to one exact configuration. The checks run in order, so the first failing group
    /// decides the category: a header with version 2 and a wrong product reports
    /// UnsupportedVersion.
    /// </summary>
    public static void ValidateHeader(OfflineEntitlementContainerHeader header)
    {
        if (header.ContainerVersion != 1)
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.UnsupportedVersion);
        }

        // Ordinal comparison, so any difference in case counts as a mismatch.
        if (!string.Equals(header.ProductId, "NorraVio", StringComparison.Ordinal))
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.ProductMismatch);
        }

        if (!string.Equals(header.KdfAlgorithmId, "ARGON2ID-1.3", StringComparison.Ordinal) ||
            !string.Equals(header.EncryptionAlgorithmId, "AES-256-GCM", StringComparison.Ordinal) ||
            !string.Equals(header.SignatureAlgorithmId, "ECDSA-P256-SHA256-P1363", StringComparison.Ordinal))
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.UnsupportedAlgorithm);
        }

        if (!string.Equals(header.KdfParameterSetId, "ARGON2ID_TAA_V1", StringComparison.Ordinal) ||
            header.KdfMemoryKiB != 65536 ||
            header.KdfIterations != 3 ||
            header.KdfParallelism != 1)
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.UnsupportedParameterSet);
        }

        // These are the sizes the crypto services expect: a 16-byte salt, a 12-byte nonce, a
        // 16-byte tag and a 32-byte SHA-256 hash. The ciphertext must be 1 to 262144 bytes, the
        // same upper bound the reader uses.
        if (header.Salt.Length != 16 ||
            header.Nonce.Length != 12 ||
            header.AuthenticationTagLength != 16 ||
            header.IssuerCertificateHash.Length != 32 ||
            header.CiphertextLength is < 1 or > 262144)
        {
            throw new EntitlementContainerException(EntitlementFailureCategory.MalformedContainer);
        }
    }

    /// <summary>
    /// Writes a 16-bit byte length, then the UTF-8 bytes. It rejects empty text, text over 65535
    /// encoded bytes and embedded NUL, the same rules ReadText applies. The length counts bytes,
    /// not chars, so "é" counts as 2.
    /// </summary>
    private static void WriteText(Stream stream, string value)
    {
        var bytes = StrictUtf8.GetBytes(value);
        if (bytes.Length is < 1 or > ushort.MaxValue || bytes.Contains((byte)0))
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        WriteUInt16(stream, checked((ushort)bytes.Length));
        stream.Write(bytes);
    }

    /// <summary>
    /// The one-byte prefix caps a field at 255 bytes; the reader applies its own tighter limit per
    /// field.
    /// </summary>
    private static void WriteBytes8(Stream stream, ReadOnlySpan<byte> value)
    {
        if (value.Length > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        stream.WriteByte(checked((byte)value.Length));
        stream.Write(value);
    }

    /// <summary>
    /// Every integer in the format is big-endian.
    /// </summary>
    private static void WriteUInt16(Stream stream, ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// A forward-only cursor over the span. Every read goes through ReadBytes, which throws
    /// EndOfStreamException before an out-of-range slice can happen.
    /// </summary>
    private ref struct StrictReader(ReadOnlySpan<byte> bytes)
    {
        private readonly ReadOnlySpan<byte> _bytes = bytes;
        public int Position { get; private set; }
        /// <summary>
        /// True only when every byte has been consumed.
        /// </summary>
        public bool IsComplete => Position == _bytes.Length;
        public byte ReadByte() => ReadBytes(1)[0];
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(ReadBytes(2));
        /// <summary>
        /// The checked conversion makes 0x80000000 throw OverflowException instead of becoming a
        /// negative int.
        /// </summary>
        public int ReadUInt32AsInt() => checked((int)BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(4)));
        public string ReadText()
        {
            var length = ReadUInt16();
            // Empty or NUL-containing text throws ArgumentException, which Parse maps to
            // MalformedContainer.
            if (length == 0)
            {
                throw new ArgumentException("Empty identifier.");
            }

            var bytes = ReadBytes(length);
            if (bytes.Contains((byte)0))
            {
                throw new ArgumentException("Embedded null.");
            }

            return StrictUtf8.GetString(bytes);
        }
        public ReadOnlySpan<byte> ReadBytes8(int maximum)
        {
            var length = ReadByte();
            // A declared length over the field's limit fails before any of its bytes are read.
            if (length > maximum)
            {
                throw new ArgumentException("Length exceeds limit.");
            }

            return ReadBytes(length);
        }
        public ReadOnlySpan<byte> ReadBytes32(int maximum)
        {
            var length = ReadUInt32AsInt();
            if (length > maximum)
            {
                throw new ArgumentException("Length exceeds limit.");
            }

            return ReadBytes(length);
        }
        public ReadOnlySpan<byte> ReadBytes(int count)
        {
            // Comparing against the remaining length instead of Position + count cannot overflow.
            // Negative counts are rejected too.
            if (count < 0 || count > _bytes.Length - Position)
            {
                throw new EndOfStreamException();
            }

            var result = _bytes.Slice(Position, count);
            Position += count;
            return result;
        }
    }
}
