/*
 * Declares three immutable records with init-only properties. One is a public repository
 * entitlement that holds a product, a time window, access and seat policies and an SPKI public
 * key. One is a private payload that pairs a local entitlement with a PKCS#8 private key. One is
 * an access challenge that carries a nonce, audience, operation and expiry. Each record starts at
 * schema version 1.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;

namespace NorraVio.Security.Entitlements;

public sealed record PublicRepositoryEntitlementV1
{
    public int SchemaVersion { get; init; } = 1;

    public string EntitlementId { get; init; } = string.Empty;

    public string ProductId { get; init; } = "NorraVio";

    public OfflineEntitlementFamily EntitlementFamily { get; init; }

    public RepositoryEntitlementPortfolio RepositoryPortfolio { get; init; }

    public DateTimeOffset RepositoryUpdatesValidFromUtc { get; init; }

    public DateTimeOffset? RepositoryUpdatesUntilExclusiveUtc { get; init; }

    public RepositoryAccessPolicy RepositoryAccessPolicy { get; init; } = RepositoryAccessPolicy.Read;

    public RepositorySeatPolicy RepositorySeatPolicy { get; init; } = RepositorySeatPolicy.SingleInstallation;

    public int? MaximumRepositoryInstallations { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so a record built without a key still yields a
    /// zero-length byte array.
    /// </summary>
    public byte[] RepositoryProofPublicKeySpki { get; init; } = [];

    public string IssuerKeyId { get; init; } = string.Empty;

    public DateTimeOffset IssuedAtUtc { get; init; }

    public string CampaignOrProgramPseudonym { get; init; }
}

public sealed record OfflineEntitlementPrivatePayloadV2
{
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Initialised with new(), so a payload built without a local entitlement still holds a default
    /// instance rather than null.
    /// </summary>
    public OfflineEntitlementPayload LocalEntitlement { get; init; } = new();

    public byte[] RepositoryProofPrivateKeyPkcs8 { get; init; } = [];
}

public sealed record RepositoryAccessChallengeV1
{
    public int SchemaVersion { get; init; } = 1;

    public byte[] Nonce { get; init; } = [];

    public string Audience { get; init; } = "solderen-repository";

    public string RequestedOperation { get; init; } = "repository.read";

    public string EntitlementId { get; init; } = string.Empty;

    public string InstallationKeyThumbprint { get; init; } = string.Empty;

    public DateTimeOffset IssuedAtUtc { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }
}
