/*
 * Sorts typed activation codes into prefixed offline families or the unprefixed online family,
 * yielding a cleaned payload and grouped display code, or else a failure category. Classify picks
 * the path from the code's shape, TryNormalizePayload cleans and length-checks the payload, and
 * Group inserts hyphens. Other helpers map offline families to prefixes, file extensions and the
 * separate offline enum, and make random 12-character payloads.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorraVio.Security.Entitlements;

public static class ActivationCodeClassifier
{
    /// <summary>
    /// Crockford base32: 32 symbols, omitting I, L, O and U.
    /// </summary>
    public const string CrockfordAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly IReadOnlyDictionary<string, ActivationCodeFamily> OfflinePrefixes = new Dictionary<string, ActivationCodeFamily>(StringComparer.Ordinal)
    {
        ["BETA"] = ActivationCodeFamily.OfflineBeta,
        ["PROF"] = ActivationCodeFamily.OfflineProfessional,
        ["DEVP"] = ActivationCodeFamily.OfflineDeveloper,
        ["SUBJ"] = ActivationCodeFamily.OfflineSubjectModule
    };

    public static ActivationCodeClassification Classify(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return Invalid(EntitlementFailureCategory.InvalidCodeFormat);
        var normalized = input.Trim();

        // Reject Unicode-only or homoglyph shapes before uppercasing.
        if (normalized.Any(character => character > 127)) return Invalid(EntitlementFailureCategory.InvalidCodeFormat);
        // A hyphen at index 4 after four ASCII letters marks an offline code; e.g.
        // "prof-abcd-efgh-jkmn" gives prefix PROF and display PROF-ABCD-EFGH-JKMN.
        if (normalized.IndexOf('-') == 4 && normalized.Take(4).All(char.IsAsciiLetter))
        {
            var prefix = normalized[..4].ToUpperInvariant();
            // Letter prefixes other than the four known ones are reported as an unknown prefix
            // rather than a format error.
            if (!OfflinePrefixes.TryGetValue(prefix, out var family)) return Invalid(EntitlementFailureCategory.UnknownPrefix);
            // The text after the hyphen must clean to exactly 12 symbols.
            if (!TryNormalizePayload(normalized[5..], 12, out var payload)) return Invalid(EntitlementFailureCategory.InvalidCodeFormat);
            return new ActivationCodeClassification
            {
                Family = family,
                Prefix = prefix,
                NormalizedPayload = payload,
                CanonicalDisplayCode = prefix + "-" + Group(payload),
                FailureCategory = EntitlementFailureCategory.None
            };
        }

        // Anything else must clean to 16 symbols: "ABCD EFGH IJKL MNOP" becomes ABCDEFGH1JK1MN0P,
        // shown as ABCD-EFGH-1JK1-MN0P, and Prefix stays null.
        if (!TryNormalizePayload(normalized, 16, out var onlinePayload)) return Invalid(EntitlementFailureCategory.InvalidCodeFormat);
        return new ActivationCodeClassification
        {
            Family = ActivationCodeFamily.OnlineCommercial,
            NormalizedPayload = onlinePayload,
            CanonicalDisplayCode = Group(onlinePayload),
            FailureCategory = EntitlementFailureCategory.None
        };
    }
    public static string GetPrefix(OfflineEntitlementFamily family) => family switch
    {
        OfflineEntitlementFamily.Beta => "BETA", OfflineEntitlementFamily.Professional => "PROF",
        OfflineEntitlementFamily.Developer => "DEVP", OfflineEntitlementFamily.SubjectModule => "SUBJ",
        _ => throw new ArgumentOutOfRangeException(nameof(family))
    };
    public static string GetExtension(OfflineEntitlementFamily family) => family switch
    {
        OfflineEntitlementFamily.Beta => ".taabeta", OfflineEntitlementFamily.Professional => ".taaprof",
        OfflineEntitlementFamily.Developer => ".taadev", OfflineEntitlementFamily.SubjectModule => ".taasubj",
        _ => throw new ArgumentOutOfRangeException(nameof(family))
    };
    /// <summary>
    /// Only the four offline families map; OnlineCommercial and Invalid throw.
    /// </summary>
    public static OfflineEntitlementFamily ToOfflineFamily(ActivationCodeFamily family) => family switch
    {
        ActivationCodeFamily.OfflineBeta => OfflineEntitlementFamily.Beta,
        ActivationCodeFamily.OfflineProfessional => OfflineEntitlementFamily.Professional,
        ActivationCodeFamily.OfflineDeveloper => OfflineEntitlementFamily.Developer,
        ActivationCodeFamily.OfflineSubjectModule => OfflineEntitlementFamily.SubjectModule,
        _ => throw new ArgumentOutOfRangeException(nameof(family))
    };
    public static string GenerateRandomPayload()
    {
        Span<byte> bytes = stackalloc byte[12];
        RandomNumberGenerator.Fill(bytes);
        var chars = new char[bytes.Length];
        // Masking to the low five bits indexes all 32 symbols, and since 256 is a multiple of 32
        // each symbol is equally likely.
        for (var index = 0; index < bytes.Length; index++) chars[index] = CrockfordAlphabet[bytes[index] & 31];
        // Clears the random bytes from the stack once they are encoded.
        CryptographicOperations.ZeroMemory(bytes);
        return new string(chars);
    }

    private static bool TryNormalizePayload(string input, int requiredLength, out string payload)
    {
        var output = new StringBuilder(requiredLength);
        foreach (var character in input)
        {
            // Spaces and hyphens are dropped wherever they occur, so grouping in the input is
            // free-form.
            if (character is ' ' or '-') continue;
            var upper = char.ToUpperInvariant(character);
            // Deliberately ambiguous I/L and O are accepted on input, then
            // canonicalized to the Crockford characters 1 and 0.
            var normalized = upper switch { 'I' or 'L' => '1', 'O' => '0', _ => upper };
            // The first character outside the alphabet fails the whole payload at once.
            if (normalized > 127 || !CrockfordAlphabet.Contains(normalized, StringComparison.Ordinal))
            {
                payload = string.Empty;
                return false;
            }
            output.Append(normalized);
        }
        payload = output.ToString();
        // Length is checked only after cleaning, so payloads that are too short or too long fail
        // here.
        return payload.Length == requiredLength;
    }

    /// <summary>
    /// Splits into four-character blocks; validated payloads of 12 or 16 symbols give three or four
    /// groups.
    /// </summary>
    private static string Group(string payload) => string.Join("-", Enumerable.Range(0, payload.Length / 4).Select(index => payload.Substring(index * 4, 4)));
    /// <summary>
    /// Failures leave Prefix, payload and display code unset, so they are null.
    /// </summary>
    private static ActivationCodeClassification Invalid(EntitlementFailureCategory category) => new() { Family = ActivationCodeFamily.Invalid, FailureCategory = category };
}
