/*
 * Carries the result of Parse: the header, the raw component arrays, the exact signed bytes and
 * the re-encoded authenticated header.
 */
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed record ParsedOfflineEntitlementContainer(OfflineEntitlementContainerHeader Header, byte[] IssuerCertificateBytes, byte[] Ciphertext, byte[] AuthenticationTag, byte[] Signature, byte[] UnsignedContainerBytes, byte[] AuthenticatedHeaderBytes);
