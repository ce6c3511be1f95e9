/*
 * Immutable records describe a versioned AI repository catalog: it names a stable and a beta
 * channel, each pointing to a snapshot file checked by size, SHA-256 hash and signature, alongside
 * artifact compatibility and license metadata.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2
{
    public sealed record AiRepositorySignatureDescriptor(string Algorithm, string KeyId, string Path);

    public sealed record AiRepositoryChannelReference(
        AiRepositoryChannel Channel,
        long SnapshotRevision,
        string SnapshotPath,
        long SizeBytes,
        string Sha256,
        AiRepositorySignatureDescriptor Signature);

    public sealed record AiRepositoryCatalogV2(
        string RepositoryId,
        string DisplayName,
        long CatalogRevision,
        DateTimeOffset GeneratedAt,
        AiRepositoryChannelReference Stable,
        AiRepositoryChannelReference Beta,
        AiRepositorySignatureDescriptor Signature);

    public sealed record AiArtifactCompatibility(
        IReadOnlyList<string> BackendIds,
        IReadOnlyList<string> RuntimeIds)
    {
        /// <summary>
        /// Shared instance with zero-length lists; record equality compares these list references,
        /// not their contents.
        /// </summary>
        public static AiArtifactCompatibility Empty { get; } = new(Array.Empty<string>(), Array.Empty<string>());
    }

    public sealed record AiArtifactLicense(
        string LicenseId,
        string DisplayName,
        string LicensePath,
        long SizeBytes,
        string Sha256);
}
