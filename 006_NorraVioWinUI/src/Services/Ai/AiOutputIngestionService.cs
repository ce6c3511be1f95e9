/*
 * Turns raw model text into a typed value and records every repair, flag and failure on an
 * AiOutputIngestionResult<T>; non-fatal exceptions end as failure records instead of propagating.
 * Ingest strips reasoning for feedback output, checks emptiness and size, and may take a sectioned
 * shortcut. Otherwise it pulls one JSON object out of a fence or surrounding prose, applies light
 * repairs and tries a parse; on failure it runs a fuller character-level syntax repair and parses
 * again. Parsing rejects unbalanced containers, then reshapes three draft types on a JsonNode tree
 * before JsonSerializer runs. Each repair step reports itself as action text, which
 * ApplyActionDiagnostics later reads back into flags, so those strings must stay stable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Holds no instance state: the compiled fence regex and serializer options are static and shared
/// by every call, and each helper is static and works only on its arguments.
/// </summary>
public sealed class AiOutputIngestionService : IAiOutputIngestionService
{
    /// <summary>
    /// Captures an optional language label and the body of a triple-backtick block. A newline is
    /// required after the label. The lazy body ends each match at the first later triple backtick,
    /// and Singleline lets the body span lines.
    /// </summary>
    private static readonly Regex FencedBlockRegex = new Regex(
        "```(?<language>[A-Za-z0-9_-]*)\\s*\\r?\\n(?<content>.*?)```",
        RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// The limit counts UTF-16 chars, not bytes: 4 * 1024 * 1024 = 4,194,304 chars. Longer input is
    /// rejected before any regex or scanning runs.
    /// </summary>
    public const int MaximumRawOutputChars = 4 * 1024 * 1024;

    /// <summary>
    /// MarkFailure puts this text in SafeUserMessage on every failure path; the specific cause goes
    /// to TechnicalError and ParseErrors instead.
    /// </summary>
    private const string FriendlyParseFailureMessage =
        "The AI response could not be converted into structured material. The raw output was preserved for review.";

    /// <summary>
    /// Shared by the final Deserialize call and by the normalizers when they reserialize a node
    /// tree. The converter applies to every List&lt;string&gt; property in the target types, so
    /// list fields tolerate strings, scalars and nested items.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new StringListJsonConverter() },
    };

    /// <summary>
    /// Returns a populated result for every non-fatal outcome; Success and Value are set only when
    /// a parse succeeds. Fatal exceptions, as defined by IsFatalException, still propagate.
    /// taskKind is only recorded, as text, in ProviderTaskKind.
    /// </summary>
    public AiOutputIngestionResult<T> Ingest<T>(string rawOutput, AiTaskKind? taskKind = null)
    {
        // For structured student-work feedback, drop internal reasoning first so
        // thinking models cannot break JSON extraction or repair paths.
        var ingestRaw = rawOutput ?? string.Empty;
        if (typeof(T) == typeof(Models.Ai.Structured.AiStructuredStudentWorkFeedbackOutput))
        {
            ingestRaw = StudentFeedbackReasoningPolicy.FinalOnly(ingestRaw);
        }

        // RawOutput and OriginalOutputLength describe the text after reasoning stripping, so for
        // feedback output they can be shorter than what the provider sent.
        var result = new AiOutputIngestionResult<T>
        {
            RawOutput = ingestRaw,
            OriginalOutputLength = ingestRaw.Length,
            ParsedType = typeof(T).Name,
            ProviderTaskKind = taskKind?.ToString() ?? string.Empty,
        };

        // Whitespace-only output counts as empty, and it fails before any extraction work is done.
        if (string.IsNullOrWhiteSpace(ingestRaw))
        {
            MarkFailure(result, "EmptyOutput", "The model returned empty output.");
            return result;
        }

        // Checked before the try block and before any regex runs, so oversized text never reaches
        // the fence regex or the scanners.
        if (ingestRaw.Length > MaximumRawOutputChars)
        {
            MarkFailure(result, "OutputTooLarge", "The model response exceeded the supported size and was not parsed.");
            return result;
        }

        try
        {

            // Sectioned feedback never goes through JSON extraction: when the contract recognises
            // the format, its parse result is final either way.
            if (typeof(T) == typeof(Models.Ai.Structured.AiStructuredStudentWorkFeedbackOutput)
                && StudentFeedbackSectionedOutputContract.IsSectioned(ingestRaw))
            {
                if (StudentFeedbackSectionedOutputContract.TryParse(ingestRaw, out var sectioned, out var sectionError))
                {
                    result.Success = true;
                    // The cast goes through object because T is generic; this branch is reached
                    // only when T is the feedback output type, so the cast cannot fail.
                    result.Value = (T)(object)sectioned!;
                    return result;
                }

                // The contract's own error string becomes the failure kind here, and the fixed
                // text becomes the technical error.
                MarkFailure(result, sectionError!, "The sectioned feedback response was incomplete.");
                return result;
            }

            // Extraction flags and actions are copied before the emptiness check, so the
            // diagnostics survive even when no object is found.
            var extraction = ExtractJsonPayload(ingestRaw);
            result.WasMarkdownFenced = extraction.WasMarkdownFenced;
            result.HadCommentaryStripped = extraction.HadCommentaryStripped;
            result.WasTruncated = extraction.WasTruncated;
            result.ExtractedJson = extraction.Json;
            result.ExtractedJsonLength = extraction.Json?.Length ?? 0;
            result.RepairActions.AddRange(extraction.RepairActions);
            result.TrailingTextAfterJsonDetected = extraction.TrailingTextAfterJsonDetected;
            result.TrailingTextAfterJsonTrimmed = extraction.TrailingTextAfterJsonTrimmed;

            // An empty Json comes from ExtractJsonPayload finding no opening brace at all, fenced
            // or not.
            if (string.IsNullOrWhiteSpace(extraction.Json))
            {
                MarkFailure(result, "NoJsonObject", "No JSON object was found in the model output.");
                return result;
            }

            var jsonCandidate = extraction.Json;
            // Runs before the first parse because an invalid escape makes System.Text.Json throw.
            // Example: "C:\Users" has \U, which is not a valid escape; the backslash is dropped,
            // giving "C:Users".
            var escapedRepair = RepairInvalidBackslashesInsideStrings(jsonCandidate);
            if (escapedRepair.Changed)
            {
                jsonCandidate = escapedRepair.Json;
                result.RepairedJson = jsonCandidate;
                result.RepairedJsonLength = jsonCandidate.Length;
                result.RepairActions.Add("RepairedInvalidEscapeSequence");
                // The helper reports RemovedBackslash for any dropped backslash; the doubled label
                // is used only when the sole change was a lone backslash at the very end of the
                // text.
                result.RepairActions.Add(escapedRepair.RemovedBackslash ? "InvalidEscapeBackslashRemoved" : "InvalidEscapeBackslashDoubled");
            }

            // A property name with no colon (for example {"a":1,"b"}) fails any parse, so it is
            // cut before the initial attempt; the same pass runs again inside the normalizers and
            // RepairJsonSyntax.
            var danglingRepairedInitial = RemoveDanglingPropertyNames(jsonCandidate);
            if (!string.Equals(danglingRepairedInitial, jsonCandidate, StringComparison.Ordinal))
            {
                jsonCandidate = danglingRepairedInitial;
                result.RepairedJson = jsonCandidate;
                result.RepairedJsonLength = jsonCandidate.Length;
                result.RepairActions.Add("Removed dangling JSON property names before initial parse.");
            }

            // Text that is known to be truncated, or that ends inside a string, cannot parse. The
            // initial attempt is skipped, and the skip message stands in as initialError for the
            // paths below.
            var openTruncatedCandidate = extraction.WasTruncated || HasOpenStringAtEnd(jsonCandidate);
            string? initialError = null;
            string? initialExceptionType = null;

            if (openTruncatedCandidate)
            {
                initialError = "Extracted JSON appears truncated or has an open string; skipped initial parse and attempted conservative repair.";
                result.InitialParseError = initialError;
                result.RepairActions.Add("SkippedInitialParseForTruncatedJson");
                AddParseError(result, initialError);
            }
            else if (TryDeserializeAiJsonNoThrow<T>(jsonCandidate, out var parsedFromInitial, out initialError, out initialExceptionType, out var coercionActions))
            {
                // Normalizer actions are kept on success too, so ApplyActionDiagnostics can still
                // report which coercions made the parse possible.
                result.RepairActions.AddRange(coercionActions);
                ApplyActionDiagnostics(result);
                result.Success = true;
                result.Value = parsedFromInitial;
                // True when the escape repair changed the text or the normalizer recorded any
                // action; the dangling-name removal above is not part of this test.
                result.RepairAttemptOutputIngestionSuccess = escapedRepair.Changed || coercionActions.Count > 0;
                return result;
            }
            else
            {
                // A failed initial parse is recorded but not returned; control falls through to
                // the fuller syntax repair below.
                result.InitialParseError = initialError;
                result.RepairActions.AddRange(coercionActions);
                ApplyCaughtParserException(result, initialExceptionType);
                AddParseError(result, initialError);
            }

            // Repairs start from jsonCandidate, which already carries the escape and dangling-name
            // changes. Passing extraction.WasTruncated lets the truncation step report truncation
            // that was found during extraction.
            var repair = RepairJsonSyntax(jsonCandidate, extraction.WasTruncated);
            result.RepairedJson = repair.Json;
            result.RepairedJsonLength = repair.Json.Length;
            result.RepairActions.AddRange(repair.RepairActions);
            result.HadUnescapedControlCharsRepaired = repair.HadUnescapedControlCharsRepaired;
            result.WasTruncated = result.WasTruncated || repair.WasTruncated;
            result.OutputIngestionOpenContainerDetected = repair.OpenContainerDetected;
            // BalancedContainers lists closers in the order they were appended, innermost first,
            // e.g. "BalancedOpenJsonArray, BalancedOpenJsonObject" for {"a":[1.
            result.OutputIngestionBalancedContainers = string.Join(", ", repair.BalancedContainers);

            // A second parse is attempted only when repair changed the text; parsing identical
            // text again would only repeat the first error.
            if (!string.Equals(repair.Json, jsonCandidate, StringComparison.Ordinal)
                && TryDeserializeAiJsonNoThrow<T>(repair.Json, out var repairedParsed, out _, out var repairedExceptionType, out var coercionActionsFromRepair))
            {
                ApplyCaughtParserException(result, repairedExceptionType);
                result.RepairActions.AddRange(coercionActionsFromRepair);
                ApplyActionDiagnostics(result);
                result.Success = true;
                result.Value = repairedParsed;
                result.RepairAttemptOutputIngestionSuccess = true;
                return result;
            }

            if (!string.Equals(repair.Json, jsonCandidate, StringComparison.Ordinal))
            {
                // Repeats the failed deserialization of the repaired text to capture the error,
                // the exception type and the coercion actions that the call above discarded.
                TryDeserializeAiJsonNoThrow<T>(repair.Json, out _, out var repairedError, out var exceptionType, out var repairCoercionActions2);
                ApplyCaughtParserException(result, exceptionType);
                result.RepairActions.AddRange(repairCoercionActions2);
                ApplyActionDiagnostics(result);
                result.FinalParseError = repairedError;
                AddParseError(result, repairedError);
            }
            else
            {
                // The repair made no change, so the initial error (or the truncation skip message)
                // is the final one.
                result.FinalParseError = initialError;
            }

            // FinalParseError is set before MarkFailure, and MarkFailure only fills it when it is
            // null, so the parse error is kept rather than replaced.
            MarkFailure(result, "UnrecoverableJson", result.FinalParseError ?? initialError);
            result.HasUnrecoverableJsonError = true;
            ApplyActionDiagnostics(result);
            return result;
        }
        catch (Exception ex) when (IsNonFatalIngestionException(ex))
        {
            // Reached only for exceptions outside the helpers' own catches. The exception type
            // name becomes the failure kind, so JsonException and ArgumentException failures can
            // be told apart.
            result.OutputIngestionNoThrowBoundaryHit = true;
            result.OutputIngestionExceptionCaughtType = ex.GetType().Name;
            MarkFailure(result, ex.GetType().Name, ex.Message);
            result.HasUnrecoverableJsonError = true;
            ApplyActionDiagnostics(result);
            return result;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Catches anything that is neither in the non-fatal list nor fatal, for example
            // NullReferenceException, under one fixed failure kind. Fatal exceptions are not
            // caught and leave Ingest.
            result.OutputIngestionNoThrowBoundaryHit = true;
            result.OutputIngestionExceptionCaughtType = ex.GetType().Name;
            MarkFailure(result, "UnexpectedIngestionException", ex.Message);
            result.HasUnrecoverableJsonError = true;
            ApplyActionDiagnostics(result);
            return result;
        }
    }

    /// <summary>
    /// Forwards to the same parse path as AI output, so this input still gets container checks and
    /// the draft normalizers but none of the extraction or syntax repair done by Ingest.
    /// </summary>
    public static bool TryDeserializeTrustedJsonOnly<T>(string? jsonText, out T? value, out string? error)
    {
        return TryDeserializeAiJsonNoThrow(jsonText, out value, out error);
    }

    /// <summary>
    /// Public overload that drops the caught exception type and the coercion actions.
    /// </summary>
    public static bool TryDeserializeAiJsonNoThrow<T>(string? jsonText, out T? value, out string? error)
    {
        return TryDeserializeAiJsonNoThrow(jsonText, out value, out error, out _);
    }

    /// <summary>
    /// Used by Ingest when it needs the exception type but not the coercion actions.
    /// </summary>
    private static bool TryDeserializeAiJsonNoThrow<T>(string? jsonText, out T? value, out string? error, out string? caughtExceptionType)
    {
        return TryDeserializeAiJsonNoThrow(jsonText, out value, out error, out caughtExceptionType, out _);
    }

    /// <summary>
    /// Does all parsing for Ingest and the public overloads. It checks container balance,
    /// normalizes the schema for the three draft types, then deserializes. It returns false, never
    /// throwing for non-fatal errors, and coercionActions is assigned on every path.
    /// </summary>
    private static bool TryDeserializeAiJsonNoThrow<T>(string? jsonText, out T? value, out string? error, out string? caughtExceptionType, out IReadOnlyList<string> coercionActions)
    {
        try
        {
            // Set first so that the early container checks can return with an empty action list.
            coercionActions = Array.Empty<string>();
            // A null jsonText makes this scan throw NullReferenceException; the second catch below
            // turns that into a false return that carries the type name.
            var shape = InspectJsonContainerShape(jsonText);
            // Unbalanced text is rejected with a pseudo exception type, so that Ingest records
            // OutputIngestionNoThrowBoundaryHit and moves on to the repair pass, which closes
            // containers.
            if (shape.HasOpenContainer)
            {
                value = default;
                error = "The JSON payload has an open object or array and needs conservative repair before parsing.";
                caughtExceptionType = "OpenJsonContainer";
                return false;
            }

            // Stray closers are rejected the same way; RemoveUnmatchedClosingContainers in the
            // repair pass deletes them.
            if (shape.HasUnmatchedCloser)
            {
                value = default;
                error = "The JSON payload has an unmatched closing object or array marker and needs conservative repair before parsing.";
                caughtExceptionType = "UnmatchedJsonCloser";
                return false;
            }

            // Each normalizer returns reshaped JSON text on success. On failure its report carries
            // the actions, error and type, and these replace the serializer attempt.
            var jsonForDeserialize = jsonText;

            // Material drafts: forgive common shape slips before strict deserialization.
            if (typeof(T) == typeof(Models.Ai.Structured.AiStructuredMaterialOutput))
            {
                // Failure reports feed the caller's diagnostics, because their exception types
                // contain "SchemaNormalization" or "SchemaCoercion", which
                // ApplyCaughtParserException treats as normalization failures.
                if (!TryNormalizeMaterialDraftSchema(jsonForDeserialize, out var normalized, out var normalizationReport))
                {
                    value = default;
                    error = normalizationReport.Error ?? "Schema coercion failed.";
                    caughtExceptionType = string.IsNullOrWhiteSpace(normalizationReport.ExceptionType)
                        ? "SchemaCoercionFailed"
                        : normalizationReport.ExceptionType;
                    coercionActions = normalizationReport.Actions;
                    return false;
                }

                jsonForDeserialize = normalized;
                coercionActions = normalizationReport.Actions;
            }
            else if (typeof(T) == typeof(Models.Ai.Structured.AiStructuredWorksheetOutput))
            {
                if (!TryNormalizeWorksheetDraftSchema(jsonForDeserialize, out var normalizedWorksheet, out var worksheetReport))
                {
                    value = default;
                    error = worksheetReport.Error ?? "Worksheet schema coercion failed.";
                    caughtExceptionType = string.IsNullOrWhiteSpace(worksheetReport.ExceptionType)
                        ? "WorksheetSchemaCoercionFailed"
                        : worksheetReport.ExceptionType;
                    coercionActions = worksheetReport.Actions;
                    return false;
                }

                jsonForDeserialize = normalizedWorksheet;
                coercionActions = worksheetReport.Actions;
            }
            else if (typeof(T) == typeof(Models.Ai.Structured.AiStructuredLessonPlanOutput))
            {
                if (!TryNormalizeLessonPlanDraftSchema(jsonForDeserialize, out var normalizedLessonPlan, out var lessonPlanReport))
                {
                    value = default;
                    error = lessonPlanReport.Error ?? "Lesson plan schema coercion failed.";
                    caughtExceptionType = string.IsNullOrWhiteSpace(lessonPlanReport.ExceptionType)
                        ? "LessonPlanSchemaCoercionFailed"
                        : lessonPlanReport.ExceptionType;
                    coercionActions = lessonPlanReport.Actions;
                    return false;
                }

                jsonForDeserialize = normalizedLessonPlan;
                coercionActions = lessonPlanReport.Actions;
            }

            // Types other than the three drafts reach this line with their text unchanged.
            value = JsonSerializer.Deserialize<T>(jsonForDeserialize!, JsonOptions);
            // A JSON null literal deserializes to null, which is reported as empty output rather
            // than success.
            error = value is null ? "The JSON output was empty." : null;
            caughtExceptionType = null;
            return value is not null;
        }
        catch (Exception ex) when (IsNonFatalIngestionException(ex))
        {
            value = default;
            // The message is shortened to at most 240 chars and flattened to one line before it is
            // stored.
            error = ToSafeErrorMessage(ex.Message);
            caughtExceptionType = ex.GetType().Name;
            coercionActions = Array.Empty<string>();
            return false;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Same outcome as the filtered catch above; the split only separates expected parse
            // failures from other non-fatal exceptions.
            value = default;
            error = ToSafeErrorMessage(ex.Message);
            caughtExceptionType = ex.GetType().Name;
            coercionActions = Array.Empty<string>();
            return false;
        }
    }

    /// <summary>
    /// Cleans the text lexically, parses it into a JsonNode, and reshapes root fields that the
    /// model emitted in the wrong form. Five text fields are flattened to strings and two list
    /// fields are turned into string arrays. On failure the original text is returned with the
    /// report.
    /// </summary>
    private static bool TryNormalizeMaterialDraftSchema(
        string? jsonText,
        out string normalizedJson,
        out SchemaNormalizationResult report)
    {
        // Exactly two seed entries go in first. Later code reserializes the tree only when the
        // count is no longer 2, i.e. when some cleanup or coercion was recorded.
        var actions = new List<string>();
        normalizedJson = jsonText ?? string.Empty;
        var inputLength = normalizedJson.Length;
        actions.Add("MaterialDraftSchemaNormalizationAttempted=true");
        actions.Add("MaterialDraftSchemaNormalizationInputLength=" + inputLength.ToString(CultureInfo.InvariantCulture));

        var candidate = jsonText ?? string.Empty;
        try
        {
            // Strips BOM and zero-width characters at the ends. No action is logged for this, so
            // if nothing else changes the untrimmed original is what gets returned.
            candidate = candidate.Trim('\uFEFF', '\u200B', '\u200C', '\u200D').Trim();
            // All four flags are added whenever any control character was escaped, so the newline
            // flags do not tell a tab from a newline.
            var controlEscape = EscapeControlCharactersInsideStrings(candidate);
            if (controlEscape.Changed)
            {
                candidate = controlEscape.Json;
                actions.Add("RawControlCharactersInsideJsonStringDetected=true");
                actions.Add("RawControlCharactersInsideJsonStringEscaped=true");
                actions.Add("RawNewlineInJsonStringDetected=true");
                actions.Add("RawNewlineInJsonStringRepaired=true");
            }

            // JsonNode.Parse below allows trailing commas, but removing them here also records the
            // action.
            var noTrailingCommas = RemoveTrailingCommas(candidate);
            if (!string.Equals(noTrailingCommas, candidate, StringComparison.Ordinal))
            {
                candidate = noTrailingCommas;
                actions.Add("Removed trailing commas before schema normalization parse.");
            }

            // Without this, {"a":1,"b"} makes JsonNode.Parse throw, and the whole draft would fail
            // normalization.
            var noDanglingProperty = RemoveDanglingPropertyNames(candidate);
            if (!string.Equals(noDanglingProperty, candidate, StringComparison.Ordinal))
            {
                candidate = noDanglingProperty;
                actions.Add("RemovedDanglingJsonPropertyNameBeforeSchemaNormalizationParse");
            }

            // Detects a value followed directly by another value, for example {"a":1 "b":2}: the
            // second quote sits at index 7, where a comma or closer was expected.
            if (TryDetectInvalidTextAfterJsonValue(candidate, out var invalidIndex, out var invalidChar))
            {
                // The exception is built, not thrown. Its wording matches the phrases that
                // BuildSchemaNormalizationFailure looks for, so the InvalidTextAfterJsonValue
                // flags get set. The reported position is a char index in the text.
                var detectionEx = new JsonException($"'{invalidChar}' is invalid after a value. Expected either ',', '}}', or ']'. BytePositionInLine: {invalidIndex.ToString(CultureInfo.InvariantCulture)}.");
                report = BuildSchemaNormalizationFailure(normalizedJson, detectionEx, actions);
                normalizedJson = report.Json;
                return false;
            }

            // Parse failures come back as an exception object, so they take the same failure
            // report path as a caught exception.
            if (!TryParseJsonNodeNoThrow(candidate, out var parsedNode, out var parseEx))
            {
                report = BuildSchemaNormalizationFailure(normalizedJson, parseEx!, actions);
                normalizedJson = report.Json;
                return false;
            }

            // A top-level array or scalar cannot become a draft object; this branch reports
            // failure and returns the original text unchanged.
            if (parsedNode is not JsonObject root)
            {
                actions.Add("MaterialDraftSchemaNormalizationFailed=true");
                actions.Add("MaterialDraftSchemaNormalizationSucceeded=false");
                actions.Add("SchemaCoercionFailed(CoercedFieldName=root; OriginalTokenType=Unknown; TargetType=MaterialDraftObject)");
                actions.Add("MaterialDraftSchemaNormalizationExceptionType=InvalidOperationException");
                actions.Add("MaterialDraftSchemaNormalizationError=Material draft JSON root is not an object.");
                actions.Add("MaterialDraftSchemaNormalizationReturnedOriginal=true");
                actions.Add("MaterialDraftSchemaNormalizationOutputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));
                report = new SchemaNormalizationResult(false, normalizedJson, actions, "Material draft JSON root is not an object.", "MaterialDraftSchemaNormalizationFailed");
                return false;
            }

            // Any scalar JsonValue, including a number or boolean, is left as it is. Only arrays
            // (joined by newlines) and objects (flattened to "key: value" lines) are rewritten.
            var stringFields = new[]
            {
                "title",
                "studentPage",
                "solution",
                "didacticRemarks",
                "teacherNotes",
            };

            foreach (var field in stringFields)
            {
                // Missing fields and JSON null are left alone and remain null for the serializer.
                if (!root.TryGetPropertyValue(field, out var node) || node is null || node is JsonValue)
                {
                    continue;
                }

                if (node is JsonArray array)
                {
                    root[field] = CoerceArrayToString(array);
                    actions.Add($"CoercedStringFieldFromArray(CoercedFieldName={field}; OriginalTokenType=StartArray; TargetType=String)");
                    continue;
                }

                if (node is JsonObject)
                {
                    root[field] = CoerceObjectToString(node);
                    actions.Add($"CoercedStringFieldFromObject(CoercedFieldName={field}; OriginalTokenType=StartObject; TargetType=String)");
                    continue;
                }
            }

            // Example: "warnings": "Check units; - Bring ruler" becomes ["Check units","Bring
            // ruler"]. A number 3 becomes ["3"].
            var listFields = new[] { "vocabulary", "warnings" };
            foreach (var field in listFields)
            {
                if (!root.TryGetPropertyValue(field, out var node) || node is null || node is JsonArray)
                {
                    continue;
                }

                // Objects do not convert to a scalar string, so their raw JSON text is split
                // instead, on newlines and semicolons.
                if (!TryCoerceToString(node, out var scalar))
                {
                    scalar = node.ToJsonString();
                }

                root[field] = new JsonArray(SplitListLikeString(scalar).Select(item => JsonValue.Create(item) as JsonNode).ToArray());
                actions.Add($"CoercedArrayFieldFromString(CoercedFieldName={field}; OriginalTokenType={DescribeJsonNode(node)}; TargetType=StringArray)");
            }

            // Reserializing rewrites the whole text with JsonOptions; when only the two seeds
            // exist, the original text is kept exactly as it was.
            normalizedJson = actions.Count != 2
                ? root.ToJsonString(JsonOptions)
                : normalizedJson;

            // The success entries are added after the count test above, so they never trigger
            // reserialization.
            actions.Add("MaterialDraftSchemaNormalizationSucceeded=true");
            actions.Add("MaterialDraftSchemaNormalizationFailed=false");
            actions.Add("MaterialDraftSchemaNormalizationReturnedOriginal=false");
            actions.Add("MaterialDraftSchemaNormalizationOutputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));

            report = new SchemaNormalizationResult(true, normalizedJson, actions, null, null);
            return true;
        }
        catch (Exception ex) when (IsNonFatalIngestionException(ex))
        {
            report = BuildSchemaNormalizationFailure(normalizedJson, ex, actions);
            normalizedJson = report.Json;
            return false;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            report = BuildSchemaNormalizationFailure(normalizedJson, ex, actions);
            normalizedJson = report.Json;
            return false;
        }
    }

    /// <summary>
    /// Follows the same cleanup, parse and reserialize steps as the material normalizer. It coerces
    /// the root text fields and warnings, and gives sections one uniform shape. Its action keys use
    /// a Worksheet prefix, and ApplyActionDiagnostics does not read them into the material flags.
    /// </summary>
    private static bool TryNormalizeWorksheetDraftSchema(
        string? jsonText,
        out string normalizedJson,
        out SchemaNormalizationResult report)
    {
        var actions = new List<string>();
        normalizedJson = jsonText ?? string.Empty;
        actions.Add("WorksheetDraftSchemaNormalizationAttempted=true");
        actions.Add("WorksheetDraftSchemaNormalizationInputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));

        try
        {
            // The trimmed candidate is what gets parsed, but normalizedJson still holds the
            // untrimmed input for the failure paths.
            var candidate = normalizedJson.Trim('\uFEFF', '\u200B', '\u200C', '\u200D').Trim();
            var controlEscape = EscapeControlCharactersInsideStrings(candidate);
            if (controlEscape.Changed)
            {
                candidate = controlEscape.Json;
                actions.Add("RawControlCharactersInsideJsonStringDetected=true");
                actions.Add("RawControlCharactersInsideJsonStringEscaped=true");
                actions.Add("RawNewlineInJsonStringDetected=true");
                actions.Add("RawNewlineInJsonStringRepaired=true");
            }

            var noTrailingCommas = RemoveTrailingCommas(candidate);
            if (!string.Equals(noTrailingCommas, candidate, StringComparison.Ordinal))
            {
                candidate = noTrailingCommas;
                actions.Add("Removed trailing commas before worksheet schema normalization parse.");
            }

            var noDanglingProperty = RemoveDanglingPropertyNames(candidate);
            if (!string.Equals(noDanglingProperty, candidate, StringComparison.Ordinal))
            {
                candidate = noDanglingProperty;
                actions.Add("RemovedDanglingJsonPropertyNameBeforeWorksheetSchemaNormalizationParse");
            }

            if (TryDetectInvalidTextAfterJsonValue(candidate, out var invalidIndex, out var invalidChar))
            {
                var detectionEx = new JsonException($"'{invalidChar}' is invalid after a value. Expected either ',', '}}', or ']'. BytePositionInLine: {invalidIndex.ToString(CultureInfo.InvariantCulture)}.");
                report = BuildWorksheetSchemaNormalizationFailure(normalizedJson, detectionEx, actions);
                normalizedJson = report.Json;
                return false;
            }

            if (!TryParseJsonNodeNoThrow(candidate, out var parsedNode, out var parseEx))
            {
                report = BuildWorksheetSchemaNormalizationFailure(normalizedJson, parseEx!, actions);
                normalizedJson = report.Json;
                return false;
            }

            if (parsedNode is not JsonObject root)
            {
                actions.Add("WorksheetDraftSchemaNormalizationFailed=true");
                actions.Add("WorksheetDraftSchemaNormalizationSucceeded=false");
                actions.Add("WorksheetDraftSchemaNormalizationExceptionType=InvalidOperationException");
                actions.Add("WorksheetDraftSchemaNormalizationError=Worksheet draft JSON root is not an object.");
                actions.Add("WorksheetDraftSchemaNormalizationReturnedOriginal=true");
                actions.Add("WorksheetDraftSchemaNormalizationOutputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));
                report = new SchemaNormalizationResult(false, normalizedJson, actions, "Worksheet draft JSON root is not an object.", "WorksheetDraftSchemaNormalizationFailed");
                return false;
            }

            // Collection expressions build the field lists; fields that are missing or null are
            // skipped by the helper.
            CoerceWorksheetStringFields(root, ["title", "worksheetType", "instructions", "solution", "teacherNotes"], "root", actions);
            CoerceWorksheetStringArrayField(root, "warnings", "root", actions);
            NormalizeWorksheetSections(root, actions);

            // Same seed-count rule as the material normalizer. Adding a seed entry would change
            // the test.
            normalizedJson = actions.Count != 2
                ? root.ToJsonString(JsonOptions)
                : normalizedJson;

            actions.Add("WorksheetDraftSchemaNormalizationSucceeded=true");
            actions.Add("WorksheetDraftSchemaNormalizationFailed=false");
            actions.Add("WorksheetDraftSchemaNormalizationReturnedOriginal=false");
            actions.Add("WorksheetDraftSchemaNormalizationOutputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));
            report = new SchemaNormalizationResult(true, normalizedJson, actions, null, null);
            return true;
        }
        catch (Exception ex) when (IsNonFatalIngestionException(ex))
        {
            report = BuildWorksheetSchemaNormalizationFailure(normalizedJson, ex, actions);
            normalizedJson = report.Json;
            return false;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            report = BuildWorksheetSchemaNormalizationFailure(normalizedJson, ex, actions);
            normalizedJson = report.Json;
            return false;
        }
    }

    /// <summary>
    /// Lesson plan version of the same cleanup and parse steps. It coerces root text fields, the
    /// duration and the warnings, then gives every phase a uniform object shape.
    /// </summary>
    private static bool TryNormalizeLessonPlanDraftSchema(
        string? jsonText,
        out string normalizedJson,
        out SchemaNormalizationResult report)
    {
        var actions = new List<string>();
        normalizedJson = jsonText ?? string.Empty;
        actions.Add("LessonPlanSchemaCoercionAttempted=true");
        actions.Add("LessonPlanSchemaNormalizationInputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));

        try
        {
            var candidate = normalizedJson.Trim('\uFEFF', '\u200B', '\u200C', '\u200D').Trim();
            var controlEscape = EscapeControlCharactersInsideStrings(candidate);
            if (controlEscape.Changed)
            {
                candidate = controlEscape.Json;
                actions.Add("RawControlCharactersInsideJsonStringDetected=true");
                actions.Add("RawControlCharactersInsideJsonStringEscaped=true");
                actions.Add("RawNewlineInJsonStringDetected=true");
                actions.Add("RawNewlineInJsonStringRepaired=true");
            }

            var noTrailingCommas = RemoveTrailingCommas(candidate);
            if (!string.Equals(noTrailingCommas, candidate, StringComparison.Ordinal))
            {
                candidate = noTrailingCommas;
                actions.Add("Removed trailing commas before lesson plan schema normalization parse.");
            }

            var noDanglingProperty = RemoveDanglingPropertyNames(candidate);
            if (!string.Equals(noDanglingProperty, candidate, StringComparison.Ordinal))
            {
                candidate = noDanglingProperty;
                actions.Add("RemovedDanglingJsonPropertyNameBeforeLessonPlanSchemaNormalizationParse");
            }

            if (TryDetectInvalidTextAfterJsonValue(candidate, out var invalidIndex, out var invalidChar))
            {
                var detectionEx = new JsonException($"'{invalidChar}' is invalid after a value. Expected either ',', '}}', or ']'. BytePositionInLine: {invalidIndex.ToString(CultureInfo.InvariantCulture)}.");
                report = BuildLessonPlanSchemaNormalizationFailure(normalizedJson, detectionEx, actions);
                normalizedJson = report.Json;
                return false;
            }

            if (!TryParseJsonNodeNoThrow(candidate, out var parsedNode, out var parseEx))
            {
                report = BuildLessonPlanSchemaNormalizationFailure(normalizedJson, parseEx!, actions);
                normalizedJson = report.Json;
                return false;
            }

            if (parsedNode is not JsonObject root)
            {
                actions.Add("LessonPlanSchemaCoercionApplied=false");
                actions.Add("LessonPlanSchemaNormalizationSucceeded=false");
                actions.Add("LessonPlanSchemaNormalizationExceptionType=InvalidOperationException");
                actions.Add("LessonPlanSchemaNormalizationError=Lesson plan JSON root is not an object.");
                actions.Add("LessonPlanSchemaNormalizationOutputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));
                report = new SchemaNormalizationResult(false, normalizedJson, actions, "Lesson plan JSON root is not an object.", "LessonPlanSchemaCoercionFailed");
                return false;
            }

            // The helper converts any non-string field to text and logs one action per field.
            CoerceLessonStringFields(root, ["title", "lessonGoal", "homework", "teacherNotes"], "root", actions);
            // Reuses the worksheet integer helper, so durations get the same long, double,
            // numeric-string and zero fallback rules.
            CoerceWorksheetNullableIntField(root, "estimatedDurationMinutes", "root", actions);
            CoerceWorksheetStringArrayField(root, "warnings", "root", actions);
            NormalizeLessonPhases(root, actions);

            normalizedJson = actions.Count != 2
                ? root.ToJsonString(JsonOptions)
                : normalizedJson;

            // The count includes the two seeds, so this reads True only when at least two further
            // actions were recorded. bool.ToString writes "True" or "False".
            actions.Add("LessonPlanSchemaCoercionApplied=" + (actions.Count > 3).ToString());
            actions.Add("LessonPlanSchemaNormalizationSucceeded=true");
            actions.Add("LessonPlanSchemaNormalizationFailed=false");
            actions.Add("LessonPlanSchemaNormalizationOutputLength=" + normalizedJson.Length.ToString(CultureInfo.InvariantCulture));
            report = new SchemaNormalizationResult(true, normalizedJson, actions, null, null);
            return true;
        }
        catch (Exception ex) when (IsNonFatalIngestionException(ex))
        {
            report = BuildLessonPlanSchemaNormalizationFailure(normalizedJson, ex, actions);
            normalizedJson = report.Json;
            return false;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            report = BuildLessonPlanSchemaNormalizationFailure(normalizedJson, ex, actions);
            normalizedJson = report.Json;
            return false;
        }
    }

    /// <summary>
    /// Guarantees a phases array after normalization: a missing or null value becomes empty, a lone
    /// value becomes one default phase, and each phase object has its fields coerced in place.
    /// </summary>
    private static void NormalizeLessonPhases(JsonObject root, List<string> actions)
    {
        if (!root.TryGetPropertyValue("phases", out var node) || node is null)
        {
            // Adding the action also makes the count differ from 2, so the new empty array is
            // written out.
            root["phases"] = new JsonArray();
            actions.Add("LessonPlanPhasesMissingCreatedEmptyArray=true");
            return;
        }

        if (node is not JsonArray array)
        {
            // A non-array value such as "Intro then group work" becomes one phase whose activity
            // holds that text, and the other fields get empty or zero defaults.
            root["phases"] = new JsonArray(
                new JsonObject
                {
                    ["phaseType"] = "Lesson phase",
                    ["title"] = string.Empty,
                    ["durationMinutes"] = 0,
                    ["activity"] = CoerceAnyJsonNodeToString(node),
                    ["teacherActivity"] = string.Empty,
                    ["studentActivity"] = string.Empty,
                    ["material"] = string.Empty,
                    ["materialTitles"] = new JsonArray(),
                    ["socialForm"] = string.Empty,
                    ["soldeRends"] = string.Empty,
                    ["notes"] = string.Empty,
                });
            actions.Add("CoercedLessonPhasesFieldToArray(OriginalTokenType=" + DescribeJsonNode(node) + ")");
            return;
        }

        for (var i = 0; i < array.Count; i++)
        {
            var item = array[i];
            var path = "phases[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            if (item is not JsonObject phaseObject)
            {
                // Array items that are not objects become default phases with the item text as
                // activity. A null item becomes an empty activity, because
                // CoerceAnyJsonNodeToString returns "" for null.
                array[i] = new JsonObject
                {
                    ["phaseType"] = "Lesson phase",
                    ["title"] = string.Empty,
                    ["durationMinutes"] = 0,
                    ["activity"] = CoerceAnyJsonNodeToString(item!),
                    ["teacherActivity"] = string.Empty,
                    ["studentActivity"] = string.Empty,
                    ["material"] = string.Empty,
                    ["materialTitles"] = new JsonArray(),
                    ["socialForm"] = string.Empty,
                    ["soldeRends"] = string.Empty,
                    ["notes"] = string.Empty,
                };
                actions.Add($"CoercedLessonPhaseToObject(CoercedFieldName={path}; OriginalTokenType={DescribeNullableJsonNode(item)}; TargetType=LessonPhaseObject)");
                continue;
            }

            // Aliases are copied before string coercion, so the canonical fields then pass through
            // CoerceLessonStringFields as ordinary strings.
            CopyLessonAliasToCanonical(phaseObject, "teacher", "teacherActivity", path, actions);
            CopyLessonAliasToCanonical(phaseObject, "students", "studentActivity", path, actions);

            CoerceLessonStringFields(phaseObject, ["phaseType", "title", "teacherActivity", "studentActivity", "activity", "socialForm", "soldeRends", "notes"], path, actions);
            CoerceWorksheetNullableIntField(phaseObject, "durationMinutes", path, actions);
            // Material runs before materialTitles, because an array in material overwrites
            // materialTitles, and that array is then left untouched by the next call.
            CoerceLessonMaterialField(phaseObject, path, actions);
            CoerceWorksheetStringArrayField(phaseObject, "materialTitles", path, actions);
        }
    }

    /// <summary>
    /// Fills the canonical field from the alias only when the canonical field is missing, null or
    /// blank after string coercion. A present, non-blank canonical value always wins.
    /// </summary>
    private static void CopyLessonAliasToCanonical(JsonObject obj, string alias, string canonical, string path, List<string> actions)
    {
        if (obj.TryGetPropertyValue(canonical, out var canonicalNode)
            && canonicalNode is not null
            && !string.IsNullOrWhiteSpace(CoerceAnyJsonNodeToString(canonicalNode)))
        {
            return;
        }

        if (!obj.TryGetPropertyValue(alias, out var aliasNode) || aliasNode is null)
        {
            return;
        }

        // The alias property stays in the object. Only the canonical field receives the text.
        obj[canonical] = CoerceAnyJsonNodeToString(aliasNode);
        actions.Add($"CoercedLessonAliasField(CoercedFieldName={path}.{canonical}; SourceField={alias}; OriginalTokenType={DescribeJsonNode(aliasNode)}; TargetType=String)");
    }

    /// <summary>
    /// Only strings count as already valid; numbers, booleans, arrays and objects are replaced with
    /// their text form, and JSON null is left as null.
    /// </summary>
    private static void CoerceLessonStringFields(JsonObject obj, IReadOnlyList<string> fieldNames, string path, List<string> actions)
    {
        foreach (var field in fieldNames)
        {
            if (!obj.TryGetPropertyValue(field, out var node) || node is null || IsJsonStringValue(node))
            {
                continue;
            }

            obj[field] = CoerceAnyJsonNodeToString(node);
            actions.Add($"CoercedLessonStringField(CoercedFieldName={path}.{field}; OriginalTokenType={DescribeJsonNode(node)}; TargetType=String)");
        }
    }

    /// <summary>
    /// Makes material a string and, when it was an array, derives materialTitles from the same
    /// items. A missing or null material becomes the empty string.
    /// </summary>
    private static void CoerceLessonMaterialField(JsonObject phaseObject, string path, List<string> actions)
    {
        if (!phaseObject.TryGetPropertyValue("material", out var node) || node is null)
        {
            phaseObject["material"] = string.Empty;
            actions.Add($"CoercedLessonStringField(CoercedFieldName={path}.material; OriginalTokenType=Null; TargetType=String)");
            return;
        }

        if (IsJsonStringValue(node))
        {
            return;
        }

        // Example: ["Ruler", " ruler", "Paper"] gives material "Ruler & Paper" and materialTitles
        // ["Ruler","Paper"], because items are trimmed and deduplicated case-insensitively,
        // keeping the first spelling.
        if (node is JsonArray materialArray)
        {
            var materialTitles = materialArray
                .Select(CoerceAnyJsonNodeToString!)
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Select(text => text.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            phaseObject["material"] = string.Join(" & ", materialTitles);
            phaseObject["materialTitles"] = new JsonArray(materialTitles.Select(title => JsonValue.Create(title) as JsonNode).ToArray());
            actions.Add($"CoercedLessonStringField(CoercedFieldName={path}.material; OriginalTokenType=StartArray; TargetType=String)");
            actions.Add("LessonPlanCoercedFields=" + path + ".material");
            actions.Add("LessonPlanMaterialArrayCoerced=true");
            actions.Add("LessonPlanCoercionActions=" + path + ".material array joined with ampersand and copied to materialTitles");
            return;
        }

        // Numbers, booleans and objects are converted to text; an object becomes "key: value"
        // lines.
        phaseObject["material"] = CoerceAnyJsonNodeToString(node);
        actions.Add($"CoercedLessonStringField(CoercedFieldName={path}.material; OriginalTokenType={DescribeJsonNode(node)}; TargetType=String)");
        actions.Add("LessonPlanCoercedFields=" + path + ".material");
        actions.Add("LessonPlanCoercionActions=" + path + ".material compact string coercion");
    }

    /// <summary>
    /// Copies prior actions into a new list, adds the failure keys, and returns the input text
    /// unchanged with LessonPlanSchemaCoercionFailed as the exception type.
    /// </summary>
    private static SchemaNormalizationResult BuildLessonPlanSchemaNormalizationFailure(string jsonText, Exception ex, IReadOnlyList<string>? priorActions = null)
    {
        var safeError = ToSafeErrorMessage(ex.Message);
        var actions = new List<string>();
        if (priorActions is not null)
        {
            actions.AddRange(priorActions);
        }

        actions.Add("LessonPlanSchemaCoercionApplied=false");
        actions.Add("LessonPlanSchemaNormalizationFailed=true");
        actions.Add("LessonPlanSchemaNormalizationSucceeded=false");
        actions.Add("LessonPlanSchemaNormalizationExceptionType=" + ex.GetType().Name);
        actions.Add("LessonPlanSchemaNormalizationError=" + safeError);
        actions.Add("LessonPlanSchemaNormalizationOutputLength=" + jsonText.Length.ToString(CultureInfo.InvariantCulture));
        actions.Add("SchemaCoercionFailed(CoercedFieldName=unknown; OriginalTokenType=unknown; TargetType=LessonPlanDraft)");

        return new SchemaNormalizationResult(
            false,
            jsonText,
            actions,
            safeError,
            "LessonPlanSchemaCoercionFailed");
    }

    /// <summary>
    /// Guarantees a sections array whose items are all objects with typed fields. This mirrors the
    /// lesson phase logic, with "Text" as the default section type.
    /// </summary>
    private static void NormalizeWorksheetSections(JsonObject root, List<string> actions)
    {
        if (!root.TryGetPropertyValue("sections", out var node) || node is null)
        {
            root["sections"] = new JsonArray();
            actions.Add("WorksheetSectionsMissingCreatedEmptyArray=true");
            return;
        }

        if (node is not JsonArray array)
        {
            // The whole non-array value is flattened into one section's content, so no text from
            // it is dropped.
            var single = CoerceAnyJsonNodeToString(node);
            root["sections"] = new JsonArray(
                new JsonObject
                {
                    ["sectionType"] = "Text",
                    ["title"] = string.Empty,
                    ["instructions"] = string.Empty,
                    ["content"] = single,
                    ["points"] = 0,
                    ["solution"] = string.Empty,
                    ["materialReference"] = string.Empty,
                    ["materialItemLimit"] = 0,
                    ["materialItemSelection"] = string.Empty
                });
            actions.Add("CoercedWorksheetSectionsFieldToArray(OriginalTokenType=" + DescribeJsonNode(node) + ")");
            return;
        }

        for (var i = 0; i < array.Count; i++)
        {
            var item = array[i];
            // Object sections keep their existing fields; only listed fields that are not strings
            // or integers are converted.
            if (item is JsonObject section)
            {
                var path = "sections[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                CoerceWorksheetStringFields(section, ["sectionType", "title", "instructions", "content", "solution", "materialReference", "materialItemSelection"], path, actions);
                CoerceWorksheetNullableIntField(section, "points", path, actions);
                CoerceWorksheetNullableIntField(section, "materialItemLimit", path, actions);
                continue;
            }

            // Items that are not objects (strings, numbers, arrays, null) are replaced by a
            // default Text section whose content holds the item as text.
            array[i] = new JsonObject
            {
                ["sectionType"] = "Text",
                ["title"] = string.Empty,
                ["instructions"] = string.Empty,
                ["content"] = CoerceAnyJsonNodeToString(item!),
                ["points"] = 0,
                ["solution"] = string.Empty,
                ["materialReference"] = string.Empty,
                ["materialItemLimit"] = 0,
                ["materialItemSelection"] = string.Empty
            };
            actions.Add($"CoercedWorksheetSectionToObject(CoercedFieldName=sections[{i.ToString(CultureInfo.InvariantCulture)}]; OriginalTokenType={DescribeNullableJsonNode(item)}; TargetType=WorksheetSectionObject)");
        }
    }

    /// <summary>
    /// Same rule as CoerceLessonStringFields; only the action label differs, which keeps worksheet
    /// and lesson diagnostics apart.
    /// </summary>
    private static void CoerceWorksheetStringFields(JsonObject obj, IReadOnlyList<string> fieldNames, string path, List<string> actions)
    {
        foreach (var field in fieldNames)
        {
            if (!obj.TryGetPropertyValue(field, out var node) || node is null || IsJsonStringValue(node))
            {
                continue;
            }

            obj[field] = CoerceAnyJsonNodeToString(node);
            actions.Add($"CoercedWorksheetStringField(CoercedFieldName={path}.{field}; OriginalTokenType={DescribeJsonNode(node)}; TargetType=String)");
        }
    }

    /// <summary>
    /// Arrays are left as they are. A scalar or object is flattened first, then split on newlines
    /// and semicolons, so an object gives one item per "key: value" line.
    /// </summary>
    private static void CoerceWorksheetStringArrayField(JsonObject obj, string fieldName, string path, List<string> actions)
    {
        if (!obj.TryGetPropertyValue(fieldName, out var node) || node is null || node is JsonArray)
        {
            return;
        }

        var scalar = CoerceAnyJsonNodeToString(node);
        obj[fieldName] = new JsonArray(SplitListLikeString(scalar).Select(item => JsonValue.Create(item) as JsonNode).ToArray());
        actions.Add($"CoercedWorksheetArrayField(CoercedFieldName={path}.{fieldName}; OriginalTokenType={DescribeJsonNode(node)}; TargetType=StringArray)");
    }

    /// <summary>
    /// Leaves missing and null values alone; otherwise ensures an Int32. Examples: 3000000000 is
    /// clamped to 2147483647, 12.5 rounds to 12, "45" becomes 45, and "45 min" or true becomes 0.
    /// </summary>
    private static void CoerceWorksheetNullableIntField(JsonObject obj, string fieldName, string path, List<string> actions)
    {
        if (!obj.TryGetPropertyValue(fieldName, out var node) || node is null)
        {
            return;
        }

        if (node is JsonValue value)
        {
            if (value.TryGetValue<int>(out _))
            {
                return;
            }

            if (value.TryGetValue<long>(out var longValue))
            {
                obj[fieldName] = JsonValue.Create((int)Math.Clamp(longValue, int.MinValue, int.MaxValue));
                actions.Add($"CoercedWorksheetIntField(CoercedFieldName={path}.{fieldName}; OriginalTokenType=Number; TargetType=Int32)");
                return;
            }

            if (value.TryGetValue<double>(out var doubleValue))
            {
                // Math.Round uses banker's rounding by default, so 12.5 gives 12 and 13.5 gives
                // 14.
                obj[fieldName] = JsonValue.Create((int)Math.Clamp(Math.Round(doubleValue), int.MinValue, int.MaxValue));
                actions.Add($"CoercedWorksheetIntField(CoercedFieldName={path}.{fieldName}; OriginalTokenType=Number; TargetType=Int32)");
                return;
            }

            // Only plain integers parse with the invariant culture; a string such as "4.5" or
            // "ten" falls through to the zero default.
            if (value.TryGetValue<string>(out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                obj[fieldName] = JsonValue.Create(parsed);
                actions.Add($"CoercedWorksheetIntField(CoercedFieldName={path}.{fieldName}; OriginalTokenType=String; TargetType=Int32)");
                return;
            }
        }

        // Arrays, objects, booleans and strings that do not parse all land here as 0, with the
        // action recording the original token kind.
        obj[fieldName] = JsonValue.Create(0);
        actions.Add($"CoercedWorksheetIntField(CoercedFieldName={path}.{fieldName}; OriginalTokenType={DescribeJsonNode(node)}; TargetType=Int32)");
    }

    /// <summary>
    /// True only for string-kind values; numbers and booleans return false, which makes callers
    /// rewrite them as text.
    /// </summary>
    private static bool IsJsonStringValue(JsonNode node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out _);
    }

    /// <summary>
    /// Turns any node into text: null gives "", scalars their invariant form, arrays newline-joined
    /// items, objects "key: value" lines. Anything else falls back to raw JSON.
    /// </summary>
    private static string CoerceAnyJsonNodeToString(JsonNode node)
    {
        if (node is null)
        {
            return string.Empty;
        }

        if (TryCoerceToString(node, out var text))
        {
            return text;
        }

        if (node is JsonArray array)
        {
            return CoerceArrayToString(array);
        }

        if (node is JsonObject)
        {
            return CoerceObjectToString(node);
        }

        return node.ToJsonString();
    }

    /// <summary>
    /// Worksheet counterpart of the failure builder; it returns the input unchanged and labels the
    /// failure WorksheetDraftSchemaNormalizationFailed.
    /// </summary>
    private static SchemaNormalizationResult BuildWorksheetSchemaNormalizationFailure(string jsonText, Exception ex, IReadOnlyList<string>? priorActions = null)
    {
        var safeError = ToSafeErrorMessage(ex.Message);
        var actions = new List<string>();
        if (priorActions is not null)
        {
            actions.AddRange(priorActions);
        }

        actions.Add("WorksheetDraftSchemaNormalizationFailed=true");
        actions.Add("WorksheetDraftSchemaNormalizationSucceeded=false");
        actions.Add("WorksheetDraftSchemaNormalizationExceptionType=" + ex.GetType().Name);
        actions.Add("WorksheetDraftSchemaNormalizationError=" + safeError);
        actions.Add("WorksheetDraftSchemaNormalizationReturnedOriginal=true");
        actions.Add("WorksheetDraftSchemaNormalizationOutputLength=" + jsonText.Length.ToString(CultureInfo.InvariantCulture));
        actions.Add("SchemaCoercionFailed(CoercedFieldName=unknown; OriginalTokenType=unknown; TargetType=WorksheetDraft)");

        return new SchemaNormalizationResult(
            false,
            jsonText,
            actions,
            safeError,
            "WorksheetDraftSchemaNormalizationFailed");
    }

    /// <summary>
    /// A small JSON state machine that returns true only when a value is directly followed by the
    /// start of another value. Any other structural surprise returns false, leaving JsonNode.Parse
    /// to report it with its own message.
    /// </summary>
    private static bool TryDetectInvalidTextAfterJsonValue(string json, out int invalidIndex, out char invalidChar)
    {
        invalidIndex = -1;
        invalidChar = '\0';

        var stack = new Stack<JsonScanState>();
        var state = JsonScanState.ExpectRootValue;

        for (int i = 0; i < json.Length; i++)
        {
            var ch = json[i];

            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (ch == '"')
            {
                // An unterminated string stops the scan with false; this check does not judge
                // truncation.
                if (!TrySkipJsonString(json, ref i))
                {
                    return false;
                }

                // A string where a property was expected is a name, so the scanner next expects a
                // colon.
                if (state == JsonScanState.ExpectObjectPropertyOrEnd)
                {
                    state = JsonScanState.ExpectObjectColon;
                    continue;
                }

                if (IsExpectingValue(state))
                {
                    state = CompleteScalarJsonValue(state);
                    continue;
                }

                // A string right after a completed value, such as "x" "y" inside an array, is
                // exactly the case being detected.
                if (IsAfterValueState(state))
                {
                    invalidIndex = i;
                    invalidChar = ch;
                    return true;
                }

                // A string in other states, such as a second name where a colon was expected, is
                // skipped here, and the following character decides.
                continue;
            }

            if (ch == '{')
            {
                if (!IsExpectingValue(state))
                {
                    if (IsAfterValueState(state))
                    {
                        invalidIndex = i;
                        invalidChar = ch;
                        return true;
                    }

                    return false;
                }

                // The state to return to after this container closes is pushed now;
                // CompleteNestedJsonValue pops it at the matching closer.
                stack.Push(GetStateAfterNestedValue(state));
                state = JsonScanState.ExpectObjectPropertyOrEnd;
                continue;
            }

            if (ch == '[')
            {
                if (!IsExpectingValue(state))
                {
                    if (IsAfterValueState(state))
                    {
                        invalidIndex = i;
                        invalidChar = ch;
                        return true;
                    }

                    return false;
                }

                stack.Push(GetStateAfterNestedValue(state));
                state = JsonScanState.ExpectArrayValueOrEnd;
                continue;
            }

            if (ch == ':')
            {
                if (state != JsonScanState.ExpectObjectColon)
                {
                    return false;
                }

                state = JsonScanState.ExpectObjectValue;
                continue;
            }

            if (ch == ',')
            {
                if (state == JsonScanState.AfterObjectValue)
                {
                    state = JsonScanState.ExpectObjectPropertyOrEnd;
                    continue;
                }

                if (state == JsonScanState.AfterArrayValue)
                {
                    state = JsonScanState.ExpectArrayValueOrEnd;
                    continue;
                }

                return false;
            }

            if (ch == '}')
            {
                if (state != JsonScanState.ExpectObjectPropertyOrEnd && state != JsonScanState.AfterObjectValue)
                {
                    return false;
                }

                state = CompleteNestedJsonValue(stack);
                continue;
            }

            if (ch == ']')
            {
                if (state != JsonScanState.ExpectArrayValueOrEnd && state != JsonScanState.AfterArrayValue)
                {
                    return false;
                }

                state = CompleteNestedJsonValue(stack);
                continue;
            }

            // A bare character after a value, for example y in {"a":"x"y}, is reported with its
            // index and the character itself.
            if (IsAfterValueState(state))
            {
                invalidIndex = i;
                invalidChar = ch;
                return true;
            }

            // Numbers and literals are skipped as one token, so true counts as a single value
            // rather than four characters.
            if (IsExpectingValue(state))
            {
                if (!TrySkipJsonPrimitive(json, ref i))
                {
                    return false;
                }

                state = CompleteScalarJsonValue(state);
                continue;
            }

            // Ignore unexpected characters that do not affect JSON structure.
        }

        // Reaching the end without a flagged character means none was found, even if the text is
        // truncated.
        return false;
    }

    /// <summary>
    /// On success index points at the closing quote, so the caller's i++ moves past it. A backslash
    /// skips the next character, which keeps \" from ending the string.
    /// </summary>
    private static bool TrySkipJsonString(string json, ref int index)
    {
        var escaped = false;
        for (int i = index + 1; i < json.Length; i++)
        {
            var ch = json[i];
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (ch == '\\')
            {
                escaped = true;
                continue;
            }

            if (ch == '"')
            {
                index = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Leaves index on the token's last character so that the caller's i++ lands on the terminator
    /// and handles it normally. A quote, colon or opener inside the token returns false, e.g. for
    /// tru"e.
    /// </summary>
    private static bool TrySkipJsonPrimitive(string json, ref int index)
    {
        var start = index;
        for (int i = index; i < json.Length; i++)
        {
            var ch = json[i];
            if (ch == ',' || ch == ']' || ch == '}')
            {
                index = i - 1;
                return i > start;
            }

            if (char.IsWhiteSpace(ch))
            {
                index = i - 1;
                return i > start;
            }

            // These characters cannot appear inside a literal, so the scan gives up and the parser
            // reports the error.
            if (ch == '"' || ch == ':' || ch == '[' || ch == '{')
            {
                return false;
            }
        }

        index = json.Length - 1;
        return json.Length > start;
    }

    /// <summary>
    /// Maps the state that was waiting for a value to the state that follows it; at the root, a
    /// closed container means the document value is complete.
    /// </summary>
    private static JsonScanState GetStateAfterNestedValue(JsonScanState state)
    {
        return state switch
        {
            JsonScanState.ExpectObjectValue => JsonScanState.AfterObjectValue,
            JsonScanState.ExpectArrayValueOrEnd => JsonScanState.AfterArrayValue,
            _ => JsonScanState.AfterRootValue,
        };
    }

    /// <summary>
    /// An empty stack, reached by an extra closer, falls back to the root-complete state instead of
    /// throwing.
    /// </summary>
    private static JsonScanState CompleteNestedJsonValue(Stack<JsonScanState> stack)
    {
        return stack.Count > 0 ? stack.Pop() : JsonScanState.AfterRootValue;
    }

    /// <summary>
    /// Same mapping as GetStateAfterNestedValue; scalars finish at once, while containers finish
    /// only when their closer pops the stack.
    /// </summary>
    private static JsonScanState CompleteScalarJsonValue(JsonScanState state)
    {
        return state switch
        {
            JsonScanState.ExpectObjectValue => JsonScanState.AfterObjectValue,
            JsonScanState.ExpectArrayValueOrEnd => JsonScanState.AfterArrayValue,
            _ => JsonScanState.AfterRootValue,
        };
    }

    private static bool IsExpectingValue(JsonScanState state)
    {
        return state is JsonScanState.ExpectRootValue or JsonScanState.ExpectObjectValue or JsonScanState.ExpectArrayValueOrEnd;
    }

    private static bool IsAfterValueState(JsonScanState state)
    {
        return state is JsonScanState.AfterRootValue or JsonScanState.AfterObjectValue or JsonScanState.AfterArrayValue;
    }

    /// <summary>
    /// Allows trailing commas and skips comments, matching the serializer options, so text that
    /// passes here is not rejected later on those grounds.
    /// </summary>
    private static bool TryParseJsonNodeNoThrow(string jsonText, out JsonNode? node, out Exception? exception)
    {
        try
        {
            var json = jsonText;
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            };

            node = JsonNode.Parse(json, nodeOptions: null, options);
            exception = null;
            return true;
        }
        catch (Exception ex) when (IsNonFatalIngestionException(ex))
        {
            node = null;
            exception = ex;
            return false;
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            node = null;
            exception = ex;
            return false;
        }
    }

    /// <summary>
    /// Material counterpart of the failure builder. It also marks invalid-text-after-value as
    /// detected and unrepairable when the message contains either System.Text.Json phrase.
    /// </summary>
    private static SchemaNormalizationResult BuildSchemaNormalizationFailure(string jsonText, Exception ex, IReadOnlyList<string>? priorActions = null)
    {
        var safeError = ToSafeErrorMessage(ex.Message);
        var actions = new List<string>();
        if (priorActions is not null)
        {
            actions.AddRange(priorActions);
        }

        actions.Add("MaterialDraftSchemaNormalizationFailed=true");
        actions.Add("MaterialDraftSchemaNormalizationSucceeded=false");
        actions.Add("MaterialDraftSchemaNormalizationExceptionType=" + ex.GetType().Name);
        actions.Add("MaterialDraftSchemaNormalizationError=" + safeError);
        actions.Add("MaterialDraftSchemaNormalizationReturnedOriginal=true");
        // Matches both the message built by TryDetectInvalidTextAfterJsonValue and
        // System.Text.Json's own message for the same error, so both sources set the same flags.
        if (safeError.Contains("invalid after a value", StringComparison.OrdinalIgnoreCase)
            || safeError.Contains("Expected either ','", StringComparison.OrdinalIgnoreCase))
        {
            actions.Add("InvalidTextAfterJsonValueDetected=true");
            actions.Add("InvalidTextAfterJsonValueRepaired=false");
            actions.Add("InvalidTextAfterJsonValueUnrepairable=true");
        }

        actions.Add("MaterialDraftSchemaNormalizationOutputLength=" + jsonText.Length.ToString(CultureInfo.InvariantCulture));
        actions.Add("SchemaCoercionFailed(CoercedFieldName=unknown; OriginalTokenType=unknown; TargetType=MaterialDraft)");

        return new SchemaNormalizationResult(
            false,
            jsonText,
            actions,
            safeError,
            "MaterialDraftSchemaNormalizationFailed");
    }

    /// <summary>
    /// Carries a normalizer's outcome. Json is the reshaped text on success and the original input
    /// on failure.
    /// </summary>
    private sealed record SchemaNormalizationResult(
        bool Success,
        string Json,
        IReadOnlyList<string> Actions,
        string? Error,
        string? ExceptionType);

    /// <summary>
    /// Null items are skipped and non-blank scalars are trimmed. Blank strings and nested
    /// containers are kept as raw JSON. Example: ["a", "", {"x":1}] gives three lines: a, "",
    /// {"x":1}.
    /// </summary>
    private static string CoerceArrayToString(JsonArray array)
    {
        var parts = new List<string>();
        foreach (var item in array)
        {
            if (item is null)
            {
                continue;
            }

            if (TryCoerceToString(item, out var text) && !string.IsNullOrWhiteSpace(text))
            {
                parts.Add(text.Trim());
            }
            else
            {
                parts.Add(item.ToJsonString());
            }
        }

        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Example: {"task":"Read","pages":[1,2]} gives "task: Read" and "pages: 1", then "2" on the
    /// next line. Nested objects stay raw JSON; blank entries are dropped; an object with nothing
    /// left is returned as raw JSON.
    /// </summary>
    private static string CoerceObjectToString(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            var parts = obj
                .Select(pair =>
                {
                    if (pair.Value is null)
                    {
                        return string.Empty;
                    }

                    if (TryCoerceToString(pair.Value, out var text) && !string.IsNullOrWhiteSpace(text))
                    {
                        return pair.Key + ": " + text.Trim();
                    }

                    if (pair.Value is JsonArray array)
                    {
                        var arrayText = CoerceArrayToString(array);
                        if (!string.IsNullOrWhiteSpace(arrayText))
                        {
                            return pair.Key + ": " + arrayText.Trim();
                        }

                        return string.Empty;
                    }

                    if (pair.Value is JsonObject)
                    {
                        return pair.Key + ": " + pair.Value.ToJsonString();
                    }

                    return string.Empty;
                })
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            if (parts.Count > 0)
            {
                return string.Join(Environment.NewLine, parts);
            }
        }

        return node.ToJsonString();
    }

    /// <summary>
    /// Tries string, then long, then double, then bool, and formats numbers with the invariant
    /// culture. Arrays and objects return false with an empty text.
    /// </summary>
    private static bool TryCoerceToString(JsonNode node, out string text)
    {
        text = string.Empty;
        if (node is not JsonValue value)
        {
            return false;
        }

        if (value.TryGetValue<string>(out var s))
        {
            text = s;
            return true;
        }

        if (value.TryGetValue<long>(out var longValue))
        {
            text = longValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        if (value.TryGetValue<double>(out var doubleValue))
        {
            text = doubleValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        if (value.TryGetValue<bool>(out var boolValue))
        {
            text = boolValue ? "true" : "false";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits on CR, LF and semicolons, trims bullet markers, drops blanks and removes
    /// case-insensitive duplicates. Example: "a; - b\n* a" gives ["a","b"].
    /// </summary>
    private static IReadOnlyList<string> SplitListLikeString(string value)
    {
        var list = value
            .Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.Trim().Trim('-', '*', ' ', '\t'))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // If nothing survives, the trimmed input is kept as one item: "---" gives ["---"], and an
        // empty string gives [""].
        return list.Count == 0 ? new[] { value.Trim() } : list;
    }

    /// <summary>
    /// Every JsonValue is labelled String, numbers and booleans included; these labels only feed
    /// action text.
    /// </summary>
    private static string DescribeJsonNode(JsonNode node)
    {
        return node switch
        {
            JsonArray => "StartArray",
            JsonObject => "StartObject",
            JsonValue => "String",
            _ => "Unknown",
        };
    }

    private static string DescribeNullableJsonNode(JsonNode? node)
    {
        return node is null ? "Null" : DescribeJsonNode(node);
    }

    /// <summary>
    /// Any non-blank type, including the pseudo types OpenJsonContainer and UnmatchedJsonCloser,
    /// sets the no-throw boundary flag. Normalizer types set the normalization failure flag as
    /// well.
    /// </summary>
    private static void ApplyCaughtParserException<T>(AiOutputIngestionResult<T> result, string? caughtExceptionType)
    {
        if (string.IsNullOrWhiteSpace(caughtExceptionType))
        {
            return;
        }

        result.OutputIngestionNoThrowBoundaryHit = true;
        result.OutputIngestionExceptionCaughtType = caughtExceptionType;
        if (caughtExceptionType.Contains("SchemaNormalization", StringComparison.OrdinalIgnoreCase)
            || caughtExceptionType.Contains("SchemaCoercion", StringComparison.OrdinalIgnoreCase))
        {
            result.IngestionNormalizationFailed = true;
        }
    }

    /// <summary>
    /// Rebuilds the boolean and value fields from the action text. Flags are ORed, so once set they
    /// stay set; after two normalizer runs both Succeeded and Failed can be true.
    /// </summary>
    private static void ApplyActionDiagnostics<T>(AiOutputIngestionResult<T> result)
    {
        result.MaterialDraftSchemaNormalizationAttempted = result.MaterialDraftSchemaNormalizationAttempted || HasAction(result, "MaterialDraftSchemaNormalizationAttempted=true");
        result.MaterialDraftSchemaNormalizationSucceeded = result.MaterialDraftSchemaNormalizationSucceeded || HasAction(result, "MaterialDraftSchemaNormalizationSucceeded=true");
        result.MaterialDraftSchemaNormalizationFailed = result.MaterialDraftSchemaNormalizationFailed || HasAction(result, "MaterialDraftSchemaNormalizationFailed=true");
        result.MaterialDraftSchemaNormalizationReturnedOriginal = result.MaterialDraftSchemaNormalizationReturnedOriginal || HasAction(result, "MaterialDraftSchemaNormalizationReturnedOriginal=true");
        result.NormalizeMaterialDraftSchemaReturnedOriginal = result.NormalizeMaterialDraftSchemaReturnedOriginal || result.MaterialDraftSchemaNormalizationReturnedOriginal;
        // FirstActionValue takes the earliest match, so when actions from an initial and a
        // repaired parse are both present, the initial run's values are reported.
        result.MaterialDraftSchemaNormalizationExceptionType = FirstActionValue(result, "MaterialDraftSchemaNormalizationExceptionType=", result.MaterialDraftSchemaNormalizationExceptionType);
        result.MaterialDraftSchemaNormalizationError = FirstActionValue(result, "MaterialDraftSchemaNormalizationError=", result.MaterialDraftSchemaNormalizationError);
        result.MaterialDraftSchemaNormalizationInputLength = FirstIntActionValue(result, "MaterialDraftSchemaNormalizationInputLength=", result.MaterialDraftSchemaNormalizationInputLength);
        result.MaterialDraftSchemaNormalizationOutputLength = FirstIntActionValue(result, "MaterialDraftSchemaNormalizationOutputLength=", result.MaterialDraftSchemaNormalizationOutputLength);
        result.RawControlCharactersInsideJsonStringDetected = result.RawControlCharactersInsideJsonStringDetected || HasAction(result, "RawControlCharactersInsideJsonStringDetected=true");
        result.RawControlCharactersInsideJsonStringEscaped = result.RawControlCharactersInsideJsonStringEscaped || HasAction(result, "RawControlCharactersInsideJsonStringEscaped=true");
        result.RawNewlineInJsonStringDetected = result.RawNewlineInJsonStringDetected || HasAction(result, "RawNewlineInJsonStringDetected=true");
        result.RawNewlineInJsonStringRepaired = result.RawNewlineInJsonStringRepaired || HasAction(result, "RawNewlineInJsonStringRepaired=true");
        result.TrailingTextAfterJsonDetected = result.TrailingTextAfterJsonDetected || HasAction(result, "TrailingTextAfterJsonDetected=true");
        result.TrailingTextAfterJsonTrimmed = result.TrailingTextAfterJsonTrimmed || HasAction(result, "TrailingTextAfterJsonTrimmed=true");
        result.InvalidTextAfterJsonValueDetected = result.InvalidTextAfterJsonValueDetected || HasAction(result, "InvalidTextAfterJsonValueDetected=true");
        result.InvalidTextAfterJsonValueRepaired = result.InvalidTextAfterJsonValueRepaired || HasAction(result, "InvalidTextAfterJsonValueRepaired=true");
        result.InvalidTextAfterJsonValueUnrepairable = result.InvalidTextAfterJsonValueUnrepairable || HasAction(result, "InvalidTextAfterJsonValueUnrepairable=true");
    }

    /// <summary>
    /// Substring match, case-insensitive, so a key is found even when it is embedded in a longer
    /// action entry.
    /// </summary>
    private static bool HasAction<T>(AiOutputIngestionResult<T> result, string action)
    {
        return result.RepairActions.Any(item => item.Contains(action, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the text after the first entry starting with prefix, e.g.
    /// "MaterialDraftSchemaNormalizationInputLength=512" gives "512"; the fallback is used when no
    /// entry matches.
    /// </summary>
    private static string FirstActionValue<T>(AiOutputIngestionResult<T> result, string prefix, string fallback)
    {
        var action = result.RepairActions.FirstOrDefault(item => item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(action) ? fallback : action[prefix.Length..];
    }

    /// <summary>
    /// Falls back when the value is missing or not an integer, so the earlier field value is kept.
    /// </summary>
    private static int FirstIntActionValue<T>(AiOutputIngestionResult<T> result, string prefix, int fallback)
    {
        var value = FirstActionValue(result, prefix, string.Empty);
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Every catch site pairs this filter with a second !IsFatalException catch, so exceptions
    /// outside this list still end as failure records unless they are fatal.
    /// </summary>
    private static bool IsNonFatalIngestionException(Exception ex)
    {
        // Fatal/serious runtime exceptions are deliberately not swallowed. Argument/regex
        // failures are downgraded to ordinary parse/validation errors.
        return ex is JsonException
            or NotSupportedException
            or ArgumentException
            or InvalidOperationException
            or FormatException
            or RegexMatchTimeoutException
            or IndexOutOfRangeException;
    }

    /// <summary>
    /// These types are excluded from every catch in this class and propagate to the caller.
    /// </summary>
    private static bool IsFatalException(Exception ex)
    {
        return ex is OutOfMemoryException
            or StackOverflowException
            or ThreadAbortException
            or AccessViolationException
            or AppDomainUnloadedException;
    }

    /// <summary>
    /// Looks for a JSON fence first, then the first brace-balanced object in the plain text.
    /// Example: "Here:\n{\"a\":1}\nThanks" yields {"a":1} with commentary stripped and trailing
    /// text flagged.
    /// </summary>
    private static ExtractionResult ExtractJsonPayload(string rawOutput)
    {
        var actions = new List<string>();
        var trimmed = rawOutput.Trim('\uFEFF').Trim();
        if (!string.Equals(trimmed, rawOutput, StringComparison.Ordinal))
        {
            actions.Add("Stripped UTF BOM/outer whitespace.");
        }

        if (TryExtractJsonFromFence(trimmed, out var fenced, out var trailingDetected, out var trailingTrimmed))
        {
            // The trimmed text still contains the backticks, so it never equals the fence body; a
            // fenced result always reports commentary stripped and trailing text.
            var extractionChanged = !string.Equals(trimmed.Trim(), fenced.Trim(), StringComparison.Ordinal);
            actions.Add("Extracted JSON-looking Markdown code fence.");
            if (trailingDetected || extractionChanged)
            {
                actions.Add("TrailingTextAfterJsonDetected=true");
            }

            if (trailingTrimmed || extractionChanged)
            {
                actions.Add("TrailingTextAfterJsonTrimmed=true");
            }

            // WasTruncated is false on this path, because the fence lookup discards the truncation
            // flag of the object it found.
            return new ExtractionResult(
                fenced.Trim(),
                WasMarkdownFenced: true,
                HadCommentaryStripped: extractionChanged,
                WasTruncated: false,
                TrailingTextAfterJsonDetected: trailingDetected || extractionChanged,
                TrailingTextAfterJsonTrimmed: trailingTrimmed || extractionChanged,
                RepairActions: actions);
        }

        // Also handles an unclosed fence, since the regex needs a closing triple backtick:
        // "```json\n{\"a\":1" has no match and falls to this scan, which reports truncation.
        if (TryExtractBalancedObject(trimmed, out var balanced, out var truncated, out var trailingDetectedOuter, out var trailingTrimmedOuter)
            && !string.IsNullOrWhiteSpace(balanced))
        {
            var changed = !string.Equals(trimmed, balanced, StringComparison.Ordinal);
            if (changed)
            {
                actions.Add("Stripped commentary around JSON object.");
            }

            if (trailingDetectedOuter || changed)
            {
                actions.Add("TrailingTextAfterJsonDetected=true");
            }

            if (trailingTrimmedOuter || changed)
            {
                actions.Add("TrailingTextAfterJsonTrimmed=true");
            }

            return new ExtractionResult(
                balanced.Trim(),
                WasMarkdownFenced: false,
                HadCommentaryStripped: changed,
                WasTruncated: truncated,
                TrailingTextAfterJsonDetected: trailingDetectedOuter || changed,
                TrailingTextAfterJsonTrimmed: trailingTrimmedOuter || changed,
                RepairActions: actions);
        }

        // An empty Json makes Ingest fail with NoJsonObject.
        return new ExtractionResult(string.Empty, false, false, false, false, false, actions);
    }

    /// <summary>
    /// First pass: blocks with no label or a label containing "json" (so "jsonc" also counts), in
    /// document order. Second pass: any block. The first block that has an opening brace wins.
    /// </summary>
    private static bool TryExtractJsonFromFence(string text, out string json, out bool trailingTextDetected, out bool trailingTextTrimmed)
    {
        json = string.Empty;
        trailingTextDetected = false;
        trailingTextTrimmed = false;
        foreach (Match match in FencedBlockRegex.Matches(text))
        {
            var language = match.Groups["language"].Value;
            var content = match.Groups["content"].Value.Trim();

            if (!string.IsNullOrWhiteSpace(language)
                && !language.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (TryExtractBalancedObject(content, out var inner, out _, out trailingTextDetected, out trailingTextTrimmed) && !string.IsNullOrWhiteSpace(inner))
            {
                json = inner;
                return true;
            }
        }

        // Fall back to any fenced block, whatever its language label.
        foreach (Match match in FencedBlockRegex.Matches(text))
        {
            // Runs only when no json-labelled or unlabelled block held a brace, so a block
            // labelled, say, text can still provide the object.
            var content = match.Groups["content"].Value.Trim();
            if (TryExtractBalancedObject(content, out var inner, out _, out trailingTextDetected, out trailingTextTrimmed) && !string.IsNullOrWhiteSpace(inner))
            {
                json = inner;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts at the first brace and counts only braces outside strings; brackets are ignored. For
    /// [{"a":1},{"b":2}] it returns {"a":1}, flagging the rest as trailing text.
    /// </summary>
    private static bool TryExtractBalancedObject(string text, out string json, out bool wasTruncated, out bool trailingTextDetected, out bool trailingTextTrimmed)
    {
        json = string.Empty;
        wasTruncated = false;
        trailingTextDetected = false;
        trailingTextTrimmed = false;
        var start = text.IndexOf('{');
        if (start < 0)
        {
            return false;
        }

        var depth = 0;
        var inString = false;
        var escaped = false;

        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '{')
            {
                depth++;
                continue;
            }

            if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    json = text[start..(i + 1)];
                    trailingTextDetected = !string.IsNullOrWhiteSpace(text[(i + 1)..]);
                    trailingTextTrimmed = trailingTextDetected;
                    return true;
                }
            }
        }

        // No matching close was found, so the rest of the text from the first brace is returned
        // and marked truncated; it returns true whenever that remainder is not empty.
        json = text[start..].Trim();
        wasTruncated = true;
        return json.Length > 0;
    }

    /// <summary>
    /// Runs the repairs in a fixed order. Later steps track string boundaries, so quotes and
    /// escapes must be correct first, and stray closers must be gone before open containers are
    /// balanced.
    /// </summary>
    private static RepairResult RepairJsonSyntax(string json, bool wasTruncated)
    {
        var actions = new List<string>();
        var repaired = json.Trim('\uFEFF', '\u200B', '\u200C', '\u200D').Trim();
        if (!string.Equals(repaired, json, StringComparison.Ordinal))
        {
            actions.Add("Stripped invisible boundary characters.");
        }

        // Curly quotes are turned into delimiters first because every later scanner finds strings
        // by straight quotes alone.
        var normalizedQuotes = NormalizeSmartQuoteDelimiters(repaired);
        if (!string.Equals(normalizedQuotes, repaired, StringComparison.Ordinal))
        {
            repaired = normalizedQuotes;
            actions.Add("Normalized smart quotes used as JSON delimiters.");
        }

        var escape = EscapeControlCharactersInsideStrings(repaired);
        repaired = escape.Json;
        if (escape.Changed)
        {
            actions.Add("Escaped raw control characters inside JSON strings.");
        }

        var invalidEscapeRepair = RepairInvalidBackslashesInsideStrings(repaired);
        repaired = invalidEscapeRepair.Json;
        if (invalidEscapeRepair.Changed)
        {
            actions.Add("RepairedInvalidEscapeSequence");
            actions.Add(invalidEscapeRepair.RemovedBackslash ? "InvalidEscapeBackslashRemoved" : "InvalidEscapeBackslashDoubled");
        }

        var trailingRepair = RemoveTrailingCommas(repaired);
        if (!string.Equals(trailingRepair, repaired, StringComparison.Ordinal))
        {
            repaired = trailingRepair;
            actions.Add("Removed trailing commas before object/array closers.");
        }

        var danglingPropertyRepair = RemoveDanglingPropertyNames(repaired);
        if (!string.Equals(danglingPropertyRepair, repaired, StringComparison.Ordinal))
        {
            repaired = danglingPropertyRepair;
            actions.Add("Removed dangling JSON property names before object closers.");
        }

        // BalanceOpenJsonContainers gives up at the first mismatched closer, so stray closers are
        // removed first.
        var unmatchedRepair = RemoveUnmatchedClosingContainers(repaired);
        repaired = unmatchedRepair.Json;
        actions.AddRange(unmatchedRepair.RepairActions);

        var closeRepair = RepairClearlyTruncatedJson(repaired, wasTruncated);
        repaired = closeRepair.Json;
        actions.AddRange(closeRepair.RepairActions);

        return new RepairResult(
            repaired,
            actions,
            HadUnescapedControlCharsRepaired: escape.Changed,
            WasTruncated: wasTruncated || closeRepair.WasTruncated,
            OpenContainerDetected: closeRepair.OpenContainerDetected,
            BalancedContainers: closeRepair.BalancedContainers);
    }

    /// <summary>
    /// Replaces a curly double quote only beside structural characters. Example: {“title”: “Plan”}
    /// becomes {"title": "Plan"}, while a curly quote between letters inside prose stays as it is.
    /// </summary>
    private static string NormalizeSmartQuoteDelimiters(string json)
    {
        var builder = new StringBuilder(json.Length);
        for (var i = 0; i < json.Length; i++)
        {
            var c = json[i];
            if (c is '“' or '”')
            {
                var previous = PreviousSignificant(json, i);
                var next = NextSignificant(json, i);
                var delimiterPosition = previous is null or ':' or ',' or '{' or '[' || next is ':' or ',' or '}' or ']';
                builder.Append(delimiterPosition ? '"' : c);
                continue;
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reports whether the text ends inside a string, e.g. {"t":"Hel, which is a typical cut-off
    /// point for model output.
    /// </summary>
    private static bool HasOpenStringAtEnd(string json)
    {
        var inString = false;
        var escaped = false;
        foreach (var c in json)
        {
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
            }
        }

        return inString || escaped;
    }

    /// <summary>
    /// Tracks a bracket stack outside strings. A closer that does not match the top is flagged and
    /// skipped, not popped; e.g. {"a":[1} is both open and unmatched.
    /// </summary>
    private static JsonContainerShape InspectJsonContainerShape(string? json)
    {
        var stack = new Stack<char>();
        var inString = false;
        var escaped = false;
        var unmatchedCloser = false;

        foreach (var c in json!)
        {
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '[' || c == '{')
            {
                stack.Push(c);
            }
            else if (c == ']' || c == '}')
            {
                var expected = c == '}' ? '{' : '[';
                if (stack.Count == 0 || stack.Peek() != expected)
                {
                    unmatchedCloser = true;
                    continue;
                }

                stack.Pop();
            }
        }

        return new JsonContainerShape(stack.Count > 0 || inString || escaped, unmatchedCloser);
    }

    /// <summary>
    /// Nearest non-whitespace character before index, or null at the start of the text.
    /// </summary>
    private static char? PreviousSignificant(string text, int index)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return text[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Nearest non-whitespace character after index, or null at the end of the text.
    /// </summary>
    private static char? NextSignificant(string text, int index)
    {
        for (var i = index + 1; i < text.Length; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return text[i];
            }
        }

        return null;
    }

    private static (string Json, bool Changed) EscapeControlCharactersInsideStrings(string json)
    {
        var builder = new StringBuilder(json.Length + 16);
        var inString = false;
        var escaped = false;
        var changed = false;

        foreach (var c in json)
        {
            if (inString)
            {
                if (escaped)
                {
                    builder.Append(c);
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    builder.Append(c);
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    builder.Append(c);
                    inString = false;
                    continue;
                }

                switch (c)
                {
                    case '\n':
                        builder.Append("\\n");
                        changed = true;
                        continue;
                    case '\r':
                        builder.Append("\\r");
                        changed = true;
                        continue;
                    case '\t':
                        builder.Append("\\t");
                        changed = true;
                        continue;
                    default:
                        // char.IsControl also covers U+007F to U+009F, so those are escaped too.
                        if (char.IsControl(c))
                        {
                            builder.Append("\\u");
                            builder.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                            changed = true;
                            continue;
                        }

                        break;
                }
            }

            // An opening quote outside a string starts string mode and is then appended by the
            // shared line below.
            if (c == '"')
            {
                inString = true;
            }

            builder.Append(c);
        }

        return (builder.ToString(), changed);
    }

    private static (string Json, bool Changed, bool RemovedBackslash) RepairInvalidBackslashesInsideStrings(string json)
    {
        var builder = new StringBuilder(json.Length + 8);
        var inString = false;
        var changed = false;
        var removedBackslash = false;

        for (var i = 0; i < json.Length; i++)
        {
            var c = json[i];
            if (!inString)
            {
                builder.Append(c);
                if (c == '"')
                {
                    inString = true;
                }

                continue;
            }

            if (c == '"')
            {
                builder.Append(c);
                inString = false;
                continue;
            }

            if (c != '\\')
            {
                builder.Append(c);
                continue;
            }

            // A backslash that is the last character of the whole text is doubled, so it cannot
            // escape a quote appended later.
            if (i + 1 >= json.Length)
            {
                builder.Append("\\\\");
                changed = true;
                continue;
            }

            var next = json[i + 1];
            if (next is '"' or '\\' or '/' or 'b' or 'f' or 'n' or 'r' or 't')
            {
                builder.Append(c);
                builder.Append(next);
                i++;
                continue;
            }

            if (next == 'u' && HasFourHexDigits(json, i + 2))
            {
                builder.Append(c);
                builder.Append(next);
                i++;
                continue;
            }

            changed = true;
            removedBackslash = true;
            builder.Append(next);
            i++;
        }

        // Escape pairs are consumed two characters at a time, so no separate escaped flag is
        // needed to stop \" from ending the string.
        return (builder.ToString(), changed, removedBackslash);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts 0-9, a-f and A-F; fewer than four characters left returns false.
    /// </summary>
    private static bool HasFourHexDigits(string text, int start)
    {
        if (start + 4 > text.Length)
        {
            return false;
        }

        for (var i = start; i < start + 4; i++)
        {
            var c = text[i];
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Drops a comma whose next non-whitespace character is a closer, outside strings only.
    /// Example: [1,2, ] becomes [1,2 ], keeping the space.
    /// </summary>
    private static string RemoveTrailingCommas(string json)
    {
        var builder = new StringBuilder(json.Length);
        var inString = false;
        var escaped = false;

        for (var i = 0; i < json.Length; i++)
        {
            var current = json[i];
            if (inString)
            {
                builder.Append(current);
                if (escaped)
                {
                    escaped = false;
                }
                else if (current == '\\')
                {
                    escaped = true;
                }
                else if (current == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (current == '"')
            {
                inString = true;
                builder.Append(current);
                continue;
            }

            if (current == ',')
            {
                var next = NextSignificant(json, i);
                if (next is ']' or '}')
                {
                    continue;
                }
            }

            builder.Append(current);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Finds an object key that gets no colon before the next comma or closing brace and cuts it
    /// out. Example: {"a":1,"b"} becomes {"a":1}, and {"a","b":2} becomes {"b":2}.
    /// </summary>
    private static string RemoveDanglingPropertyNames(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return json;
        }

        var removalRanges = new List<(int Start, int EndExclusive)>();
        var stack = new Stack<JsonObjectRepairContext>();
        var inString = false;
        var escaped = false;
        var propertyStringStart = -1;

        for (var i = 0; i < json.Length; i++)
        {
            var current = json[i];

            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (current == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (current == '"')
                {
                    inString = false;
                    // A string closed while the object expects a key is a key; its start is
                    // remembered in case no colon follows.
                    if (stack.TryPeek(out var propertyContext)
                        && propertyContext.Kind == '{'
                        && propertyContext.State == JsonObjectRepairState.ExpectPropertyOrEnd)
                    {
                        propertyContext.State = JsonObjectRepairState.ExpectColon;
                        propertyContext.PropertyStartIndex = propertyStringStart;
                    }
                    else
                    {
                        MarkScalarValue(stack);
                    }
                }

                continue;
            }

            if (char.IsWhiteSpace(current))
            {
                continue;
            }

            if (current == '"')
            {
                inString = true;
                escaped = false;
                propertyStringStart = i;
                continue;
            }

            if (current == '{')
            {
                MarkContainerValueStarted(stack);
                stack.Push(new JsonObjectRepairContext('{', JsonObjectRepairState.ExpectPropertyOrEnd));
                continue;
            }

            if (current == '[')
            {
                MarkContainerValueStarted(stack);
                stack.Push(new JsonObjectRepairContext('[', JsonObjectRepairState.ExpectValueOrEnd));
                continue;
            }

            if (current == ':')
            {
                if (stack.TryPeek(out var context)
                    && context.Kind == '{'
                    && context.State == JsonObjectRepairState.ExpectColon)
                {
                    context.State = JsonObjectRepairState.ExpectValue;
                    context.PropertyStartIndex = -1;
                }

                continue;
            }

            if (current == ',')
            {
                if (stack.TryPeek(out var context))
                {
                    if (context.Kind == '{'
                        && context.State == JsonObjectRepairState.ExpectColon)
                    {
                        // In the comma case the range runs from the key through that comma, so the
                        // next property follows on directly.
                        AddDanglingPropertyRemovalRange(json, removalRanges, context.PropertyStartIndex, i + 1, removePreviousComma: false);
                        context.State = JsonObjectRepairState.ExpectPropertyOrEnd;
                        context.PropertyStartIndex = -1;
                    }
                    else if (context.Kind == '{' && context.State == JsonObjectRepairState.AfterValue)
                    {
                        context.State = JsonObjectRepairState.ExpectPropertyOrEnd;
                    }
                    else if (context.Kind == '[' && context.State == JsonObjectRepairState.AfterValue)
                    {
                        context.State = JsonObjectRepairState.ExpectValueOrEnd;
                    }
                }

                continue;
            }

            if (current == '}')
            {
                if (stack.TryPeek(out var context) && context.Kind == '{')
                {
                    if (context.State == JsonObjectRepairState.ExpectColon)
                    {
                        // At the closing brace the range starts at the comma before the key, so no
                        // trailing comma is left behind.
                        AddDanglingPropertyRemovalRange(json, removalRanges, context.PropertyStartIndex, i, removePreviousComma: true);
                    }

                    stack.Pop();
                    MarkContainerValueCompleted(stack);
                }

                continue;
            }

            if (current == ']')
            {
                if (stack.TryPeek(out var context) && context.Kind == '[')
                {
                    stack.Pop();
                    MarkContainerValueCompleted(stack);
                }

                continue;
            }

            // Every other non-whitespace character counts as a scalar; a literal such as true
            // calls this four times, but only the first call changes state.
            MarkScalarValue(stack);
        }

        if (removalRanges.Count == 0)
        {
            return json;
        }

        var builder = new StringBuilder(json.Length);
        var copyStart = 0;
        // Ranges are validated and sorted; one that starts inside an earlier range is skipped
        // rather than cut twice.
        foreach (var range in removalRanges
                                    .Where(range =>
                                        range.Start >= 0 &&
                                        range.EndExclusive > range.Start &&
                                        range.EndExclusive <= json.Length)
                                    .OrderBy(range => range.Start))
        {
            if (range.Start < copyStart)
            {
                continue;
            }

            builder.Append(json, copyStart, range.Start - copyStart);
            copyStart = range.EndExclusive;
        }

        builder.Append(json, copyStart, json.Length - copyStart);
        return builder.ToString();
    }

    /// <summary>
    /// Ignores a range without a recorded key start; the removePreviousComma option pulls in a
    /// preceding comma and any whitespace after it.
    /// </summary>
    private static void AddDanglingPropertyRemovalRange(
        string json,
        List<(int Start, int EndExclusive)> removalRanges,
        int propertyStart,
        int endExclusive,
        bool removePreviousComma)
    {
        if (propertyStart < 0 || endExclusive <= propertyStart)
        {
            return;
        }

        var removalStart = propertyStart;
        var previousIndex = PreviousSignificantIndex(json, propertyStart);
        if (removePreviousComma && previousIndex >= 0 && json[previousIndex] == ',')
        {
            removalStart = previousIndex;
        }

        removalRanges.Add((removalStart, endExclusive));
    }

    /// <summary>
    /// Index form of PreviousSignificant; -1 means only whitespace precedes.
    /// </summary>
    private static int PreviousSignificantIndex(string text, int index)
    {
        for (var i = index - 1; i >= 0; i--)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Marks the parent's value slot as filled as soon as a nested container opens, so a comma
    /// after that container is read correctly.
    /// </summary>
    private static void MarkContainerValueStarted(Stack<JsonObjectRepairContext> stack)
    {
        if (!stack.TryPeek(out var context))
        {
            return;
        }

        if (context.Kind == '{' && context.State == JsonObjectRepairState.ExpectValue)
        {
            context.State = JsonObjectRepairState.AfterValue;
        }
        else if (context.Kind == '[' && context.State == JsonObjectRepairState.ExpectValueOrEnd)
        {
            context.State = JsonObjectRepairState.AfterValue;
        }
    }

    /// <summary>
    /// The parent was already set to AfterValue when the container opened, so in the usual flow
    /// this leaves the state unchanged.
    /// </summary>
    private static void MarkContainerValueCompleted(Stack<JsonObjectRepairContext> stack)
    {
        if (!stack.TryPeek(out var context))
        {
            return;
        }

        if (context.Kind == '{' && context.State == JsonObjectRepairState.ExpectValue)
        {
            context.State = JsonObjectRepairState.AfterValue;
        }
        else if (context.Kind == '[' && context.State == JsonObjectRepairState.ExpectValueOrEnd)
        {
            context.State = JsonObjectRepairState.AfterValue;
        }
    }

    /// <summary>
    /// Same transition for scalars; it has no effect while the parent is expecting a key or a
    /// colon.
    /// </summary>
    private static void MarkScalarValue(Stack<JsonObjectRepairContext> stack)
    {
        if (!stack.TryPeek(out var context))
        {
            return;
        }

        if (context.Kind == '{' && context.State == JsonObjectRepairState.ExpectValue)
        {
            context.State = JsonObjectRepairState.AfterValue;
        }
        else if (context.Kind == '[' && context.State == JsonObjectRepairState.ExpectValueOrEnd)
        {
            context.State = JsonObjectRepairState.AfterValue;
        }
    }

    /// <summary>
    /// Deletes closers that do not match the innermost open container, outside strings. Example:
    /// {"a":1]} becomes {"a":1}, and [1} becomes [1, which is closed later.
    /// </summary>
    private static (string Json, IReadOnlyList<string> RepairActions) RemoveUnmatchedClosingContainers(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return (json, Array.Empty<string>());
        }

        var builder = new StringBuilder(json.Length);
        var stack = new Stack<char>();
        var actions = new List<string>();
        var inString = false;
        var escaped = false;
        var removedBracket = false;
        var removedBrace = false;

        foreach (var current in json)
        {
            if (inString)
            {
                builder.Append(current);
                if (escaped)
                {
                    escaped = false;
                }
                else if (current == '\\')
                {
                    escaped = true;
                }
                else if (current == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (current == '"')
            {
                builder.Append(current);
                inString = true;
                continue;
            }

            if (current == '[' || current == '{')
            {
                stack.Push(current);
                builder.Append(current);
                continue;
            }

            if (current == ']' || current == '}')
            {
                var expected = current == '}' ? '{' : '[';
                if (stack.Count == 0 || stack.Peek() != expected)
                {
                    if (current == ']')
                    {
                        removedBracket = true;
                    }
                    else
                    {
                        removedBrace = true;
                    }

                    continue;
                }

                stack.Pop();
                builder.Append(current);
                continue;
            }

            builder.Append(current);
        }

        if (removedBracket)
        {
            actions.Add("RemovedUnmatchedClosingBracket");
        }

        if (removedBrace)
        {
            actions.Add("RemovedUnmatchedClosingBrace");
        }

        // The original instance comes back when nothing was removed, which lets callers compare
        // with ordinal equality.
        return actions.Count > 0 ? (builder.ToString(), actions) : (json, actions);
    }

    /// <summary>
    /// Cuts a property that ends at a colon, then closes any open string and containers.
    /// </summary>
    private static RepairResult RepairClearlyTruncatedJson(string json, bool wasTruncated)
    {
        var candidate = DropClearlyIncompleteTrailingProperty(json);
        var actions = new List<string>();
        if (!string.Equals(candidate, json, StringComparison.Ordinal))
        {
            actions.Add("Dropped clearly incomplete trailing property.");
        }

        var containerBalance = BalanceOpenJsonContainers(candidate);
        actions.AddRange(containerBalance.RepairActions);
        return new RepairResult(
            containerBalance.Json,
            actions,
            HadUnescapedControlCharsRepaired: false,
            WasTruncated: wasTruncated,
            OpenContainerDetected: containerBalance.OpenContainerDetected,
            BalancedContainers: containerBalance.BalancedContainers);
    }

    /// <summary>
    /// Acts only when the text ends with a colon or with ,". Example: {"a":1,"b": is cut at the
    /// last comma to {"a":1.
    /// </summary>
    private static string DropClearlyIncompleteTrailingProperty(string json)
    {
        var trimmed = json.TrimEnd();
        if (!trimmed.EndsWith(':') && !trimmed.EndsWith(",\"", StringComparison.Ordinal))
        {
            return json;
        }

        var lastComma = FindLastCommaOutsideString(trimmed);
        return lastComma > 0 ? trimmed[..lastComma] : json;
    }

    /// <summary>
    /// Scans back from the end, toggling string state at quotes; returns -1 when no comma lies
    /// outside those quotes.
    /// </summary>
    private static int FindLastCommaOutsideString(string json)
    {
        var inString = false;
        var escaped = false;
        for (var i = json.Length - 1; i >= 0; i--)
        {
            var c = json[i];
            if (c == '"' && !escaped)
            {
                inString = !inString;
                continue;
            }

            if (c == '\\' && !escaped)
            {
                escaped = true;
                continue;
            }

            escaped = false;
            if (!inString && c == ',')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Appends missing closers in reverse order, innermost first. Example: {"a":[1,2 becomes
    /// {"a":[1,2]}, and {"t":"Hel becomes {"t":"Hel"}.
    /// </summary>
    private static ContainerBalanceResult BalanceOpenJsonContainers(string json)
    {
        var builder = new StringBuilder(json.Length + 8);
        var stack = new Stack<char>();
        var actions = new List<string>();
        var balancedKinds = new List<string>();
        var inString = false;
        var escaped = false;
        var changed = false;
        var unrecoverable = false;

        foreach (var c in json)
        {
            builder.Append(c);

            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
                continue;
            }

            if (c == '{' || c == '[')
            {
                stack.Push(c);
                // Set at every opener, so OpenContainerDetected is true whenever any container was
                // seen, not only an unclosed one.
                changed = true;
                continue;
            }

            if (c == '}' || c == ']')
            {
                var expected = c == '}' ? '{' : '[';
                if (stack.Count == 0 || stack.Peek() != expected)
                {
                    actions.Add("UnrecoverableOpenContainer");
                    unrecoverable = true;
                    // A mismatched closer stops the scan, and the original text is returned with
                    // only this action.
                    break;
                }

                stack.Pop();
            }
        }

        if (unrecoverable)
        {
            return new ContainerBalanceResult(json, actions, changed, balancedKinds);
        }

        // A pending escape gets a backslash first, so the appended quote closes the string instead
        // of being escaped.
        if (inString)
        {
            if (escaped)
            {
                builder.Append('\\');
            }

            builder.Append('"');
            actions.Add("ClosedOpenJsonStringAtEndOfData");
            changed = true;
        }

        // Popping the stack emits closers innermost first; each is also listed in
        // BalancedContainers.
        while (stack.Count > 0)
        {
            var opener = stack.Pop();
            builder.Append(GetCloser(opener));
            var kind = opener == '{' ? "BalancedOpenJsonObject" : "BalancedOpenJsonArray";
            actions.Add(kind);
            balancedKinds.Add(kind);
            changed = true;
        }

        return new ContainerBalanceResult(actions.Count > 0 ? builder.ToString() : json, actions, changed, balancedKinds);
    }

    private static char GetCloser(char opener)
    {
        return opener == '{' ? '}' : ']';
    }

    /// <summary>
    /// Sets the failure fields, keeps any FinalParseError already set, and adds the technical error
    /// to ParseErrors, where it can appear next to an earlier copy of the same message.
    /// </summary>
    private static void MarkFailure<T>(AiOutputIngestionResult<T> result, string failureKind, string? technicalError)
    {
        result.Success = false;
        result.SafeUserMessage = FriendlyParseFailureMessage;
        result.TechnicalError = ToSafeErrorMessage(technicalError ?? "Structured JSON could not be parsed.");
        result.OutputIngestionFailureKind = failureKind;
        result.FinalParseError ??= result.TechnicalError;
        AddParseError(result, result.TechnicalError);
    }

    /// <summary>
    /// Blank errors are skipped; the others are flattened and shortened before being stored.
    /// </summary>
    private static void AddParseError<T>(AiOutputIngestionResult<T> result, string? error)
    {
        if (!string.IsNullOrWhiteSpace(error))
        {
            result.ParseErrors.Add(ToSafeErrorMessage(error));
        }
    }

    /// <summary>
    /// Turns CR and LF into spaces and caps the length at 240: a 300-char message becomes 237 chars
    /// plus "...".
    /// </summary>
    private static string ToSafeErrorMessage(string message)
    {
        var normalized = message.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
        return normalized.Length <= 240 ? normalized : normalized[..237] + "...";
    }

    /// <summary>
    /// Extraction output; Json is empty when no object was found.
    /// </summary>
    private sealed record ExtractionResult(
        string Json,
        bool WasMarkdownFenced,
        bool HadCommentaryStripped,
        bool WasTruncated,
        bool TrailingTextAfterJsonDetected,
        bool TrailingTextAfterJsonTrimmed,
        IReadOnlyList<string> RepairActions);

    /// <summary>
    /// Output of RepairJsonSyntax; WasTruncated combines the extraction flag with the truncation
    /// step's flag.
    /// </summary>
    private sealed record RepairResult(
        string Json,
        IReadOnlyList<string> RepairActions,
        bool HadUnescapedControlCharsRepaired,
        bool WasTruncated,
        bool OpenContainerDetected,
        IReadOnlyList<string> BalancedContainers);

    /// <summary>
    /// OpenContainerDetected is filled from the balancer's changed flag.
    /// </summary>
    private sealed record ContainerBalanceResult(
        string Json,
        IReadOnlyList<string> RepairActions,
        bool OpenContainerDetected,
        IReadOnlyList<string> BalancedContainers);

    /// <summary>
    /// Result of InspectJsonContainerShape; an open string or a pending escape counts as an open
    /// container.
    /// </summary>
    private sealed record JsonContainerShape(
        bool HasOpenContainer,
        bool HasUnmatchedCloser);

    /// <summary>
    /// A class rather than a struct, so changing State on an instance taken from TryPeek updates
    /// the entry held in the stack.
    /// </summary>
    private sealed class JsonObjectRepairContext
    {
        public JsonObjectRepairContext(char kind, JsonObjectRepairState state)
        {
            Kind = kind;
            State = state;
        }

        public char Kind { get; }

        public JsonObjectRepairState State { get; set; }

        /// <summary>
        /// -1 means no pending key; otherwise this is the index of the key's opening quote.
        /// </summary>
        public int PropertyStartIndex { get; set; } = -1;
    }

    /// <summary>
    /// Objects move through ExpectPropertyOrEnd, ExpectColon, ExpectValue and AfterValue; arrays
    /// use ExpectValueOrEnd and AfterValue.
    /// </summary>
    private enum JsonObjectRepairState
    {
        ExpectPropertyOrEnd,
        ExpectColon,
        ExpectValue,
        ExpectValueOrEnd,
        AfterValue,
    }

    /// <summary>
    /// States for TryDetectInvalidTextAfterJsonValue; the three After states are where a new value
    /// start counts as invalid text.
    /// </summary>
    private enum JsonScanState
    {
        ExpectRootValue,
        AfterRootValue,
        ExpectObjectPropertyOrEnd,
        ExpectObjectColon,
        ExpectObjectValue,
        AfterObjectValue,
        ExpectArrayValueOrEnd,
        AfterArrayValue,
    }

    /// <summary>
    /// Reads a List&lt;string&gt; from almost any token: null gives null, a string gives one
    /// trimmed item or an empty list, other values give one text item. Example: [1, true, null, " a
    /// "] gives ["1","true","a"].
    /// </summary>
    private sealed class StringListJsonConverter : JsonConverter<List<string>>
    {
        public override List<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                var text = reader.GetString();
                return string.IsNullOrWhiteSpace(text)
                    ? new List<string>()
                    : [text.Trim()];
            }

            // Covers numbers and booleans too, not only objects, since ReadScalarOrRawJson formats
            // those directly.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                // AI JSON sometimes encodes a scalar list item as an object, number,
                // boolean, or object/array fragment. Preserve the item as compact JSON
                // instead of turning the whole structured output into a hard failure.
                var scalar = ReadScalarOrRawJson(ref reader);
                return string.IsNullOrWhiteSpace(scalar) ? new List<string>() : [scalar.Trim()];
            }

            var result = new List<string>();
            // Nested objects inside the array are consumed by JsonDocument.ParseValue, which
            // leaves the reader at their end token so the next Read continues in the array.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return result;
                }

                if (reader.TokenType == JsonTokenType.Null)
                {
                    continue;
                }

                var text = reader.TokenType == JsonTokenType.String
                    ? reader.GetString()
                    : ReadScalarOrRawJson(ref reader);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result.Add(text.Trim());
                }
            }

            // Thrown when the data ends before the array closes; TryDeserializeAiJsonNoThrow
            // catches it as a JsonException.
            throw new JsonException("Unterminated string list array.");
        }

        /// <summary>
        /// Always writes an array of strings, which is what a normalizer's reserialized tree needs.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var item in value)
            {
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Integers that fit in long keep their integer form; other numbers use GetDouble with the
        /// invariant culture; objects and arrays fall through to their raw JSON text.
        /// </summary>
        private static string ReadScalarOrRawJson(ref Utf8JsonReader reader)
        {
            return reader.TokenType switch
            {
                JsonTokenType.True => "true",
                JsonTokenType.False => "false",
                JsonTokenType.Number when reader.TryGetInt64(out var longValue) => longValue.ToString(CultureInfo.InvariantCulture),
                JsonTokenType.Number => reader.GetDouble().ToString(CultureInfo.InvariantCulture),
                _ => TryReadScalarRawJsonNoThrow(ref reader, out var raw) ? raw : string.Empty,
            };
        }

        /// <summary>
        /// Turns a parse failure into an empty string, which callers drop as a blank item.
        /// </summary>
        private static bool TryReadScalarRawJsonNoThrow(ref Utf8JsonReader reader, out string value)
        {
            value = string.Empty;
            try
            {
                using var document = JsonDocument.ParseValue(ref reader);
                value = document.RootElement.ToString();
                return true;
            }
            catch (Exception ex) when (IsNonFatalIngestionException(ex))
            {
                return false;
            }
            catch (Exception ex) when (!IsFatalException(ex))
            {
                return false;
            }
        }
    }
}
