/*
 * Converts issuer certificates, with their embedded issuer policies, and offline entitlement
 * payloads to and from canonical CBOR maps keyed by small integers. Each serializer writes its
 * keys in ascending order. Each deserializer reads them back in that same fixed order through
 * ExpectKey, so a missing, extra or reordered field fails with FormatException. Text passes
 * through shared helpers that cap its UTF-8 size at MaximumTextClaimBytes. Text sets and claim
 * maps are sorted with CborTextComparer on write and must be strictly ascending on read, and
 * decoding rejects inputs above the EntitlementAlgorithms byte limits and any bytes left after the
 * top-level map.
 */
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Globalization;
using System.Text;

namespace NorraVio.Security.Entitlements;

public static class CanonicalCborSerializer
{
    /// <summary>
    /// Builds an 11-entry map when includeRootSignature is true and a 10-entry map otherwise. The
    /// declared count must match the pairs actually written, so the count and the field 11 block
    /// hang on the same flag. Only the 11-entry form is accepted by DeserializeIssuerCertificate.
    /// </summary>
    public static byte[] SerializeIssuerCertificate(IssuerCertificate certificate, bool includeRootSignature)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartMap(includeRootSignature ? 11 : 10);
        WriteInt(writer, 1, certificate.CertificateSchemaVersion);
        WriteText(writer, 2, certificate.ProductId);
        WriteText(writer, 3, certificate.IssuerKeyId);
        WriteText(writer, 4, certificate.IssuerDisplayName);
        writer.WriteInt32(5);
        writer.WriteByteString(certificate.IssuerPublicKeySpki);
        writer.WriteInt32(6);
        WritePolicy(writer, certificate.Policy);
        WriteText(writer, 7, certificate.SerialNumber);
        WriteText(writer, 8, certificate.RootKeyId);
        WriteText(writer, 9, certificate.RootSignatureAlgorithm);
        writer.WriteInt32(10);
        // Field 10 is a constant encoding-profile marker, and DeserializeIssuerCertificate rejects
        // any value other than 1.
        writer.WriteInt32(1);
        if (includeRootSignature)
        {
            writer.WriteInt32(11);
            writer.WriteByteString(certificate.RootSignature);
        }
        writer.WriteEndMap();
        return writer.Encode();
    }

    public static IssuerCertificate DeserializeIssuerCertificate(ReadOnlyMemory<byte> bytes)
    {
        // The size is checked before any parsing, so oversized input never reaches the CBOR
        // reader.
        if (bytes.Length > EntitlementAlgorithms.MaximumIssuerCertificateBytes)
        {
            throw new FormatException("Issuer certificate exceeds the configured limit.");
        }

        var reader = new CborReader(bytes, CborConformanceMode.Canonical);
        // ReadStartMap returns null for an indefinite-length map, and that form is refused so the
        // field count is known up front.
        var fieldCount = reader.ReadStartMap() ?? throw new FormatException("Indefinite maps are forbidden.");
        if (fieldCount != 11)
        {
            throw new FormatException("Issuer certificate field count is invalid.");
        }
        // Each ExpectKey call consumes the next key and requires it to equal the given number,
        // which enforces both the exact key set and its ascending order.
        ExpectKey(reader, 1);
        var schema = reader.ReadInt32();
        ExpectKey(reader, 2);
        var product = ReadText(reader);
        ExpectKey(reader, 3);
        var issuer = ReadText(reader);
        ExpectKey(reader, 4);
        var issuerName = ReadText(reader);
        ExpectKey(reader, 5);
        var spki = reader.ReadByteString();
        ExpectKey(reader, 6);
        var policy = ReadPolicy(reader);
        ExpectKey(reader, 7);
        var serial = ReadText(reader);
        ExpectKey(reader, 8);
        var root = ReadText(reader);
        ExpectKey(reader, 9);
        var algorithm = ReadText(reader);
        ExpectKey(reader, 10);
        if (reader.ReadInt32() != 1)
        {
            throw new FormatException("Issuer certificate encoding profile is unsupported.");
        }
        ExpectKey(reader, 11);
        var signature = reader.ReadByteString();
        reader.ReadEndMap();
        // ReadEndMap only closes the map; this check also rejects any data appended after it.
        EnsureComplete(reader);
        return new IssuerCertificate
        {
            CertificateSchemaVersion = schema, ProductId = product, IssuerKeyId = issuer,
            IssuerDisplayName = issuerName, IssuerPublicKeySpki = spki, Policy = policy, SerialNumber = serial,
            RootKeyId = root, RootSignatureAlgorithm = algorithm, RootSignature = signature
        };
    }

    public static byte[] SerializePayload(OfflineEntitlementPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Claim limits are checked before anything is written, so an oversized payload fails with
        // ArgumentOutOfRangeException instead of partway through encoding.
        ValidateClaimBounds(payload);
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartMap(20);
        WriteInt(writer, 1, payload.PayloadSchemaVersion);
        WriteText(writer, 2, payload.ProductId);
        WriteText(writer, 3, payload.EntitlementSerial);
        // Enums are stored as their byte value and read back through the same byte cast in
        // DeserializePayload.
        WriteInt(writer, 4, (byte)payload.EntitlementFamily);
        WriteText(writer, 5, payload.Edition);
        WriteText(writer, 6, payload.CampaignOrProgramId);
        writer.WriteInt32(7);
        WriteTextSet(writer, payload.FeatureSet);
        // Timestamps are converted to UTC before round-trip formatting, so an instant given with a
        // +02:00 offset is written with a +00:00 offset and equal instants encode to the same
        // text.
        WriteText(writer, 8, payload.IssuedAtUtc.ToUniversalTime().ToString("O"));
        WriteText(writer, 9, payload.ValidFromUtc.ToUniversalTime().ToString("O"));
        writer.WriteInt32(10);
        // A missing end date is written as CBOR null rather than left out, which keeps the map at
        // exactly 20 entries for the reader's fixed field count.
        WriteNullableText(writer, payload.ValidUntilExclusiveUtc?.ToUniversalTime().ToString("O"));
        writer.WriteInt32(11);
        WriteNullableText(writer, payload.MinimumAppVersion);
        writer.WriteInt32(12);
        WriteNullableText(writer, payload.MaximumAppVersion);
        WriteInt(writer, 13, (byte)payload.DeviceBindingMode);
        writer.WriteInt32(14);
        WriteNullableText(writer, payload.DeviceBindingValue);
        writer.WriteInt32(15);
        writer.WriteBoolean(payload.AllowMultipleDevices);
        WriteText(writer, 16, payload.IssuerPolicyReference);
        writer.WriteInt32(17);
        WriteNullableText(writer, payload.SubjectModuleId);
        writer.WriteInt32(18);
        WriteNullableText(writer, payload.SubjectDisplayKey);
        writer.WriteInt32(19);
        WriteTextSet(writer, payload.PrerequisiteBaseEntitlements);
        writer.WriteInt32(20);
        WriteTextMap(writer, payload.CustomClaims);
        writer.WriteEndMap();
        return writer.Encode();
    }

    public static OfflineEntitlementPayload DeserializePayload(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length > EntitlementAlgorithms.MaximumEncryptedPayloadBytes)
        {
            throw new FormatException("Payload exceeds the configured limit.");
        }

        var reader = new CborReader(bytes, CborConformanceMode.Canonical);
        var fieldCount = reader.ReadStartMap() ?? throw new FormatException("Indefinite maps are forbidden.");
        if (fieldCount != 20)
        {
            throw new FormatException("Payload field count is invalid.");
        }
        ExpectKey(reader, 1);
        var schema = reader.ReadInt32();
        ExpectKey(reader, 2);
        var product = ReadText(reader);
        ExpectKey(reader, 3);
        var serial = ReadText(reader);
        ExpectKey(reader, 4);
        // The integer is narrowed to byte before the enum cast, matching the byte value that
        // SerializePayload writes for field 4.
        var family = (OfflineEntitlementFamily)(byte)reader.ReadInt32();
        ExpectKey(reader, 5);
        var edition = ReadText(reader);
        ExpectKey(reader, 6);
        var program = ReadText(reader);
        ExpectKey(reader, 7);
        var features = ReadTextSet(reader);
        ExpectKey(reader, 8);
        var issued = ParseDate(ReadText(reader));
        ExpectKey(reader, 9);
        var validFrom = ParseDate(ReadText(reader));
        ExpectKey(reader, 10);
        var validUntil = ParseNullableDate(ReadNullableText(reader));
        ExpectKey(reader, 11);
        var minimum = ReadNullableText(reader);
        ExpectKey(reader, 12);
        var maximum = ReadNullableText(reader);
        ExpectKey(reader, 13);
        var bindingMode = (DeviceBindingMode)(byte)reader.ReadInt32();
        ExpectKey(reader, 14);
        var binding = ReadNullableText(reader);
        ExpectKey(reader, 15);
        var allowMultiple = reader.ReadBoolean();
        ExpectKey(reader, 16);
        var policyReference = ReadText(reader);
        ExpectKey(reader, 17);
        var subject = ReadNullableText(reader);
        ExpectKey(reader, 18);
        var display = ReadNullableText(reader);
        ExpectKey(reader, 19);
        var prerequisites = ReadTextSet(reader);
        ExpectKey(reader, 20);
        var claims = ReadTextMap(reader);
        reader.ReadEndMap();
        EnsureComplete(reader);
        var payload = new OfflineEntitlementPayload
        {
            PayloadSchemaVersion = schema, ProductId = product, EntitlementSerial = serial,
            EntitlementFamily = family, Edition = edition, CampaignOrProgramId = program, FeatureSet = features,
            IssuedAtUtc = issued, ValidFromUtc = validFrom, ValidUntilExclusiveUtc = validUntil,
            MinimumAppVersion = minimum, MaximumAppVersion = maximum, DeviceBindingMode = bindingMode,
            DeviceBindingValue = binding, AllowMultipleDevices = allowMultiple, IssuerPolicyReference = policyReference,
            SubjectModuleId = subject, SubjectDisplayKey = display, PrerequisiteBaseEntitlements = prerequisites,
            CustomClaims = claims
        };
        // The bounds used when writing are rechecked on decoded data, and a violation surfaces
        // here as ArgumentOutOfRangeException, not FormatException.
        ValidateClaimBounds(payload);
        // Any decoded claim key starting with "critical:" ends decoding with FormatException. The
        // test is ordinal, so "Critical:x" is not caught.
        if (claims.Keys.Any(key => key.StartsWith("critical:", StringComparison.Ordinal)))
        {
            throw new FormatException("Unknown critical claims are forbidden.");
        }
        return payload;
    }

    /// <summary>
    /// Writes a fixed 12-entry map. Enum sets go out in ascending numeric order and text sets
    /// through WriteTextSet, so equal policies produce identical bytes.
    /// </summary>
    private static void WritePolicy(CborWriter writer, IssuerPolicy policy)
    {
        writer.WriteStartMap(12);
        writer.WriteInt32(1);
        writer.WriteStartArray(policy.AllowedFamilies.Count);
        foreach (var family in policy.AllowedFamilies.Order())
        {
            writer.WriteInt32((byte)family);
        }
        writer.WriteEndArray();
        writer.WriteInt32(2);
        WriteTextSet(writer, policy.AllowedCodePrefixes);
        writer.WriteInt32(3);
        WriteTextSet(writer, policy.AllowedFileExtensions);
        writer.WriteInt32(4);
        WriteTextSet(writer, policy.AllowedFeatureNamespaces);
        WriteText(writer, 5, policy.NotBeforeUtc.ToUniversalTime().ToString("O"));
        WriteText(writer, 6, policy.NotAfterUtc.ToUniversalTime().ToString("O"));
        writer.WriteInt32(7);
        WriteNullableText(writer, policy.MaximumEntitlementValidUntilUtc?.ToUniversalTime().ToString("O"));
        writer.WriteInt32(8);
        writer.WriteBoolean(policy.AllowPerpetualEntitlements);
        writer.WriteInt32(9);
        writer.WriteStartArray(policy.AllowedDeviceBindingModes.Count);
        foreach (var mode in policy.AllowedDeviceBindingModes.Order())
        {
            writer.WriteInt32((byte)mode);
        }
        writer.WriteEndArray();
        writer.WriteInt32(10);
        writer.WriteBoolean(policy.AllowMultipleDevices);
        writer.WriteInt32(11);
        WriteNullableText(writer, policy.MinimumAppVersion);
        writer.WriteInt32(12);
        WriteNullableText(writer, policy.MaximumAppVersion);
        writer.WriteEndMap();
    }

    private static IssuerPolicy ReadPolicy(CborReader reader)
    {
        // The pattern test also fails when ReadStartMap returns null, so an indefinite-length
        // policy map is rejected here too.
        if (reader.ReadStartMap() is not 12)
        {
            throw new FormatException("Issuer policy field count is invalid.");
        }
        ExpectKey(reader, 1);
        var families = ReadEnumSet<OfflineEntitlementFamily>(reader);
        ExpectKey(reader, 2);
        var prefixes = ReadTextSet(reader);
        ExpectKey(reader, 3);
        // Extensions are collected case-insensitively, so two entries that differ only in case
        // count as a duplicate and fail the read.
        var extensions = ReadTextSet(reader, StringComparer.OrdinalIgnoreCase);
        ExpectKey(reader, 4);
        var namespaces = ReadTextSet(reader);
        ExpectKey(reader, 5);
        var notBefore = ParseDate(ReadText(reader));
        ExpectKey(reader, 6);
        var notAfter = ParseDate(ReadText(reader));
        ExpectKey(reader, 7);
        var maximumUntil = ParseNullableDate(ReadNullableText(reader));
        ExpectKey(reader, 8);
        var allowPerpetual = reader.ReadBoolean();
        ExpectKey(reader, 9);
        var modes = ReadEnumSet<DeviceBindingMode>(reader);
        ExpectKey(reader, 10);
        var allowMultiple = reader.ReadBoolean();
        ExpectKey(reader, 11);
        var minimum = ReadNullableText(reader);
        ExpectKey(reader, 12);
        var maximum = ReadNullableText(reader);
        reader.ReadEndMap();
        return new IssuerPolicy
        {
            AllowedFamilies = families, AllowedCodePrefixes = prefixes, AllowedFileExtensions = extensions,
            AllowedFeatureNamespaces = namespaces, NotBeforeUtc = notBefore, NotAfterUtc = notAfter,
            MaximumEntitlementValidUntilUtc = maximumUntil, AllowPerpetualEntitlements = allowPerpetual,
            AllowedDeviceBindingModes = modes, AllowMultipleDevices = allowMultiple, MinimumAppVersion = minimum,
            MaximumAppVersion = maximum
        };
    }

    /// <summary>
    /// Reads an integer array into a set and rejects any value not defined by T or any repeated
    /// value. Unlike ReadTextSet, it does not check element order.
    /// </summary>
    private static IReadOnlySet<T> ReadEnumSet<T>(CborReader reader) where T : struct, Enum
    {
        var count = reader.ReadStartArray() ?? throw new FormatException("Indefinite arrays are forbidden.");
        var values = new HashSet<T>();
        for (var index = 0; index < count; index++)
        {
            var value = (T)Enum.ToObject(typeof(T), reader.ReadInt32());
            if (!Enum.IsDefined(value) || !values.Add(value))
            {
                throw new FormatException("Enum set is invalid.");
            }
        }
        reader.ReadEndArray();
        return values;
    }

    private static void WriteTextSet(CborWriter writer, IEnumerable<string> values)
    {
        // Duplicates are removed ordinally, then values are sorted length-first by UTF-8 bytes.
        // For example, "zz" sorts before "aaa" because its encoding is shorter.
        var orderedValues = values.Distinct(StringComparer.Ordinal).Order(CborTextComparer.Instance).ToArray();
        writer.WriteStartArray(orderedValues.Length);
        foreach (var value in orderedValues)
        {
            WriteBoundedText(writer, value);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Each element must sort strictly after the previous one under CborTextComparer, which rejects
    /// unsorted input and exact repeats. The HashSet Add also rejects values that are equal under
    /// the supplied comparer.
    /// </summary>
    private static IReadOnlySet<string> ReadTextSet(
        CborReader reader, IEqualityComparer<string>? comparer = null)
    {
        var count = reader.ReadStartArray() ?? throw new FormatException("Indefinite arrays are forbidden.");
        var values = new HashSet<string>(comparer ?? StringComparer.Ordinal);
        string? previous = null;
        for (var index = 0; index < count; index++)
        {
            var current = ReadText(reader);
            if (!values.Add(current) || previous is not null
                && CborTextComparer.Instance.Compare(previous, current) >= 0)
            {
                throw new FormatException("Text set is non-canonical.");
            }
            previous = current;
        }
        reader.ReadEndArray();
        return values;
    }

    private static void WriteTextMap(CborWriter writer, IReadOnlyDictionary<string, string> values)
    {
        writer.WriteStartMap(values.Count);
        // Entries are ordered by key with the same length-first byte order that ReadTextMap checks
        // on the way back in.
        foreach (var pair in values.OrderBy(static pair => pair.Key, CborTextComparer.Instance))
        {
            WriteBoundedText(writer, pair.Key);
            WriteBoundedText(writer, pair.Value);
        }
        writer.WriteEndMap();
    }

    private static IReadOnlyDictionary<string, string> ReadTextMap(CborReader reader)
    {
        var count = reader.ReadStartMap() ?? throw new FormatException("Indefinite maps are forbidden.");
        // The declared count is checked before any entry is read, so a map claiming thousands of
        // entries fails at once.
        if (count > 64)
        {
            throw new FormatException("Too many custom claims.");
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string? previousKey = null;
        for (var index = 0; index < count; index++)
        {
            var key = ReadText(reader);
            // Keys must strictly ascend under CborTextComparer, so a repeated key is already
            // rejected here as non-canonical.
            if (previousKey is not null
                && CborTextComparer.Instance.Compare(previousKey, key) >= 0)
            {
                throw new FormatException("Custom claims are non-canonical.");
            }
            if (!values.TryAdd(key, ReadText(reader)))
            {
                throw new FormatException("Duplicate custom claim.");
            }
            previousKey = key;
        }
        reader.ReadEndMap();
        return values;
    }

    /// <summary>
    /// Limits the number of custom claims and the UTF-8 size of every claim key, claim value,
    /// feature and prerequisite. Other payload text is bounded one field at a time by
    /// WriteBoundedText and ReadText.
    /// </summary>
    private static void ValidateClaimBounds(OfflineEntitlementPayload payload)
    {
        if (payload.CustomClaims.Count > EntitlementAlgorithms.MaximumCustomClaims)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), "Too many custom claims.");
        }
        foreach (var text in payload.CustomClaims.SelectMany(
                     pair => new[] { pair.Key, pair.Value })
                     .Concat(payload.FeatureSet)
                     .Concat(payload.PrerequisiteBaseEntitlements))
        {
            if (Encoding.UTF8.GetByteCount(text) > EntitlementAlgorithms.MaximumTextClaimBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(payload), "Text claim exceeds the configured limit.");
            }
        }
    }

    private static void WriteInt(CborWriter writer, int key, int value)
    {
        writer.WriteInt32(key); writer.WriteInt32(value);
    }

    private static void WriteText(CborWriter writer, int key, string value)
    {
        writer.WriteInt32(key);
        WriteBoundedText(writer, value);
    }

    /// <summary>
    /// Null is refused, and the length is measured in UTF-8 bytes rather than characters. A
    /// 2,100-character string of two-byte characters is 4,200 bytes and is rejected.
    /// </summary>
    private static void WriteBoundedText(CborWriter writer, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (Encoding.UTF8.GetByteCount(value) > EntitlementAlgorithms.MaximumTextClaimBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        writer.WriteTextString(value);
    }

    private static string ReadText(CborReader reader)
    {
        // The limit is applied after decoding, so the whole string is materialized before it can
        // be rejected.
        var value = reader.ReadTextString();
        if (Encoding.UTF8.GetByteCount(value) > EntitlementAlgorithms.MaximumTextClaimBytes)
        {
            throw new FormatException("Text claim exceeds the configured limit.");
        }
        return value;
    }

    private static void WriteNullableText(CborWriter writer, string? value)
    {
        if (value is null)
        {
            writer.WriteNull();
        }
        else
        {
            WriteBoundedText(writer, value);
        }
    }

    private static string? ReadNullableText(CborReader reader)
    {
        // Peeks first so that a CBOR null becomes a C# null, while any other item must be a text
        // string or ReadTextString throws.
        return reader.PeekState() == CborReaderState.Null ? ReadNull(reader) : ReadText(reader);
    }

    private static string? ReadNull(CborReader reader)
    {
        reader.ReadNull();
        return null;
    }

    private static DateTimeOffset ParseDate(string value)
    {
        // The exact "O" pattern rejects any other date layout, and the result is normalized to UTC
        // to match what the serializers write.
        return DateTimeOffset.ParseExact(
            value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
    }

    private static DateTimeOffset? ParseNullableDate(string? value)
    {
        return value is null ? null : ParseDate(value);
    }

    private static void ExpectKey(CborReader reader, int expected)
    {
        if (reader.ReadInt32() != expected)
        {
            throw new FormatException("CBOR map is non-canonical or contains an unknown field.");
        }
    }

    private static void EnsureComplete(CborReader reader)
    {
        // BytesRemaining counts input past the current position, so any byte after the closing map
        // makes it nonzero.
        if (reader.BytesRemaining != 0)
        {
            throw new FormatException("Trailing CBOR bytes are forbidden.");
        }
    }

    /// <summary>
    /// Orders strings the way canonical CBOR orders encoded text keys: the shorter UTF-8 encoding
    /// comes first, then bytes are compared one by one. Null sorts before any string.
    /// </summary>
    private sealed class CborTextComparer : IComparer<string>
    {
        public static CborTextComparer Instance { get; } = new();

        public int Compare(string? left, string? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left is null)
            {
                return -1;
            }
            if (right is null)
            {
                return 1;
            }
            // Each comparison allocates both encodings. For example, "é" and "ab" are both 2
            // bytes, and the first bytes 0xC3 and 0x61 decide the order, so "ab" comes first.
            var leftBytes = Encoding.UTF8.GetBytes(left);
            var rightBytes = Encoding.UTF8.GetBytes(right);
            var byLength = leftBytes.Length.CompareTo(rightBytes.Length);
            return byLength == 0 ? leftBytes.AsSpan().SequenceCompareTo(rightBytes) : byLength;
        }
    }
}
