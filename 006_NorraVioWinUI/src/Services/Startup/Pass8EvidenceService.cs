/*
 * Normalizes evidence records before they leave the app. Normalize rejects a record whose schema
 * is not 1 or whose identifiers are malformed, downgrades unconfirmed passes in four dimensions,
 * and cleans the free text and attachment path. Export runs every record through Normalize and
 * serializes the batch as indented JSON, with enums written by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class Pass8EvidenceService
{
    /// <summary>
    /// An identifier must start with a letter or digit and be 1 to 128 characters long, using only
    /// letters, digits, dot, underscore and hyphen.
    /// </summary>
    private static readonly Regex SafeIdentifier = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant);
    private const int MaximumSafeTextLength = 512;

    public Pass8EvidenceRecord Normalize(Pass8EvidenceRecord record, bool automatedSubmission)
    {
        if (record.SchemaVersion != 1 || !SafeIdentifier.IsMatch(record.ScenarioId) || !SafeIdentifier.IsMatch(record.CapabilityId))
            throw new InvalidDataException("Evidence identity or schema is invalid.");
        var result = record.Result;
        // In these four dimensions a Pass stands only when a person confirmed it and the
        // submission is not automated; otherwise it becomes NotRun. Fail and other results are
        // left unchanged.
        if ((record.Dimension is EvidenceDimension.ActivationActiveLoopback or EvidenceDimension.VerificationActivation
            or EvidenceDimension.ChannelProof or EvidenceDimension.Distribution) &&
            (automatedSubmission || !record.HumanConfirmed) && result == EvidenceResult.Pass)
        {
            result = EvidenceResult.NotRun;
        }

        return record with
        {
            Result = result,
            HumanConfirmed = !automatedSubmission && record.HumanConfirmed,
            TimestampUtc = record.TimestampUtc.ToUniversalTime(),
            BuildVersion = Sanitize(record.BuildVersion),
            Environment = Sanitize(record.Environment),
            Notes = Sanitize(record.Notes),
            AttachmentReference = NormalizeAttachment(record.AttachmentReference)
        };
    }

    public string Export(IEnumerable<Pass8EvidenceRecord> records, bool automatedSubmission = true)
        => JsonSerializer.Serialize(new Pass8EvidenceReport
        {
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Records = records.Select(r => Normalize(r, automatedSubmission)).ToArray()
        }, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });

    private static string Sanitize(string value)
    {
        // Line breaks become spaces so the value stays on one line. The trimmed text is cut to 512
        // characters and then replaced whole by "[redacted]" if it contains any sensitive term.
        var safe = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (safe.Length > MaximumSafeTextLength) safe = safe[..MaximumSafeTextLength];
        return SupportSnapshotPrivacyGuard.ContainsSensitiveNameOrValue(safe) ? "[redacted]" : safe;
    }

    private static string? NormalizeAttachment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Backslashes become forward slashes before the checks, so "..\x" is caught as "../x".
        // Rooted paths, parent segments, colons and paths over 256 characters are all dropped to
        // null.
        var normalized = value.Replace('\\', '/').Trim();
        return normalized.StartsWith('/') || normalized.Contains("../", StringComparison.Ordinal) ||
            normalized.Contains(':') || normalized.Length > 256 ? null : normalized;
    }
}
