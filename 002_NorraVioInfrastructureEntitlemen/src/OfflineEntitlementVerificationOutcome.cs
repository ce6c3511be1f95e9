/*
 * Pairs a validation result with an optional derived key, which Dispose zeroes in place once the
 * caller is done.
 */
using System.Security.Cryptography;
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed class OfflineEntitlementVerificationOutcome : IDisposable
{
    public required EntitlementValidationResult Result { get; init; }
    public byte[]? DerivedKey { get; init; }
    public void Dispose() { if (DerivedKey is not null) CryptographicOperations.ZeroMemory(DerivedKey); }
}
