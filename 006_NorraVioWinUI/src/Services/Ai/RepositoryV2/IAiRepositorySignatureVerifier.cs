/*
 * Checks a signature over the exact payload bytes using one trusted key.
 */
using System;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositorySignatureVerifier
{
    bool VerifyExactBytes(
        ReadOnlySpan<byte> payload,
        ReadOnlySpan<byte> signature,
        AiRepositoryTrustedKey key);
}
