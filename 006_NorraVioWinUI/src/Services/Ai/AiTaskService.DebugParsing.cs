/*
 * Helpers for AiTaskService that turn a context bundle and flat debug text into typed debug rows
 * and short status labels. MapDebugContextItems matches each bundle item against the items held in
 * the context manager's rubrics, then labels it with FormatPlannerDecision and
 * FormatContentStatus. The request helpers read string values from request.Parameters, treating
 * blank values as absent or false. The row parsers share one text format: rows are split on
 * newlines and fields on '|'. Leading positional fields come first, then key=value tokens.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    /// <summary>
    /// Builds a case-insensitive lookup of every rubric item by id, then projects each bundle item
    /// into a debug row. Included is true for every decision except NotIncluded, so a MetadataOnly
    /// item is reported as included and also flagged MetadataOnly. A bundle item whose
    /// ContextItemId has no match passes null to FormatContentStatus, which then judges it by the
    /// decision alone.
    /// </summary>
    private IReadOnlyList<AiDebugContextItem> MapDebugContextItems(ContextBundle contextBundle)
    {
        // ToDictionary alone would throw if two rubrics held items whose ids differ only in case
        // or are equal. GroupBy collapses them first, and group.First() keeps the earliest item in
        // rubric order.
        var contextItemsById = _contextManagerViewModel.Rubrics
            .SelectMany(rubric => rubric.Items)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        return contextBundle.Items
            .Select(item => new AiDebugContextItem
            {
                DisplayName = item.DisplayName,
                SourceKind = item.SourceType,
                Area = item.Area,
                RoleHint = item.RoleHint,
                PlannerDecision = FormatPlannerDecision(item.InclusionDecision),
                ContentStatus = FormatContentStatus(contextItemsById.GetValueOrDefault(item.ContextItemId), item.InclusionDecision),
                TokenEstimate = item.EstimatedTokens,
                Included = item.InclusionDecision != ContextInclusionDecision.NotIncluded,
                MetadataOnly = item.InclusionDecision == ContextInclusionDecision.MetadataOnly,
                Reason = item.Reason,
                FinalPackingDecision = item.FinalPackingDecision.ToString(),
                FinalPackingReason = item.FinalPackingReason,
                FinalEstimatedTokenContribution = item.FinalEstimatedTokens
            })
            .ToList();
    }

    /// <summary>
    /// FullContent and ExtractedContent both map to "Extracted content", so the debug view cannot
    /// tell them apart. Any enum value not listed falls back to its own name through ToString.
    /// </summary>
    private static string FormatPlannerDecision(ContextInclusionDecision decision)
    {
        return decision switch
        {
            ContextInclusionDecision.FullContent => "Extracted content",
            ContextInclusionDecision.ExtractedContent => "Extracted content",
            ContextInclusionDecision.Summary => "Summary",
            ContextInclusionDecision.MetadataOnly => "Metadata only",
            ContextInclusionDecision.NotIncluded => "Not included",
            _ => decision.ToString()
        };
    }

    /// <summary>
    /// The checks run in priority order, and the first match wins. Paused beats Ignored, Ignored
    /// beats Failed, and Failed beats Info only. For example, a paused item that is also
    /// ForceExclude reports "Paused". A failed item with a MetadataOnly decision reports "Failed".
    /// Moving a check changes which label such overlapping cases get.
    /// </summary>
    private static string FormatContentStatus(ContextItem? contextItem, ContextInclusionDecision decision)
    {
        if (contextItem is null)
        {
            // With no matching context item, only the planner decision is known. Every decision
            // other than NotIncluded reports "Ready".
            return decision == ContextInclusionDecision.NotIncluded ? "Ignored" : "Ready";
        }

        if (contextItem.AvailabilityState == ContextAvailabilityState.Paused)
        {
            return "Paused";
        }

        // A user-forced exclusion and a planner exclusion both read as "Ignored", even if the item
        // was also processed or failed.
        if (contextItem.UseMode == ContextUseMode.ForceExclude || decision == ContextInclusionDecision.NotIncluded)
        {
            return "Ignored";
        }

        if (contextItem.ProcessingState == ContextProcessingState.Failed)
        {
            return "Failed";
        }

        if (decision == ContextInclusionDecision.MetadataOnly || contextItem.IsMetadataOnly)
        {
            return "Info only";
        }

        // Any processing state other than Ready or Failed, such as one still in progress, ends up
        // as "Open".
        return contextItem.ProcessingState == ContextProcessingState.Ready ? "Ready" : "Open";
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed. For example, (null, "
    /// ", " abc ") gives "abc". When no argument has text, the result is an empty string rather
    /// than null.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static bool IsLocalEndpoint(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(uri.Host, "[::1]", StringComparison.OrdinalIgnoreCase));
    }

    private static int CountPrivacyWarnings(AiTaskRequest request)
    {
        // Each non-blank line counts as one warning. "a\n\n  b \n" splits into "a" and "b", giving
        // 2. A missing or blank parameter gives 0.
        return request.Parameters.TryGetValue("PrivacyWarnings", out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length
            : 0;
    }

    /// <summary>
    /// Reads one value from a "key=value;key=value" debug string. The value is found by a
    /// case-insensitive search for the first "key=" and runs to the next ';' or the end of the
    /// string, trimmed. For "model=x; tokens= 12 ;mode=y" and key "tokens" the result is "12". A
    /// missing key, blank details or a blank key all give an empty string.
    /// </summary>
    private static string ExtractDebugValue(string? debugDetails, string key)
    {
        if (string.IsNullOrWhiteSpace(debugDetails) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var token = key + "=";
        var startIndex = debugDetails.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (startIndex < 0)
        {
            return string.Empty;
        }

        // The search for ';' starts after the token, so a ';' earlier in the string does not cut
        // the value short.
        startIndex += token.Length;
        var endIndex = debugDetails.IndexOf(';', startIndex);
        var rawValue = endIndex >= 0
            ? debugDetails[startIndex..endIndex]
            : debugDetails[startIndex..];

        return rawValue.Trim();
    }

    private static bool GetBooleanParameter(AiTaskRequest request, string key)
    {
        // Only the text "true", in any letter case, yields true. A missing key, "1", "yes" or a
        // blank value all yield false.
        return request.Parameters.TryGetValue(key, out var rawValue) &&
            string.Equals(rawValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }

    private static int? GetIntParameter(AiTaskRequest request, string key)
    {
        // Null separates "absent or not a number" from a real 0. Values like "12abc" or ones
        // beyond the int range also give null.
        if (!request.Parameters.TryGetValue(key, out var rawValue) || !int.TryParse(rawValue, out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Reads a count from the WorksheetContextPackaging parameter by taking the run of digits right
    /// after the first case-insensitive "key=". For "included=3,trimmed=12" and key "trimmed", the
    /// digits "12" give 12. A blank parameter, a missing key, no digits after '=', or a number too
    /// large for int all give 0, so callers cannot tell absent from zero.
    /// </summary>
    private static int ParsePackagingCount(AiTaskRequest request, string key)
    {
        var packaging = GetParameter(request, "WorksheetContextPackaging");
        if (string.IsNullOrWhiteSpace(packaging))
        {
            return 0;
        }

        var token = key + "=";
        var startIndex = packaging.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (startIndex < 0)
        {
            return 0;
        }

        startIndex += token.Length;
        var endIndex = startIndex;
        // Scanning stops at the first non-digit, so no separator is needed after the number. A
        // leading sign is not read, so "-5" gives 0.
        while (endIndex < packaging.Length && char.IsDigit(packaging[endIndex]))
        {
            endIndex++;
        }

        return int.TryParse(packaging[startIndex..endIndex], out var value) ? value : 0;
    }

    /// <summary>
    /// Splits the text into trimmed, non-blank lines and parses each into one row, keeping line
    /// order. Blank or null input gives an empty list rather than null. The other Parse...Rows
    /// methods below follow the same pattern.
    /// </summary>
    private static IReadOnlyList<AiDebugWorksheetMaterialContextItem> ParseWorksheetMaterialDebugRows(string? rows)
    {
        if (string.IsNullOrWhiteSpace(rows))
        {
            return Array.Empty<AiDebugWorksheetMaterialContextItem>();
        }

        return rows
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseWorksheetMaterialDebugRow)
            .ToList();
    }

    /// <summary>
    /// Row layout is id|title|type followed by key=value tokens in any order. Missing positional
    /// fields become empty strings, keys match case-insensitively, and unknown keys are ignored. If
    /// a key repeats, the last one wins. Values are not trimmed, and a value may itself contain '='
    /// because only the first '=' splits the token. A field containing '|' would shift every later
    /// field.
    /// </summary>
    private static AiDebugWorksheetMaterialContextItem ParseWorksheetMaterialDebugRow(string row)
    {
        var tokens = row.Split('|');
        var item = new AiDebugWorksheetMaterialContextItem
        {
            Id = tokens.Length > 0 ? tokens[0] : string.Empty,
            Title = tokens.Length > 1 ? tokens[1] : string.Empty,
            Type = tokens.Length > 2 ? tokens[2] : string.Empty,
            SolutionContentIncluded = false
        };

        foreach (var token in tokens.Skip(3))
        {
            // A separator index of -1 (no '=') or 0 (empty key) means the token is not a key=value
            // pair, so it is skipped.
            var separatorIndex = token.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = token[..separatorIndex];
            var value = token[(separatorIndex + 1)..];
            // If the number fails to parse, no later branch matches "excerptLength" either. The
            // token is then ignored and ExcerptLength keeps its default.
            if (string.Equals(key, "excerptLength", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var excerptLength))
            {
                item.ExcerptLength = excerptLength;
            }
            else if (string.Equals(key, "hasSolution", StringComparison.OrdinalIgnoreCase))
            {
                // As with every boolean key here, only "true" in any letter case sets the flag,
                // and any other text sets it to false.
                item.HasSolution = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "kind", StringComparison.OrdinalIgnoreCase))
            {
                item.DetectedMaterialKind = value;
            }
            else if (string.Equals(key, "use", StringComparison.OrdinalIgnoreCase))
            {
                item.WorksheetUseKind = value;
            }
            else if (string.Equals(key, "studentTask", StringComparison.OrdinalIgnoreCase))
            {
                item.IsStudentTask = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "support", StringComparison.OrdinalIgnoreCase))
            {
                item.IsSupportMaterial = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "items", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var estimatedItemCount))
            {
                item.EstimatedItemCount = estimatedItemCount;
            }
            else if (string.Equals(key, "slicing", StringComparison.OrdinalIgnoreCase))
            {
                item.SupportsItemSlicing = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "confidence", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var confidence))
            {
                item.DescriptorConfidence = confidence;
            }
            else if (string.Equals(key, "solutionContentIncluded", StringComparison.OrdinalIgnoreCase))
            {
                item.SolutionContentIncluded = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "reason", StringComparison.OrdinalIgnoreCase))
            {
                item.Reason = value;
            }
            else if (string.Equals(key, "evidence", StringComparison.OrdinalIgnoreCase))
            {
                item.ClassificationPrimaryEvidence = value;
            }
            else if (string.Equals(key, "metadataMatched", StringComparison.OrdinalIgnoreCase))
            {
                item.ClassificationMetadataMatched = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "structureMatched", StringComparison.OrdinalIgnoreCase))
            {
                item.ClassificationStructureMatched = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "titleMatched", StringComparison.OrdinalIgnoreCase))
            {
                item.ClassificationTitleMatched = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
        }

        return item;
    }

    private static IReadOnlyList<AiDebugWorksheetMaterialCandidateDecision> ParseWorksheetMaterialCandidateDecisionRows(string? rows)
    {
        if (string.IsNullOrWhiteSpace(rows))
        {
            return Array.Empty<AiDebugWorksheetMaterialCandidateDecision>();
        }

        return rows
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseWorksheetMaterialCandidateDecisionRow)
            .ToList();
    }

    /// <summary>
    /// Row layout is id|title followed by key=value tokens. It has one fewer positional field than
    /// the material rows, so key=value parsing starts at the third field.
    /// </summary>
    private static AiDebugWorksheetMaterialCandidateDecision ParseWorksheetMaterialCandidateDecisionRow(string row)
    {
        var tokens = row.Split('|');
        var item = new AiDebugWorksheetMaterialCandidateDecision
        {
            Id = tokens.Length > 0 ? tokens[0] : string.Empty,
            Title = tokens.Length > 1 ? tokens[1] : string.Empty
        };

        foreach (var token in tokens.Skip(2))
        {
            var separatorIndex = token.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = token[..separatorIndex];
            var value = token[(separatorIndex + 1)..];
            if (string.Equals(key, "uiStateBefore", StringComparison.OrdinalIgnoreCase))
            {
                item.UiStateBefore = value;
            }
            else if (string.Equals(key, "promptIncluded", StringComparison.OrdinalIgnoreCase))
            {
                item.IncludedInPrompt = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "reason", StringComparison.OrdinalIgnoreCase))
            {
                item.Reason = value;
            }
            else if (string.Equals(key, "stateChanged", StringComparison.OrdinalIgnoreCase))
            {
                item.StateChanged = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
        }

        return item;
    }

    private static IReadOnlyList<AiDebugWorksheetCandidateMaterialIntent> ParseCandidateMaterialIntentRows(string? rows)
    {
        if (string.IsNullOrWhiteSpace(rows))
        {
            return Array.Empty<AiDebugWorksheetCandidateMaterialIntent>();
        }

        return rows
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseCandidateMaterialIntentRow)
            .ToList();
    }

    /// <summary>
    /// Same id|title|key=value layout, with the first field stored as MaterialId. A confidence
    /// value that is not an integer is ignored, leaving the default.
    /// </summary>
    private static AiDebugWorksheetCandidateMaterialIntent ParseCandidateMaterialIntentRow(string row)
    {
        var tokens = row.Split('|');
        var item = new AiDebugWorksheetCandidateMaterialIntent
        {
            MaterialId = tokens.Length > 0 ? tokens[0] : string.Empty,
            Title = tokens.Length > 1 ? tokens[1] : string.Empty
        };

        foreach (var token in tokens.Skip(2))
        {
            var separatorIndex = token.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = token[..separatorIndex];
            var value = token[(separatorIndex + 1)..];
            if (string.Equals(key, "primary", StringComparison.OrdinalIgnoreCase))
            {
                item.PrimaryIntent = value;
            }
            else if (string.Equals(key, "likelyUses", StringComparison.OrdinalIgnoreCase))
            {
                item.LikelyUses = value;
            }
            else if (string.Equals(key, "confidence", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var confidence))
            {
                item.Confidence = confidence;
            }
            else if (string.Equals(key, "reason", StringComparison.OrdinalIgnoreCase))
            {
                item.Reason = value;
            }
        }

        return item;
    }

    private static IReadOnlyList<AiDebugWorksheetActivityMatch> ParseSuggestedActivityMatchRows(string? rows)
    {
        if (string.IsNullOrWhiteSpace(rows))
        {
            return Array.Empty<AiDebugWorksheetActivityMatch>();
        }

        return rows
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseSuggestedActivityMatchRow)
            .ToList();
    }

    /// <summary>
    /// There are no positional fields, and every token is read as key=value. A row with no '=' at
    /// all produces an item with all default values.
    /// </summary>
    private static AiDebugWorksheetActivityMatch ParseSuggestedActivityMatchRow(string row)
    {
        var item = new AiDebugWorksheetActivityMatch();
        foreach (var token in row.Split('|'))
        {
            var separatorIndex = token.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = token[..separatorIndex];
            var value = token[(separatorIndex + 1)..];
            if (string.Equals(key, "requested", StringComparison.OrdinalIgnoreCase))
            {
                item.RequestedIntent = value;
            }
            else if (string.Equals(key, "display", StringComparison.OrdinalIgnoreCase))
            {
                item.RequestedDisplayName = value;
            }
            else if (string.Equals(key, "materialId", StringComparison.OrdinalIgnoreCase))
            {
                item.MaterialId = value;
            }
            else if (string.Equals(key, "materialTitle", StringComparison.OrdinalIgnoreCase))
            {
                item.MaterialTitle = value;
            }
            else if (string.Equals(key, "confidence", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var confidence))
            {
                item.Confidence = confidence;
            }
            else if (string.Equals(key, "missing", StringComparison.OrdinalIgnoreCase))
            {
                item.Missing = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "reason", StringComparison.OrdinalIgnoreCase))
            {
                item.Reason = value;
            }
        }

        return item;
    }

    private static IReadOnlyList<AiDebugTextComprehensionSourceItem> ParseTextComprehensionSourceRows(string? rows)
    {
        if (string.IsNullOrWhiteSpace(rows))
        {
            return Array.Empty<AiDebugTextComprehensionSourceItem>();
        }

        return rows
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseTextComprehensionSourceRow)
            .ToList();
    }

    /// <summary>
    /// Layout is id|title followed by status, role, excerptLength, included, usable and reason
    /// tokens. Unparsable excerptLength values and unknown keys are dropped.
    /// </summary>
    private static AiDebugTextComprehensionSourceItem ParseTextComprehensionSourceRow(string row)
    {
        var tokens = row.Split('|');
        var item = new AiDebugTextComprehensionSourceItem
        {
            Id = tokens.Length > 0 ? tokens[0] : string.Empty,
            Title = tokens.Length > 1 ? tokens[1] : string.Empty
        };

        foreach (var token in tokens.Skip(2))
        {
            var separatorIndex = token.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = token[..separatorIndex];
            var value = token[(separatorIndex + 1)..];
            if (string.Equals(key, "status", StringComparison.OrdinalIgnoreCase))
            {
                item.SourceStatus = value;
            }
            else if (string.Equals(key, "role", StringComparison.OrdinalIgnoreCase))
            {
                item.RoleHint = value;
            }
            else if (string.Equals(key, "excerptLength", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var excerptLength))
            {
                item.ExcerptLength = excerptLength;
            }
            else if (string.Equals(key, "included", StringComparison.OrdinalIgnoreCase))
            {
                item.Included = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "usable", StringComparison.OrdinalIgnoreCase))
            {
                item.Usable = string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Equals(key, "reason", StringComparison.OrdinalIgnoreCase))
            {
                item.Reason = value;
            }
        }

        return item;
    }

    /// <summary>
    /// True when at least one item was planned for full, extracted or summary content and also has
    /// non-blank preview text. The pattern's "or" binds before "&amp;&amp;", so the preview check
    /// applies to all three decisions. MetadataOnly and NotIncluded items never count, and an empty
    /// bundle gives false.
    /// </summary>
    private static bool HasUsableContext(ContextBundle contextBundle)
    {
        return contextBundle.Items.Any(item =>
            item.InclusionDecision is ContextInclusionDecision.FullContent or ContextInclusionDecision.ExtractedContent or ContextInclusionDecision.Summary &&
            !string.IsNullOrWhiteSpace(item.Preview));
    }

    /// <summary>
    /// Case-insensitive match against exactly three target names. Any other value, including an
    /// empty string, is not a review-revision target.
    /// </summary>
    private static bool IsReviewRevisionTarget(string targetType)
    {
        return string.Equals(targetType, "Material", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(targetType, "Worksheet", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(targetType, "LessonPlan", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A key that is present but blank returns null, the same as a missing key, so callers need
    /// only one null check.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// The first non-blank value among WizardId, MaterialType and WorksheetType wins, in that
    /// order. For example, a request carrying both MaterialType and WorksheetType resolves to
    /// MaterialType. The value is returned untrimmed. Only when all three are missing or blank does
    /// request.OutputFormat apply.
    /// </summary>
    private static string ResolveRequestedOutputKind(AiTaskRequest request)
    {
        foreach (var key in new[] { "WizardId", "MaterialType", "WorksheetType" })
        {
            if (request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return request.OutputFormat;
    }

    internal sealed partial record OutputBudgetResolution(
        int EffectiveMaxOutputTokens,
        int ResolvedContextSize,
        int ReservedContextTokens,
        int AvailableOutputTokens,
        string? ClampReason,
        bool MaterialOutputBudgetLikelyTooLow);
}
