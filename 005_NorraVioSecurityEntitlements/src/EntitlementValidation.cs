/*
 * Encodes and decodes three CBOR structures for repository entitlements: a public entitlement, a
 * private payload that wraps a serialized local entitlement with a private key byte string, and a
 * short-lived access challenge. Each is an integer-keyed map written in a fixed key order. Each
 * decoder reads the keys in that same order, rebuilds the object, serializes it again and demands
 * byte-for-byte equality with the input, so a value has exactly one accepted encoding. The Domain
 * helpers then wrap canonical bytes into signing inputs that carry a purpose label and a length.
 * The records and enums alongside carry validation results, evaluation inputs and failure
 * categories.
 */
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Security.Cryptography;
namespace NorraVio.Security.Entitlements;
/// <summary>
/// Failure sets only the category and message, so IsValid stays false, every optional field stays
/// null and ContainerVersion still reads 1.
/// </summary>
public sealed record EntitlementValidationResult
{
    public bool IsValid { get; init; }
    public EntitlementFailureCategory FailureCategory { get; init; }
    public string SafeMessage { get; init; } = "";
    public OfflineEntitlementPayload? Payload { get; init; }
    public string? IssuerKeyFingerprint { get; init; }
    public string? ContainerFingerprint { get; init; }
    public ushort ContainerVersion { get; init; } = 1;
    public PublicRepositoryEntitlementV1? PublicRepositoryEntitlement { get; init; }
    public static EntitlementValidationResult Failure(EntitlementFailureCategory category, string message) => new() { FailureCategory = category, SafeMessage = message };
}
public sealed record EntitlementEvaluationPolicy
{
    public DateTimeOffset NowUtc { get; init; }
    public string ApplicationVersion { get; init; } = "1.0.0";
    public string? DeviceBinding { get; init; }
    public DateTimeOffset? HighestObservedUtc { get; init; }
    public DateTimeOffset? LastSuccessfulEvaluationUtc { get; init; }
    public DateTimeOffset? TrustedApplicationBuildUtc { get; init; }
    public TimeSpan ClockRollbackTolerance { get; init; } = TimeSpan.FromMinutes(5);
}
public static class RepositoryProofSerialization
{
    /// <summary>
    /// Validates first, so an invalid entitlement throws ArgumentOutOfRangeException before any
    /// bytes are written. The map declares exactly 14 entries and writes keys 1 to 14 in ascending
    /// order. Nullable fields still write their key followed by CBOR null, so the entry count never
    /// changes. DeserializePublicCore reads in this same order, so any change to keys or order must
    /// be made in both methods.
    /// </summary>
    public static byte[] SerializePublic(PublicRepositoryEntitlementV1 value)
    {
        ValidatePublic(value);

        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartMap(14);

        WriteInteger(writer, 1, value.SchemaVersion);
        WriteText(writer, 2, value.EntitlementId);
        WriteText(writer, 3, value.ProductId);
        // Enums are written as their byte value widened to int, and the reader casts them back
        // through byte.
        WriteInteger(writer, 4, (byte)value.EntitlementFamily);
        WriteInteger(writer, 5, (byte)value.RepositoryPortfolio);
        WriteText(writer, 6, FormatDate(value.RepositoryUpdatesValidFromUtc));

        // For nullable fields the key is written directly and the value then goes through
        // WriteNullableText, which writes null when the end date is absent.
        writer.WriteInt32(7);
        WriteNullableText(
            writer,
            value.RepositoryUpdatesUntilExclusiveUtc is { } end
                ? FormatDate(end)
                : null);

        WriteInteger(writer, 8, (byte)value.RepositoryAccessPolicy);
        WriteInteger(writer, 9, (byte)value.RepositorySeatPolicy);

        writer.WriteInt32(10);
        if (value.MaximumRepositoryInstallations is { } installations)
        {
            writer.WriteInt32(installations);
        }
        else
        {
            writer.WriteNull();
        }

        writer.WriteInt32(11);
        writer.WriteByteString(value.RepositoryProofPublicKeySpki);
        WriteText(writer, 12, value.IssuerKeyId);
        WriteText(writer, 13, FormatDate(value.IssuedAtUtc));

        writer.WriteInt32(14);
        WriteNullableText(writer, value.CampaignOrProgramPseudonym);

        writer.WriteEndMap();
        return writer.Encode();
    }

    /// <summary>
    /// Rewraps InvalidOperationException, which the CBOR reader raises when the next item is not of
    /// the requested type, as FormatException. Other exceptions pass through unchanged, such as
    /// ArgumentOutOfRangeException from validation or FormatException from date parsing.
    /// </summary>
    public static PublicRepositoryEntitlementV1 DeserializePublic(
        ReadOnlyMemory<byte> bytes)
    {
        try
        {
            return DeserializePublicCore(bytes);
        }
        catch (InvalidOperationException exception)
        {
            throw new FormatException(
                "Public entitlement CBOR type is invalid.",
                exception);
        }
    }

    private static PublicRepositoryEntitlementV1 DeserializePublicCore(
        ReadOnlyMemory<byte> bytes)
    {
        // Bounds the input to 1 to 16384 bytes before any parsing, so an empty or oversized buffer
        // fails before a reader is created.
        if (bytes.Length is < 1 or > 16384)
        {
            throw new FormatException("Public entitlement length is invalid.");
        }

        var reader = new CborReader(bytes, CborConformanceMode.Canonical);
        // ReadStartMap returns the declared count, or null for an indefinite-length map, so
        // anything other than a definite 14-entry map is rejected.
        if (reader.ReadStartMap() != 14)
        {
            throw new FormatException("Public entitlement schema is invalid.");
        }

        // Each RequireField reads the next key and demands the expected integer, so fields must
        // appear in exactly the serializer's order. A reordered or renumbered map fails even when
        // every value is present.
        RequireField(reader, 1);
        var schemaVersion = reader.ReadInt32();

        RequireField(reader, 2);
        var entitlementId = ReadText(reader);

        RequireField(reader, 3);
        var productId = ReadText(reader);

        RequireField(reader, 4);
        // The int is truncated to a byte before the enum cast, so 257 becomes 1 here. That input
        // is still rejected later, because re-serializing writes 1 and the bytes no longer match.
        var family = (OfflineEntitlementFamily)(byte)reader.ReadInt32();

        RequireField(reader, 5);
        var portfolio = (RepositoryEntitlementPortfolio)(byte)reader.ReadInt32();

        RequireField(reader, 6);
        var validFrom = ParseDate(ReadText(reader));

        RequireField(reader, 7);
        // Field 7 may be CBOR null or a date string. PeekState picks the branch, so a null is
        // consumed without attempting a text read.
        var validUntil = reader.PeekState() == CborReaderState.Null
            ? (DateTimeOffset?)ReadNullableDate(reader)
            : ParseDate(ReadText(reader));

        RequireField(reader, 8);
        var accessPolicy = (RepositoryAccessPolicy)(byte)reader.ReadInt32();

        RequireField(reader, 9);
        var seatPolicy = (RepositorySeatPolicy)(byte)reader.ReadInt32();

        RequireField(reader, 10);
        var maximumInstallations = reader.PeekState() == CborReaderState.Null
            ? (int?)ReadNullableInteger(reader)
            : reader.ReadInt32();

        RequireField(reader, 11);
        var publicKeySpki = reader.ReadByteString();

        RequireField(reader, 12);
        var issuerKeyId = ReadText(reader);

        RequireField(reader, 13);
        var issuedAt = ParseDate(ReadText(reader));

        RequireField(reader, 14);
        var campaignOrProgramPseudonym = reader.PeekState() == CborReaderState.Null
            ? (string?)ReadNullableText(reader)
            : ReadText(reader);

        reader.ReadEndMap();

        // Rejects any bytes left after the map, such as a second concatenated item.
        if (reader.BytesRemaining != 0)
        {
            throw new FormatException("Trailing bytes.");
        }

        var entitlement = new PublicRepositoryEntitlementV1
        {
            SchemaVersion = schemaVersion,
            EntitlementId = entitlementId,
            ProductId = productId,
            EntitlementFamily = family,
            RepositoryPortfolio = portfolio,
            RepositoryUpdatesValidFromUtc = validFrom,
            RepositoryUpdatesUntilExclusiveUtc = validUntil,
            RepositoryAccessPolicy = accessPolicy,
            RepositorySeatPolicy = seatPolicy,
            MaximumRepositoryInstallations = maximumInstallations,
            RepositoryProofPublicKeySpki = publicKeySpki,
            IssuerKeyId = issuerKeyId,
            IssuedAtUtc = issuedAt,
            CampaignOrProgramPseudonym = campaignOrProgramPseudonym
        };

        // Applies the same rules as serialization: schema 1, the fixed product id, defined enum
        // values, an end date after the start and a positive installation limit.
        ValidatePublic(entitlement);

        // Round-trip check: re-encoding must reproduce the input exactly. This rejects inputs the
        // reader accepted that map to the same object, such as truncated enum integers, or a date
        // written with another offset that parses to the same instant but formats back in UTC.
        var canonical = SerializePublic(entitlement);
        if (!canonical.AsSpan().SequenceEqual(bytes.Span))
        {
            throw new FormatException("Public entitlement is not canonical.");
        }

        return entitlement;
    }

    /// <summary>
    /// Requires schema 1 and a key of 1 to 4096 bytes. It then stores the separately serialized
    /// local entitlement as a byte string under key 2 and the key under key 3.
    /// </summary>
    public static byte[] SerializePrivate(
        OfflineEntitlementPrivatePayloadV2 value)
    {
        if (value.SchemaVersion != 1 ||
            value.RepositoryProofPrivateKeyPkcs8.Length is < 1 or > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        // This intermediate buffer is zeroed in the finally block whether encoding succeeds or
        // throws. The returned array still holds both the payload and the key bytes, and clearing
        // it is up to the caller.
        var payload = CanonicalCborSerializer.SerializePayload(value.LocalEntitlement);

        try
        {
            var writer = new CborWriter(CborConformanceMode.Canonical);

            writer.WriteStartMap(3);

            WriteInteger(writer, 1, value.SchemaVersion);

            writer.WriteInt32(2);
            writer.WriteByteString(payload);

            writer.WriteInt32(3);
            writer.WriteByteString(value.RepositoryProofPrivateKeyPkcs8);

            writer.WriteEndMap();

            return writer.Encode();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Same rewrapping as DeserializePublic: a CBOR type mismatch becomes FormatException, and
    /// other exceptions pass through.
    /// </summary>
    public static OfflineEntitlementPrivatePayloadV2 DeserializePrivate(
        ReadOnlyMemory<byte> bytes)
    {
        try
        {
            return DeserializePrivateCore(bytes);
        }
        catch (InvalidOperationException exception)
        {
            throw new FormatException(
                "Private V2 payload CBOR type is invalid.",
                exception);
        }
    }

    private static OfflineEntitlementPrivatePayloadV2 DeserializePrivateCore(
        ReadOnlyMemory<byte> bytes)
    {
        var reader = new CborReader(bytes, CborConformanceMode.Canonical);

        if (reader.ReadStartMap() != 3)
        {
            throw new FormatException("Private V2 payload is invalid.");
        }

        RequireField(reader, 1);
        var schemaVersion = reader.ReadInt32();

        RequireField(reader, 2);
        var payloadBytes = reader.ReadByteString();

        RequireField(reader, 3);
        var privateKey = reader.ReadByteString();

        reader.ReadEndMap();

        // These checks run only after the whole map is read: no trailing data, schema 1 and a key
        // of 1 to 4096 bytes, all reported with the same message.
        if (reader.BytesRemaining != 0 ||
            schemaVersion != 1 ||
            privateKey.Length is < 1 or > 4096)
        {
            throw new FormatException("Private V2 payload is invalid.");
        }

        try
        {
            // The inner bytes are decoded by CanonicalCborSerializer.DeserializePayload. The key
            // array read from the map is stored in the result as is, not cleared.
            var value = new OfflineEntitlementPrivatePayloadV2
            {
                SchemaVersion = schemaVersion,
                LocalEntitlement =
                    CanonicalCborSerializer.DeserializePayload(payloadBytes),
                RepositoryProofPrivateKeyPkcs8 = privateKey
            };

            // Re-serializing applies SerializePrivate's checks again and re-encodes the inner
            // entitlement through SerializePayload. If that inner encoding differs from the stored
            // bytes, the outer comparison fails too. The comparison buffer is zeroed whether or
            // not it matches.
            var canonical = SerializePrivate(value);

            try
            {
                if (!canonical.AsSpan().SequenceEqual(bytes.Span))
                {
                    throw new FormatException(
                        "Private V2 payload is not canonical.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }

            return value;
        }
        finally
        {
            // payloadBytes is cleared on every exit, including a throw from DeserializePayload or
            // from the canonical check.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Accepts only schema 1, a 32-byte nonce, the fixed audience and operation strings, a non-null
    /// entitlement id, a non-blank thumbprint and a lifetime above zero and at most five minutes.
    /// For example, issued at T and expiring at T plus 5 minutes passes, while T plus 5 minutes and
    /// 1 millisecond throws.
    /// </summary>
    public static byte[] SerializeChallenge(RepositoryAccessChallengeV1 value)
    {
        if (value.SchemaVersion != 1 ||
            value.Nonce.Length != 32 ||
            value.Audience != "solderen-repository" ||
            value.RequestedOperation != "repository.read" ||
            value.ExpiresAtUtc <= value.IssuedAtUtc ||
            value.ExpiresAtUtc - value.IssuedAtUtc > TimeSpan.FromMinutes(5) ||
            value.EntitlementId is null ||
            string.IsNullOrWhiteSpace(value.InstallationKeyThumbprint))
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        var writer = new CborWriter(CborConformanceMode.Canonical);
        // Eight entries with keys 1 to 8 in ascending order, matching the read order in
        // DeserializeChallengeCore.
        writer.WriteStartMap(8);
        WriteInteger(writer, 1, value.SchemaVersion);
        writer.WriteInt32(2);
        writer.WriteByteString(value.Nonce);
        WriteText(writer, 3, value.Audience);
        WriteText(writer, 4, value.RequestedOperation);
        WriteText(writer, 5, value.EntitlementId);
        WriteText(writer, 6, value.InstallationKeyThumbprint);
        WriteText(writer, 7, FormatDate(value.IssuedAtUtc));
        WriteText(writer, 8, FormatDate(value.ExpiresAtUtc));
        writer.WriteEndMap();

        return writer.Encode();
    }

    public static RepositoryAccessChallengeV1 DeserializeChallenge(
        ReadOnlyMemory<byte> bytes)
    {
        try
        {
            return DeserializeChallengeCore(bytes);
        }
        catch (InvalidOperationException exception)
        {
            throw new FormatException(
                "Challenge CBOR type is invalid.",
                exception);
        }
    }

    private static RepositoryAccessChallengeV1 DeserializeChallengeCore(
        ReadOnlyMemory<byte> bytes)
    {
        var reader = new CborReader(bytes, CborConformanceMode.Canonical);
        // Only structure is checked while reading. The content rules come from the
        // SerializeChallenge call in the round-trip step below.
        if (reader.ReadStartMap() != 8)
        {
            throw new FormatException("Challenge invalid.");
        }

        RequireField(reader, 1);
        var schemaVersion = reader.ReadInt32();

        RequireField(reader, 2);
        var nonce = reader.ReadByteString();

        RequireField(reader, 3);
        var audience = ReadText(reader);

        RequireField(reader, 4);
        var requestedOperation = ReadText(reader);

        RequireField(reader, 5);
        var entitlementId = ReadText(reader);

        RequireField(reader, 6);
        var thumbprint = ReadText(reader);

        RequireField(reader, 7);
        var issuedAt = ParseDate(ReadText(reader));

        RequireField(reader, 8);
        var expiresAt = ParseDate(ReadText(reader));

        reader.ReadEndMap();

        if (reader.BytesRemaining != 0)
        {
            throw new FormatException("Trailing challenge bytes.");
        }

        var challenge = new RepositoryAccessChallengeV1
        {
            SchemaVersion = schemaVersion,
            Nonce = nonce,
            Audience = audience,
            RequestedOperation = requestedOperation,
            EntitlementId = entitlementId,
            InstallationKeyThumbprint = thumbprint,
            IssuedAtUtc = issuedAt,
            ExpiresAtUtc = expiresAt
        };

        // Because validation happens inside SerializeChallenge, a decoded challenge with a wrong
        // audience or a lifetime over five minutes surfaces as ArgumentOutOfRangeException rather
        // than FormatException.
        var canonical = SerializeChallenge(challenge);
        try
        {
            if (!canonical.AsSpan().SequenceEqual(bytes.Span))
            {
                throw new FormatException("Challenge non-canonical.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }

        return challenge;
    }

    /// <summary>
    /// The three signing inputs use different domain labels that diverge after a shared prefix. The
    /// same canonical bytes therefore produce a different input for each purpose.
    /// </summary>
    public static byte[] PublicSigningInput(ReadOnlySpan<byte> canonicalPublic) =>
        Domain("NorraVio.RepositoryPublicEntitlement.V1"u8, canonicalPublic);

    public static byte[] EntitlementProofSigningInput(
        ReadOnlySpan<byte> canonicalChallenge) =>
        Domain("NorraVio.RepositoryEntitlementProof.V1"u8, canonicalChallenge);

    public static byte[] InstallationProofSigningInput(
        ReadOnlySpan<byte> canonicalChallenge) =>
        Domain("NorraVio.RepositoryInstallationProof.V1"u8, canonicalChallenge);

    /// <summary>
    /// The layout is the label, then the value length as an 8-byte big-endian unsigned integer,
    /// then the value. Example: a 20-byte label and a 300-byte value give a 328-byte array whose
    /// bytes 20 to 27 are 00 00 00 00 00 00 01 2C.
    /// </summary>
    private static byte[] Domain(
        ReadOnlySpan<byte> domain,
        ReadOnlySpan<byte> value)
    {
        var result = new byte[domain.Length + sizeof(ulong) + value.Length];

        domain.CopyTo(result);

        BinaryPrimitives.WriteUInt64BigEndian(
            result.AsSpan(domain.Length, sizeof(ulong)),
            (ulong)value.Length);

        value.CopyTo(result.AsSpan(domain.Length + sizeof(ulong)));

        return result;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when any rule fails. A null end date or null installation
    /// limit is allowed, because the is &lt;= 0 pattern only matches a non-null value: 0 or -1
    /// fails and null passes. Enum.IsDefined rejects numbers that have no named member.
    /// </summary>
    private static void ValidatePublic(PublicRepositoryEntitlementV1 x)
    {
        if (x.SchemaVersion != 1 ||
            x.ProductId != "NorraVio" ||
            string.IsNullOrWhiteSpace(x.EntitlementId) ||
            x.RepositoryProofPublicKeySpki.Length is < 1 or > 1024 ||
            string.IsNullOrWhiteSpace(x.IssuerKeyId) ||
            !Enum.IsDefined(x.EntitlementFamily) ||
            !Enum.IsDefined(x.RepositoryPortfolio) ||
            !Enum.IsDefined(x.RepositoryAccessPolicy) ||
            !Enum.IsDefined(x.RepositorySeatPolicy) ||
            (x.RepositoryUpdatesUntilExclusiveUtc is { } end &&
             end <= x.RepositoryUpdatesValidFromUtc) ||
            (x.MaximumRepositoryInstallations is <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }
    }

    private static void WriteInteger(
        CborWriter writer,
        int key,
        int value)
    {
        writer.WriteInt32(key);
        writer.WriteInt32(value);
    }

    private static void WriteText(
        CborWriter writer,
        int key,
        string value)
    {
        writer.WriteInt32(key);
        writer.WriteTextString(value);
    }

    private static void WriteNullableText(
        CborWriter writer,
        string? value)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteTextString(value);
    }

    /// <summary>
    /// Keys are read as int. A text key or other non-integer item makes the reader throw
    /// InvalidOperationException, which the public entry points rewrap as FormatException.
    /// </summary>
    private static void RequireField(
        CborReader reader,
        int expectedKey)
    {
        if (reader.ReadInt32() != expectedKey)
        {
            throw new FormatException("Non-canonical field.");
        }
    }

    private static string ReadText(CborReader reader) =>
        reader.ReadTextString();

    /// <summary>
    /// Requires the round-trip O pattern and converts the result to UTC, so the returned offset is
    /// zero whatever offset the text carried.
    /// </summary>
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.ParseExact(
            value,
            "O",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind)
        .ToUniversalTime();

    /// <summary>
    /// Converts to UTC before formatting, so one instant always gives the same text. The byte
    /// comparisons in the decoders depend on this.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O");

    /// <summary>
    /// The nullable readers consume a CBOR null and return null, which gives each conditional read
    /// a typed branch. They are only reached after PeekState has reported Null.
    /// </summary>
    private static DateTimeOffset? ReadNullableDate(CborReader reader)
    {
        reader.ReadNull();
        return null;
    }

    private static int? ReadNullableInteger(CborReader reader)
    {
        reader.ReadNull();
        return null;
    }

    private static string? ReadNullableText(CborReader reader)
    {
        reader.ReadNull();
        return null;
    }
}
/// <summary>
/// Only two underlying values exist. Unbound and SingleInstallationId are aliases of None and
/// VersionedMachine, so comparisons cannot tell them apart, and ToString of 0 or 1 may return
/// either name.
/// </summary>
public enum DeviceBindingMode : byte
{
    None = 0,
    VersionedMachine = 1,
    Unbound = None,
    SingleInstallationId = VersionedMachine
}
/// <summary>
/// Members take implicit values starting at 0, so Invalid is the default of an uninitialized field.
/// </summary>
public enum ActivationCodeFamily
{
    Invalid,
    OfflineBeta,
    OfflineProfessional,
    OfflineDeveloper,
    OfflineSubjectModule,
    OnlineCommercial
}
/// <summary>
/// None is 0 and is what a result carries unless a category is set. Values are positional, so
/// inserting a member renumbers every later one and changes any category stored or compared as an
/// integer.
/// </summary>
public enum EntitlementFailureCategory
{
    None,
    InvalidCodeFormat,
    UnknownPrefix,
    FileNotFound,
    TooManyCandidateFiles,
    ContainerTooLarge,
    InvalidMagic,
    UnsupportedContainerVersion,
    UnsupportedAlgorithm,
    UnsafeKdfParameters,
    MalformedContainer,
    UntrustedRoot,
    InvalidIssuerCertificate,
    IssuerExpired,
    IssuerNotYetValid,
    IssuerScopeViolation,
    InvalidContainerSignature,
    WrongActivationCode,
    DecryptionFailed,
    AuthenticationTagFailed,
    InvalidPayload,
    WrongProduct,
    WrongEntitlementFamily,
    FeatureScopeViolation,
    NotYetValid,
    Expired,
    CampaignHardLimitExceeded,
    AppVersionUnsupported,
    DeviceBindingMismatch,
    ClockRollbackDetected,
    ProtectedStoreFailure,
    ImportInterrupted,
    CommercialProviderUnavailable,
    AuthenticationFailed,
    AuthenticationTagInvalid,
    BadSignature,
    BetaProgramConstraintFailure,
    ClockMovedBackwards,
    ContainerInvalid,
    DerivedKeyInvalid,
    DeviceBindingFailure,
    EntitlementExpired,
    EntitlementNotYetValid,
    FamilyMismatch,
    FeatureUnavailable,
    InvalidCanonicalCbor,
    IssuerCertificateExpired,
    IssuerCertificateNotYetValid,
    KeyDerivationFailed,
    LicenceEntitlementCodeMismatch,
    LimitExceeded,
    MultipleMatchingOfflineFiles,
    NoMatchingOfflineFile,
    NotFound,
    OnlineActivationUnavailable,
    PolicyConstraintFailure,
    ProductMismatch,
    ResourceLimit,
    RootKeyRevoked,
    SignatureInvalid,
    UnrecognizedContainerFormat,
    UnrecognizedFormat,
    UnsupportedAppVersion,
    UnsupportedEntitlementFamily,
    UnsupportedParameterSet,
    UnsupportedPayloadSchema,
    UnsupportedVersion,
    WrongProductOrPrefix,
    VerificationUnavailable,
    DataPathOrCopyMismatch
}
