/*
 * Tracks the teacher review of an AI-generated transcript inside a metadata JSON string, and
 * cleans transcript text for display and for prompts. Each Mark method parses the metadata,
 * rewrites the review fields and returns compact JSON, so callers must store the returned string
 * and pass it to the next call. Statuses move from GeneratedNeedsReview to Accepted,
 * EditedAccepted or Rejected. ReprocessRequested saves the current transcript and the prior status
 * so that MarkGenerated can archive them. Status is written under both camelCase and PascalCase
 * keys and read from either, and metadata without a status falls back to a teacherReviewed flag or
 * to a marker line in the transcript.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Models;

public static class ContextTranscriptReviewMetadata
{
    /// <summary>
    /// A marker line in the transcript text counts as proof of review when no explicit status says
    /// otherwise; RemoveLegacyReviewHeader strips it.
    /// </summary>
    public const string LegacyTeacherReviewedTranscriptMarker = "[Teacher-reviewed transcript based on AI transcription]";
    public const string GeneratedNeedsReview = "GeneratedNeedsReview";
    public const string Accepted = "Accepted";
    public const string EditedAccepted = "EditedAccepted";
    public const string Rejected = "Rejected";
    public const string ReprocessRequested = "ReprocessRequested";
    /// <summary>
    /// Matches a whole trimmed line like "--- Selected area 3 processed on &lt;anything&gt; ---"
    /// and captures the area number.
    /// </summary>
    private static readonly Regex VerboseSelectedAreaHeaderRegex = new(
        @"^---\s*Selected\s+area\s+(?<area>\d+)\s+processed\s+on\s+.*---\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the bare form "--- Selected area 3 ---".
    /// </summary>
    private static readonly Regex ShortSelectedAreaHeaderRegex = new(
        @"^---\s*Selected\s+area\s+(?<area>\d+)\s*---\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Rejected, and a reprocess requested after a rejection, return false even when the flag or
    /// the marker is present. Accepted and EditedAccepted return true. Otherwise the flag or the
    /// marker decides, so an explicit GeneratedNeedsReview with the marker still in the text
    /// returns true.
    /// </summary>
    public static bool IsTeacherReviewed(string? metadataJson, string? transcriptText)
    {
        var reviewStatus = GetReviewStatus(metadataJson, transcriptText);
        if (string.Equals(reviewStatus, Rejected, StringComparison.OrdinalIgnoreCase)
            || (string.Equals(reviewStatus, ReprocessRequested, StringComparison.OrdinalIgnoreCase)
                && string.Equals(TryReadString(metadataJson, "previousReviewStatus", "PreviousReviewStatus"), Rejected, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (string.Equals(reviewStatus, Accepted, StringComparison.OrdinalIgnoreCase)
            || string.Equals(reviewStatus, EditedAccepted, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (TryReadTeacherReviewed(metadataJson))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(transcriptText)
               && transcriptText.Contains(LegacyTeacherReviewedTranscriptMarker, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the same result as IsTeacherReviewed for the same inputs.
    /// </summary>
    public static bool IsPromptReady(string? metadataJson, string? transcriptText)
    {
        return IsTeacherReviewed(metadataJson, transcriptText);
    }

    public static bool IsRejected(string? metadataJson)
    {
        // No transcript is passed, so the marker cannot affect the result; a rejection still
        // counts while a reprocess it led to is pending.
        var reviewStatus = GetReviewStatus(metadataJson, null);
        return string.Equals(reviewStatus, Rejected, StringComparison.OrdinalIgnoreCase)
               || (string.Equals(reviewStatus, ReprocessRequested, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(TryReadString(metadataJson, "previousReviewStatus", "PreviousReviewStatus"), Rejected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Precedence: an explicit reviewStatus comes first, normalised so that an unknown value
    /// becomes GeneratedNeedsReview. Next comes the flag or the marker, giving EditedAccepted when
    /// transcriptEditedByTeacher is true. Then any transcript text gives GeneratedNeedsReview;
    /// otherwise the result is an empty string.
    /// </summary>
    public static string GetReviewStatus(string? metadataJson, string? transcriptText)
    {
        var explicitStatus = TryReadString(metadataJson, "reviewStatus", "ReviewStatus");
        if (!string.IsNullOrWhiteSpace(explicitStatus))
        {
            return NormalizeReviewStatus(explicitStatus);
        }

        if ((TryReadTeacherReviewed(metadataJson)
             || (!string.IsNullOrWhiteSpace(transcriptText)
                 && transcriptText.Contains(LegacyTeacherReviewedTranscriptMarker, StringComparison.OrdinalIgnoreCase))))
        {
            return TryReadBool(metadataJson, "transcriptEditedByTeacher", "TranscriptEditedByTeacher") ? EditedAccepted : Accepted;
        }

        if (!string.IsNullOrWhiteSpace(transcriptText))
        {
            return GeneratedNeedsReview;
        }

        return string.Empty;
    }

    /// <summary>
    /// Resets review to GeneratedNeedsReview for a newly generated transcript, stores it as the
    /// original, clears edits and the reprocess snapshot, and archives the earlier transcript when
    /// the earlier status was Rejected or EditedAccepted.
    /// </summary>
    public static string MarkGenerated(
        string? metadataJson,
        DateTimeOffset generatedAtUtc,
        string? originalTranscript,
        string sourceType,
        string mode,
        string? previousReviewStatus = null)
    {
        var root = ParseRoot(metadataJson);
        // An explicit previousReviewStatus argument overrides the stored status; the stored status
        // is read without transcript text.
        var status = string.IsNullOrWhiteSpace(previousReviewStatus)
            ? GetReviewStatus(metadataJson, null)
            : NormalizeReviewStatus(previousReviewStatus);
        // ReprocessRequested is replaced by the status saved before the request. For example,
        // Rejected, then a reprocess request, then MarkGenerated archives the transcript as
        // rejected; with nothing saved, the status stays ReprocessRequested and nothing is
        // archived.
        if (string.Equals(status, ReprocessRequested, StringComparison.OrdinalIgnoreCase))
        {
            var previousStatus = TryReadString(root, "previousReviewStatus", "PreviousReviewStatus");
            if (!string.IsNullOrWhiteSpace(previousStatus))
            {
                status = NormalizeReviewStatus(previousStatus);
            }
        }

        // The pre-reprocess snapshot is preferred, then the edited, then the original transcript.
        var previousTranscript = TryReadString(root, "activeTranscriptBeforeReprocess", "editedTranscript", "originalTranscript");
        if (!string.IsNullOrWhiteSpace(previousTranscript))
        {
            // Accepted transcripts are not archived. Rejected and EditedAccepted keep a copy with
            // their timestamp, which falls back to generatedAtUtc when none was recorded.
            if (string.Equals(status, Rejected, StringComparison.OrdinalIgnoreCase))
            {
                root["previousRejectedTranscript"] = previousTranscript;
                root["previousRejectedAt"] = TryReadString(root, "rejectedAtUtc", "RejectedAtUtc")
                                              ?? generatedAtUtc.UtcDateTime.ToString("O");
            }
            else if (string.Equals(status, EditedAccepted, StringComparison.OrdinalIgnoreCase))
            {
                root["previousEditedTranscript"] = previousTranscript;
                root["previousEditedAcceptedAt"] = TryReadString(root, "lastEditedAt", "TranscriptEditedAtUtc")
                                                     ?? generatedAtUtc.UtcDateTime.ToString("O");
            }
        }

        // Both casings are reset because TryReadTeacherReviewed checks either one; a leftover true
        // would still count the new transcript as reviewed.
        root["teacherReviewed"] = false;
        root["TeacherReviewed"] = false;
        root["reviewStatus"] = GeneratedNeedsReview;
        root["ReviewStatus"] = GeneratedNeedsReview;
        root["generatedAtUtc"] = generatedAtUtc.UtcDateTime.ToString("O");
        root["sourceType"] = sourceType;
        root["processingMode"] = mode;
        root["originalTranscript"] = originalTranscript ?? string.Empty;
        // Clearing these makes a later reprocess request snapshot the new original rather than
        // older edits.
        root["editedTranscript"] = null;
        root["lastEditedAt"] = null;
        root["activeTranscriptBeforeReprocess"] = null;
        // Records the status being replaced; a blank status leaves any older value in place.
        if (!string.IsNullOrWhiteSpace(status))
        {
            root["previousReviewStatus"] = status;
        }

        return ToJson(root);
    }

    /// <summary>
    /// Writes the reviewed flags, timestamp, source, edit flag, status and display mode under both
    /// casings; the display mode falls back to ReviewedPlainText when blank.
    /// </summary>
    public static string MarkTeacherReviewed(string? metadataJson, DateTimeOffset reviewedAtUtc, bool edited, string displayMode)
    {
        var root = ParseRoot(metadataJson);
        root["teacherReviewed"] = true;
        root["teacherReviewedAtUtc"] = reviewedAtUtc.UtcDateTime.ToString("O");
        root["teacherReviewedSource"] = "AI transcription";
        root["transcriptEditedByTeacher"] = edited;
        root["TeacherReviewed"] = true;
        root["TeacherReviewedAtUtc"] = reviewedAtUtc.UtcDateTime.ToString("O");
        root["TeacherReviewedSource"] = "AI transcription";
        root["TranscriptEditedByTeacher"] = edited;
        if (edited)
        {
            root["TranscriptEditedAtUtc"] = reviewedAtUtc.UtcDateTime.ToString("O");
            root["lastEditedAt"] = reviewedAtUtc.UtcDateTime.ToString("O");
        }
        root["reviewStatus"] = edited ? EditedAccepted : Accepted;
        root["ReviewStatus"] = edited ? EditedAccepted : Accepted;
        if (edited)
        {
            // Keeps any stored edited transcript and otherwise writes an empty string; the text
            // never comes from a parameter, which is why MarkAccepted writes it first.
            root["editedTranscript"] = TryReadString(root, "editedTranscript", "EditedTranscript") ?? string.Empty;
        }
        root["transcriptDisplayMode"] = string.IsNullOrWhiteSpace(displayMode) ? "ReviewedPlainText" : displayMode;
        root["TranscriptDisplayMode"] = string.IsNullOrWhiteSpace(displayMode) ? "ReviewedPlainText" : displayMode;
        return ToJson(root);
    }

    /// <summary>
    /// Fills originalTranscript only when none is stored, so the first AI text survives later
    /// edits. An edited text goes to editedTranscript, then MarkTeacherReviewed sets the flags on
    /// the re-serialised JSON.
    /// </summary>
    public static string MarkAccepted(string? metadataJson, DateTimeOffset acceptedAtUtc, string? transcriptText, bool edited, string displayMode)
    {
        var root = ParseRoot(metadataJson);
        if (string.IsNullOrWhiteSpace(TryReadString(root, "originalTranscript", "OriginalTranscript")))
        {
            root["originalTranscript"] = transcriptText ?? string.Empty;
        }

        if (edited)
        {
            root["editedTranscript"] = transcriptText ?? string.Empty;
            root["lastEditedAt"] = acceptedAtUtc.UtcDateTime.ToString("O");
        }

        return MarkTeacherReviewed(ToJson(root), acceptedAtUtc, edited, displayMode);
    }

    /// <summary>
    /// Setting both flags false keeps either casing from restoring acceptance; rejectedAtUtc is
    /// later copied by MarkGenerated into previousRejectedAt.
    /// </summary>
    public static string MarkRejected(string? metadataJson, DateTimeOffset rejectedAtUtc, string? transcriptText)
    {
        var root = ParseRoot(metadataJson);
        if (string.IsNullOrWhiteSpace(TryReadString(root, "originalTranscript", "OriginalTranscript"))
            && !string.IsNullOrWhiteSpace(transcriptText))
        {
            root["originalTranscript"] = transcriptText;
        }

        root["teacherReviewed"] = false;
        root["TeacherReviewed"] = false;
        root["reviewStatus"] = Rejected;
        root["ReviewStatus"] = Rejected;
        root["rejectedAtUtc"] = rejectedAtUtc.UtcDateTime.ToString("O");
        return ToJson(root);
    }

    /// <summary>
    /// Snapshots the edited transcript, or the original when there is no edit, for MarkGenerated to
    /// archive. previousReviewStatus is overwritten only by a real prior status, so after two
    /// requests following a rejection it still says Rejected.
    /// </summary>
    public static string MarkReprocessRequested(string? metadataJson, DateTimeOffset requestedAtUtc)
    {
        var root = ParseRoot(metadataJson);
        var currentStatus = GetReviewStatus(metadataJson, null);
        var currentTranscript = TryReadString(root, "editedTranscript", "originalTranscript");
        if (!string.IsNullOrWhiteSpace(currentTranscript))
        {
            root["activeTranscriptBeforeReprocess"] = currentTranscript;
        }

        root["reviewStatus"] = ReprocessRequested;
        root["ReviewStatus"] = ReprocessRequested;
        root["reprocessRequestedAtUtc"] = requestedAtUtc.UtcDateTime.ToString("O");
        if (!string.IsNullOrWhiteSpace(currentStatus)
            && !string.Equals(currentStatus, ReprocessRequested, StringComparison.OrdinalIgnoreCase))
        {
            root["previousReviewStatus"] = currentStatus;
        }

        return ToJson(root);
    }

    /// <summary>
    /// Drops the marker and the two fixed notice lines wherever they appear, then drops blank lines
    /// until the first kept line, while later blank lines stay. The lines are rejoined with the
    /// platform newline and trimmed.
    /// </summary>
    public static string RemoveLegacyReviewHeader(string? transcriptText)
    {
        if (string.IsNullOrWhiteSpace(transcriptText))
        {
            return string.Empty;
        }

        var lines = transcriptText.Split(["\r\n", "\n"], StringSplitOptions.None);
        var output = new List<string>();
        var removingLeadingBlank = true;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Equals(LegacyTeacherReviewedTranscriptMarker, StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("This transcript was accepted by the teacher after review.", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("This transcript was edited by the teacher after AI processing.", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (removingLeadingBlank && string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            removingLeadingBlank = false;
            output.Add(line);
        }

        return string.Join(Environment.NewLine, output).Trim();
    }

    /// <summary>
    /// Display text and prompt text go through the same normalisation.
    /// </summary>
    public static string NormalizeTranscriptForReviewDisplay(string? transcriptText)
    {
        return NormalizeTranscriptSegmentHeaders(transcriptText);
    }

    public static string NormalizeTranscriptForPrompt(string? transcriptText)
    {
        return NormalizeTranscriptSegmentHeaders(transcriptText);
    }

    /// <summary>
    /// Rewrites both header forms to "--- Selected Area N ---". Once a verbose header has been
    /// seen, the known metadata lines are dropped wherever they appear later, because the flag is
    /// never reset. Runs of blank lines collapse to one.
    /// </summary>
    private static string NormalizeTranscriptSegmentHeaders(string? transcriptText)
    {
        if (string.IsNullOrWhiteSpace(transcriptText))
        {
            return string.Empty;
        }

        var lines = transcriptText.Split(["\r\n", "\n"], StringSplitOptions.None);
        var output = new List<string>();
        var skippingVerboseMetadata = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            var verboseMatch = VerboseSelectedAreaHeaderRegex.Match(trimmed);
            if (verboseMatch.Success)
            {
                skippingVerboseMetadata = true;
                output.Add($"--- Selected Area {verboseMatch.Groups["area"].Value} ---");
                continue;
            }

            var shortMatch = ShortSelectedAreaHeaderRegex.Match(trimmed);
            if (shortMatch.Success)
            {
                output.Add($"--- Selected Area {shortMatch.Groups["area"].Value} ---");
                continue;
            }

            if (skippingVerboseMetadata && IsVerboseSelectedAreaMetadataLine(trimmed))
            {
                continue;
            }

            output.Add(line);
        }

        return CollapseExtraBlankLines(output).Trim();
    }

    private static bool IsVerboseSelectedAreaMetadataLine(string trimmedLine)
    {
        return trimmedLine.Equals("AI-generated selected-area transcript - teacher review required", StringComparison.OrdinalIgnoreCase)
               || trimmedLine.StartsWith("Source: crop from ", StringComparison.OrdinalIgnoreCase)
               || trimmedLine.StartsWith("Warnings:", StringComparison.OrdinalIgnoreCase)
               || trimmedLine.StartsWith("Tip: Select one paragraph, column, table, or small section.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the first blank line of each run, e.g. text, blank, blank, text becomes text, blank,
    /// text.
    /// </summary>
    private static string CollapseExtraBlankLines(IReadOnlyList<string> lines)
    {
        var result = new List<string>();
        var previousWasBlank = false;
        foreach (var line in lines)
        {
            var blank = string.IsNullOrWhiteSpace(line);
            if (blank && previousWasBlank)
            {
                continue;
            }

            result.Add(line);
            previousWasBlank = blank;
        }

        return string.Join(Environment.NewLine, result);
    }

    /// <summary>
    /// Unlike TryReadBool, a non-boolean value under the first key throws inside the try, so the
    /// result is false without checking the other casing.
    /// </summary>
    private static bool TryReadTeacherReviewed(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return false;
        }

        try
        {
            if (JsonNode.Parse(metadataJson) is not JsonObject root)
            {
                return false;
            }

            return root["teacherReviewed"]?.GetValue<bool>() == true
                   || root["TeacherReviewed"]?.GetValue<bool>() == true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank, malformed or non-object JSON yields an empty object, so a Mark method then builds its
    /// fields from scratch.
    /// </summary>
    private static JsonObject ParseRoot(string? metadataJson)
    {
        try
        {
            return JsonNode.Parse(string.IsNullOrWhiteSpace(metadataJson) ? "{}" : metadataJson) as JsonObject ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }

    private static string ToJson(JsonObject root)
    {
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Matching is exact after trimming, so "accepted" in a different case becomes
    /// GeneratedNeedsReview.
    /// </summary>
    private static string NormalizeReviewStatus(string status)
    {
        return status.Trim() switch
        {
            Accepted => Accepted,
            EditedAccepted => EditedAccepted,
            Rejected => Rejected,
            ReprocessRequested => ReprocessRequested,
            _ => GeneratedNeedsReview
        };
    }

    /// <summary>
    /// Returns true if any key holds boolean true; values of other types are skipped.
    /// </summary>
    private static bool TryReadBool(string? metadataJson, params string[] keys)
    {
        var root = ParseRoot(metadataJson);
        foreach (var key in keys)
        {
            try
            {
                if (root[key]?.GetValue<bool>() == true)
                {
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        return false;
    }

    private static string? TryReadString(string? metadataJson, params string[] keys)
    {
        return TryReadString(ParseRoot(metadataJson), keys);
    }

    /// <summary>
    /// Returns the first non-blank string among the keys, in order; non-string values are skipped,
    /// and null means none was found.
    /// </summary>
    private static string? TryReadString(JsonObject root, params string[] keys)
    {
        foreach (var key in keys)
        {
            try
            {
                var value = root[key]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        return null;
    }
}
