/*
 * Immutable records that describe an offline entitlement: the claims it grants, the header of the
 * container that carries it with its key-derivation, encryption and signature parameters, and a
 * root trust anchor made of a key id, public key bytes and a state. They hold data only and
 * contain no logic. Because they are records, equality compares members, but the sets,
 * dictionaries and byte arrays compare by reference, not by content.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.Security.Entitlements;

public sealed record OfflineEntitlementPayload
{
    public int PayloadSchemaVersion { get; init; } = 1;
    public string ProductId { get; init; } = "NorraVio";
    public string EntitlementSerial { get; init; } = string.Empty;
    public OfflineEntitlementFamily EntitlementFamily { get; init; }
    public string Edition { get; init; } = string.Empty;
    public string CampaignOrProgramId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty set with ordinal, case-sensitive matching; a caller who supplies its
    /// own set also chooses its comparer.
    /// </summary>
    public IReadOnlySet<string> FeatureSet { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ValidFromUtc { get; init; }
    /// <summary>
    /// Nullable, unlike ValidFromUtc, so a missing end can be told apart from a default
    /// DateTimeOffset.
    /// </summary>
    public DateTimeOffset? ValidUntilExclusiveUtc { get; init; }
    public string MinimumAppVersion { get; init; } = string.Empty;
    public string MaximumAppVersion { get; init; } = string.Empty;
    public DeviceBindingMode DeviceBindingMode { get; init; }
    public string DeviceBindingValue { get; init; } = string.Empty;
    public bool AllowMultipleDevices { get; init; }
    public string IssuerPolicyReference { get; init; } = string.Empty;
    public string SubjectModuleId { get; init; } = string.Empty;
    public string SubjectDisplayKey { get; init; } = string.Empty;

    public IReadOnlySet<string> PrerequisiteBaseEntitlements { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> CustomClaims { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);
}

public sealed record OfflineEntitlementContainerHeader
{
    public ushort ContainerVersion { get; init; }
    public string ProductId { get; init; } = string.Empty;
    public OfflineEntitlementFamily EntitlementFamily { get; init; }

    public string IssuerKeyId { get; init; } = string.Empty;
    /// <summary>
    /// Two headers with equal hash bytes in different arrays are not equal as records.
    /// </summary>
    public byte[] IssuerCertificateHash { get; init; } = [];

    /// <summary>
    /// These algorithm strings are only defaults; nothing here checks that a header's value matches
    /// them.
    /// </summary>
    public string KdfAlgorithmId { get; init; } = "ARGON2ID";
    public string KdfParameterSetId { get; init; } = string.Empty;
    public int KdfMemoryKiB { get; init; }
    public int KdfIterations { get; init; }
    public int KdfParallelism { get; init; }
    public byte[] Salt { get; init; } = [];

    public string EncryptionAlgorithmId { get; init; } = "AES-256-GCM";
    public byte[] Nonce { get; init; } = [];
    public int CiphertextLength { get; init; }
    public int AuthenticationTagLength { get; init; }

    public string SignatureAlgorithmId { get; init; } = "ECDSA-P384-SHA384";
}

public sealed record RootTrustAnchor(
    string RootKeyId,
    byte[] PublicKeySpki,
    RootTrustState State);
