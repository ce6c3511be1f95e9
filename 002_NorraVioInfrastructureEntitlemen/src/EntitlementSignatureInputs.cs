/*
 * Builds the exact byte messages signed for offline entitlement containers and issuer
 * certificates: a fixed domain label, then the payload length, then the payload, which keeps the
 * two kinds of message apart.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public static class EntitlementSignatureInputs
{
    private static ReadOnlySpan<byte> ContainerDomain => "TAA-OFFLINE-ENTITLEMENT-SIGNATURE-V1"u8;
    private static ReadOnlySpan<byte> CertificateDomain => "TAA-OFFLINE-ISSUER-CERTIFICATE-SIGNATURE-V1"u8;
    public static byte[] ForContainer(ReadOnlySpan<byte> unsignedContainer) => Build(ContainerDomain, unsignedContainer);
    public static byte[] ForIssuerCertificate(ReadOnlySpan<byte> unsignedCertificate) => Build(CertificateDomain, unsignedCertificate);
    private static byte[] Build(ReadOnlySpan<byte> domain, ReadOnlySpan<byte> value)
    {
        var message = new byte[domain.Length + 8 + value.Length];
        domain.CopyTo(message);
        // The length goes in as an 8-byte big-endian prefix, so a 300-byte payload writes 00 00 00
        // 00 00 00 01 2C.
        BinaryPrimitives.WriteUInt64BigEndian(message.AsSpan(domain.Length, 8), checked((ulong)value.Length));
        value.CopyTo(message.AsSpan(domain.Length + 8));
        return message;
    }
}
