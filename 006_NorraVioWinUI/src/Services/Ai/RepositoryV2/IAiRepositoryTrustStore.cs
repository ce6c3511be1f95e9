/*
 * Resolves a trusted key by id, algorithm and current time; one overload also takes the catalog
 * revision. When either returns false, the out key must not be used.
 */
using System;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryTrustStore
{
    bool TryResolve(
        string keyId,
        string algorithm,
        long catalogRevision,
        DateTimeOffset now,
        out AiRepositoryTrustedKey key);

    bool TryResolve(
        string keyId,
        string algorithm,
        DateTimeOffset now,
        out AiRepositoryTrustedKey key);
}
