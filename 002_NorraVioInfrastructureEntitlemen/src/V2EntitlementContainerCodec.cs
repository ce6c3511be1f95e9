/*
 * Encodes and decodes the version 2 offline entitlement container as big-endian, length-prefixed
 * fields. BuildUnsigned writes the header, certificate, public key, pubSig, ciphertext and tag,
 * and AppendSignature adds a 64-byte signature. Parse reads the same field order back through the
 * R cursor and reruns Validate. It also returns the signed prefix and a rebuilt authenticated-data
 * block.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public static class V2EntitlementContainerCodec
{
    public static byte[] BuildUnsigned(OfflineEntitlementContainerHeader h, ReadOnlySpan<byte> cert, ReadOnlySpan<byte> pub, ReadOnlySpan<byte> pubSig, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag)
    {
        // Validate runs before any bytes are written, so a bad header fails with ContainerInvalid.
        // The write order here must match Parse exactly.
        Validate(h, cert, pub, pubSig, cipher, tag);
        using var s = new MemoryStream();
        // Magic has no length prefix, and Parse compares it byte for byte.
        s.Write(EntitlementAlgorithms.Magic);
        U16(s, h.ContainerVersion);
        Text(s, h.ProductId);
        s.WriteByte((byte)h.EntitlementFamily);
        Text(s, h.IssuerKeyId);
        B32(s, cert);
        B32(s, pub);
        B16(s, pubSig);
        Text(s, h.KdfAlgorithmId);
        Text(s, h.KdfParameterSetId);
        U32(s, (uint)h.KdfMemoryKiB);
        U32(s, (uint)h.KdfIterations);
        U32(s, (uint)h.KdfParallelism);
        B8(s, h.Salt);
        Text(s, h.EncryptionAlgorithmId);
        B8(s, h.Nonce);
        B32(s, cipher);
        B8(s, tag);
        Text(s, h.SignatureAlgorithmId);
        return s.ToArray();
    }

    /// <summary>
    /// Builds the same fields as BuildUnsigned up to the nonce, but behind its own prefix instead
    /// of Magic. Ciphertext, tag, signature algorithm id and signature are left out. It skips
    /// Validate, so an empty text field throws ArgumentException from Text.
    /// </summary>
    public static byte[] BuildAuthenticatedData(OfflineEntitlementContainerHeader h, ReadOnlySpan<byte> cert, ReadOnlySpan<byte> pub, ReadOnlySpan<byte> pubSig)
    {
        using var s = new MemoryStream();
        s.Write("TAAENTL2-AAD"u8);
        U16(s, h.ContainerVersion); Text(s, h.ProductId); s.WriteByte((byte)h.EntitlementFamily); Text(s, h.IssuerKeyId);
        B32(s, cert); B32(s, pub); B16(s, pubSig); Text(s, h.KdfAlgorithmId); Text(s, h.KdfParameterSetId);
        U32(s, (uint)h.KdfMemoryKiB); U32(s, (uint)h.KdfIterations); U32(s, (uint)h.KdfParallelism);
        B8(s, h.Salt); Text(s, h.EncryptionAlgorithmId); B8(s, h.Nonce);
        return s.ToArray();
    }

    /// <summary>
    /// The output ends with a two-byte length, always 64, followed by the signature.
    /// </summary>
    public static byte[] AppendSignature(ReadOnlySpan<byte> unsigned, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64) throw new ArgumentException("signature");
        using var s = new MemoryStream(); s.Write(unsigned); U16(s, (ushort)signature.Length); s.Write(signature); return s.ToArray();
    }

    public static ParsedOfflineEntitlementContainerV2 Parse(ReadOnlySpan<byte> bytes)
    {
        try
        {
            var r = new R(bytes);
            // Read failures from R become ContainerInvalid through the second catch. These are a
            // short buffer, an oversized length prefix, or a 32-bit length above int.MaxValue.
            // Category-specific exceptions pass through unchanged.
            if (!r.B(EntitlementAlgorithms.Magic.Length).SequenceEqual(EntitlementAlgorithms.Magic)) throw new EntitlementContainerException(EntitlementFailureCategory.UnrecognizedContainerFormat);
            var version = r.U16(); if (version != 2) throw new EntitlementContainerException(EntitlementFailureCategory.UnsupportedContainerVersion);
            var product = r.T(); var family = (OfflineEntitlementFamily)r.U8(); if (!Enum.IsDefined(family)) throw new EntitlementContainerException(EntitlementFailureCategory.UnsupportedEntitlementFamily);
            // Each maximum given to R equals the upper bound Validate enforces later, so oversized
            // prefixes are rejected before slicing.
            var issuer = r.T(); var cert = r.B32(65536).ToArray(); var pub = r.B32(16384).ToArray(); var pubSig = r.B16(64).ToArray();
            var kdf = r.T(); var param = r.T(); var memory = r.U32(); var iterations = r.U32(); var parallel = r.U32(); var salt = r.B8(64).ToArray();
            var enc = r.T(); var nonce = r.B8(64).ToArray(); var cipher = r.B32(262144).ToArray(); var tag = r.B8(64).ToArray(); var sig = r.T();
            // P is the offset of the signature length field, so bytes[..unsignedLen] equals
            // BuildUnsigned's output. A length other than 64 is reported as SignatureInvalid.
            var unsignedLen = r.P; var sigLen = r.U16(); if (sigLen != 64) throw new EntitlementContainerException(EntitlementFailureCategory.SignatureInvalid);
            // Any trailing byte leaves End false and rejects the container.
            var signature = r.B(sigLen).ToArray(); if (!r.End) throw new EntitlementContainerException(EntitlementFailureCategory.ContainerInvalid);
            // The header keeps only the SHA-256 hash of the certificate, while the raw bytes go
            // into the result.
            var header = new OfflineEntitlementContainerHeader { ContainerVersion = version, ProductId = product, EntitlementFamily = family, IssuerKeyId = issuer, IssuerCertificateHash = SHA256.HashData(cert), KdfAlgorithmId = kdf, KdfParameterSetId = param, KdfMemoryKiB = memory, KdfIterations = iterations, KdfParallelism = parallel, Salt = salt, EncryptionAlgorithmId = enc, Nonce = nonce, CiphertextLength = cipher.Length, AuthenticationTagLength = tag.Length, SignatureAlgorithmId = sig };
            Validate(header, cert, pub, pubSig, cipher, tag);
            // The authenticated data is rebuilt from the parsed values. An empty issuer key id,
            // which T accepts, therefore fails inside Text and is mapped to ContainerInvalid.
            return new(header, cert, pub, pubSig, cipher, tag, signature, bytes[..unsignedLen].ToArray(), BuildAuthenticatedData(header, cert, pub, pubSig));
        }
        catch (EntitlementContainerException) { throw; }
        catch (Exception ex) when (ex is EndOfStreamException or ArgumentException or OverflowException) { throw new EntitlementContainerException(EntitlementFailureCategory.ContainerInvalid, ex); }
    }

    private static void Validate(OfflineEntitlementContainerHeader h, ReadOnlySpan<byte> cert, ReadOnlySpan<byte> pub, ReadOnlySpan<byte> pubSig, ReadOnlySpan<byte> cipher, ReadOnlySpan<byte> tag)
    {
        // Accepts a single profile: Argon2id with 65536 KiB, 3 iterations and parallelism 1, and
        // AES-256-GCM with a 16-byte salt, 12-byte nonce and 16-byte tag. The issuer key id is not
        // checked here.
        if (h.ContainerVersion != 2 || h.ProductId != "NorraVio" || !Enum.IsDefined(h.EntitlementFamily) || h.KdfAlgorithmId != "ARGON2ID-1.3" || h.KdfParameterSetId != "ARGON2ID_TAA_V1" || h.KdfMemoryKiB != 65536 || h.KdfIterations != 3 || h.KdfParallelism != 1 || h.EncryptionAlgorithmId != "AES-256-GCM" || h.SignatureAlgorithmId != "ECDSA-P256-SHA256-P1363" || cert.Length is < 1 or > 65536 || pub.Length is < 1 or > 16384 || pubSig.Length != 64 || h.Salt.Length != 16 || h.Nonce.Length != 12 || cipher.Length is < 1 or > 262144 || tag.Length != 16) throw new EntitlementContainerException(EntitlementFailureCategory.ContainerInvalid);
    }

    /// <summary>
    /// A two-byte count precedes the UTF-8 bytes, so "AES-256-GCM" is written as 00 0B and then its
    /// 11 bytes.
    /// </summary>
    private static void Text(Stream s, string x) { var b = Encoding.UTF8.GetBytes(x); if (b.Length is < 1 or > 65535) throw new ArgumentException(); U16(s, (ushort)b.Length); s.Write(b); }
    /// <summary>
    /// The one-byte count means a 12-byte nonce is written as 0x0C followed by its bytes.
    /// </summary>
    private static void B8(Stream s, ReadOnlySpan<byte> b) { if (b.Length > 255) throw new ArgumentException(); s.WriteByte((byte)b.Length); s.Write(b); }
    private static void B16(Stream s, ReadOnlySpan<byte> b) { if (b.Length > 65535) throw new ArgumentException(); U16(s, (ushort)b.Length); s.Write(b); }
    private static void B32(Stream s, ReadOnlySpan<byte> b) { U32(s, (uint)b.Length); s.Write(b); }
    private static void U16(Stream s, ushort n) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, n); s.Write(b); }
    private static void U32(Stream s, uint n) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, n); s.Write(b); }
    /// <summary>
    /// Forward-only cursor over the input. Each read advances P or throws, and never returns short
    /// data.
    /// </summary>
    private ref struct R
    {
        private readonly ReadOnlySpan<byte> _b; private int _p; public R(ReadOnlySpan<byte> b) { _b = b; _p = 0; } public int P => _p; public bool End => _p == _b.Length;
        /// <summary>
        /// The checked conversion makes a length of 0x80000000 or more throw OverflowException
        /// instead of going negative.
        /// </summary>
        public byte U8() => B(1)[0]; public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(B(2)); public int U32() => checked((int)BinaryPrimitives.ReadUInt32BigEndian(B(4)));
        public string T() => Encoding.UTF8.GetString(B(U16()));
        public ReadOnlySpan<byte> B8(int m) { var n = U8(); if (n > m) throw new ArgumentException(); return B(n); }
        public ReadOnlySpan<byte> B16(int m) { var n = U16(); if (n > m) throw new ArgumentException(); return B(n); }
        public ReadOnlySpan<byte> B32(int m) { var n = U32(); if (n > m) throw new ArgumentException(); return B(n); }
        /// <summary>
        /// Comparing n with the remaining length avoids overflow in _p + n. Slices view the input
        /// without copying it.
        /// </summary>
        public ReadOnlySpan<byte> B(int n) { if (n < 0 || n > _b.Length - _p) throw new EndOfStreamException(); var r = _b.Slice(_p, n); _p += n; return r; }
    }
}
