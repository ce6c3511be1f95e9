/*
 * Picks which context bundle item becomes the source text for two prompt styles, sectioned
 * plain-text multiple choice and lean text comprehension, and writes the chosen text into the
 * prompt. For multiple choice, each item gets a source kind, and candidates are ranked by kind
 * priority, then full-text inclusion, then text length. For text comprehension, a primary item ID
 * from the request parameters is tried first, then the best usable item. Its excerpt is sized by a
 * character budget, segmented, wrapped in quotes and followed by a metadata line. Both paths
 * record what happened as string entries in request.Parameters, which is the only state they
 * share. Keyword checks over joined item or request fields classify requests (third-wave families,
 * listening) and items (transcript, teacher-selected) for these decisions.
 */
using System.Globalization;
using System.Text;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// Returns null when no candidate survives. Only items passing IsCompactIncludedContextItem are
    /// considered, and only the "None" kind is dropped, so MetadataOnly candidates stay in but rank
    /// next to last (4). For example, a 500-char ExtractedText item beats a 5000-char AiTranscript
    /// item, because priority 1 sorts before 2 and length only breaks ties.
    /// </summary>
    private static ContextBundleItem? SelectSectionedPlainTextMultipleChoiceSourceItem(ContextBundle contextBundle)
    {
        return contextBundle.Items
            .Where(IsCompactIncludedContextItem)
            .Select(item => new { Item = item, Source = ResolveSectionedPlainTextSourceCandidate(item) })
            .Where(candidate => !string.Equals(candidate.Source.Kind, "None", StringComparison.OrdinalIgnoreCase))
            .OrderBy(candidate => SectionedPlainTextSourcePriority(candidate.Source.Kind))
            .ThenByDescending(candidate => candidate.Item.InclusionDecision is ContextInclusionDecision.SendFullText or ContextInclusionDecision.SummaryAndFullText)
            .ThenByDescending(candidate => candidate.Source.Text.Length)
            .Select(candidate => candidate.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns a kind, the text and a note line that may be empty. MetadataOnly decisions return
    /// before any text is read, so such items never carry text. The kind comes from SourceTextKind
    /// when set, otherwise from inference, and the text comes from FullSourceText before Preview.
    /// </summary>
    private static SectionedPlainTextSourceCandidate ResolveSectionedPlainTextSourceCandidate(ContextBundleItem item)
    {
        if (item.InclusionDecision == ContextInclusionDecision.MetadataOnly)
        {
            return new SectionedPlainTextSourceCandidate("MetadataOnly", string.Empty, string.Empty);
        }

        var sourceKind = FirstNonEmpty(item.SourceTextKind, InferSectionedPlainTextSourceKind(item));
        var text = FirstNonEmpty(item.FullSourceText, item.Preview);
        // A "None" result here is what the multiple-choice selector filters out.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new SectionedPlainTextSourceCandidate("None", string.Empty, string.Empty);
        }

        if (string.Equals(sourceKind, "TeacherReviewedTranscript", StringComparison.OrdinalIgnoreCase))
        {
            return new SectionedPlainTextSourceCandidate(
                "TeacherReviewedTranscript",
                text,
                "Note: This source uses teacher-reviewed transcript text.");
        }

        if (string.Equals(sourceKind, "AiTranscript", StringComparison.OrdinalIgnoreCase))
        {
            return new SectionedPlainTextSourceCandidate(
                "AiTranscript",
                text,
                "Note: This source is an AI-generated transcript from an image/crop and should be teacher-reviewed.");
        }

        if (string.Equals(sourceKind, "MaterialText", StringComparison.OrdinalIgnoreCase))
        {
            return new SectionedPlainTextSourceCandidate("MaterialText", text, string.Empty);
        }

        // Any other kind ends up here as extracted text. That includes an unrecognised
        // SourceTextKind, and an inferred "None" when Preview is blank but FullSourceText has
        // text.
        return new SectionedPlainTextSourceCandidate("ExtractedText", text, string.Empty);
    }

    /// <summary>
    /// Matches keywords in ContentStatus, RoleHint, Reason and DisplayName joined with spaces. The
    /// "teacher-reviewed" check comes first, so a "teacher-reviewed transcript" label is never
    /// downgraded to AiTranscript. Either review flag alone gives AiTranscript even without the
    /// word "transcript", and the word alone without a flag gives ExtractedText.
    /// </summary>
    private static string InferSectionedPlainTextSourceKind(ContextBundleItem item)
    {
        var value = string.Join(" ", item.ContentStatus, item.RoleHint, item.Reason, item.DisplayName);
        if (value.Contains("teacher-reviewed", StringComparison.OrdinalIgnoreCase))
        {
            return "TeacherReviewedTranscript";
        }

        if (value.Contains("transcript", StringComparison.OrdinalIgnoreCase) ||
            item.RequiresTeacherReview ||
            item.IsAiGeneratedTranscript)
        {
            return item.RequiresTeacherReview || item.IsAiGeneratedTranscript
                ? "AiTranscript"
                : "ExtractedText";
        }

        if (value.Contains("GeneratedMaterial", StringComparison.OrdinalIgnoreCase))
        {
            return "MaterialText";
        }

        // With no keyword match, only Preview decides the kind; FullSourceText is not looked at
        // here.
        return string.IsNullOrWhiteSpace(item.Preview) ? "None" : "ExtractedText";
    }

    /// <summary>
    /// Lower numbers sort first. Unknown kinds get 99, so they fall behind every named kind.
    /// </summary>
    private static int SectionedPlainTextSourcePriority(string kind)
    {
        return kind switch
        {
            "TeacherReviewedTranscript" => 0,
            "ExtractedText" => 1,
            "AiTranscript" => 2,
            "MaterialText" => 3,
            "MetadataOnly" => 4,
            _ => 99
        };
    }

    /// <summary>
    /// Writes the multiple-choice source outcome under both the SectionedPlainTextSource* and
    /// PrimarySource* keys. Booleans are stored as "True" or "False", and numbers use invariant
    /// culture, so readers parse them the same way on any locale.
    /// </summary>
    private static void WriteSectionedPlainTextSourceDiagnostics(
        AiTaskRequest request,
        bool included,
        string kind,
        string title,
        int chars,
        bool truncated,
        int budgetTokens)
    {
        request.Parameters["SectionedPlainTextSourceIncluded"] = included.ToString();
        request.Parameters["SectionedPlainTextSourceKind"] = kind;
        request.Parameters["SectionedPlainTextSourceTitle"] = title;
        request.Parameters["SectionedPlainTextSourceChars"] = chars.ToString(CultureInfo.InvariantCulture);
        request.Parameters["SectionedPlainTextSourceTruncated"] = truncated.ToString();
        request.Parameters["SectionedPlainTextSourceBudgetTokens"] = budgetTokens.ToString(CultureInfo.InvariantCulture);
        request.Parameters["PrimarySourceIncluded"] = included.ToString();
        request.Parameters["PrimarySourceTitle"] = title;
        request.Parameters["PrimarySourceChars"] = chars.ToString(CultureInfo.InvariantCulture);
        // The branches are checked in order: an included source wins; else a MetadataOnly kind
        // means it was filtered out; else the request text decides between NoEligibleSource and
        // TeacherDidNotRequestSource. The omitted-reason message below uses the same branches and
        // must stay in step with this one.
        request.Parameters["PrimarySourceSelectionReason"] = included
            ? "SelectedContextItem"
            : string.Equals(kind, "MetadataOnly", StringComparison.OrdinalIgnoreCase)
                ? "FilteredOut"
                : IsSourceBasedMultipleChoiceExpected(request)
                    ? "NoEligibleSource"
                    : "TeacherDidNotRequestSource";
        request.Parameters["PrimarySourceOmittedReason"] = included
            ? string.Empty
            : string.Equals(kind, "MetadataOnly", StringComparison.OrdinalIgnoreCase)
                ? "Selected source was metadata-only and had no usable text."
                : IsSourceBasedMultipleChoiceExpected(request)
                    ? "No eligible source text was available for the source-based Multiple-Choice Test."
                    : "No primary source was required by the teacher request.";
    }

    private static bool IsSourceBasedMultipleChoiceExpected(AiTaskRequest request)
    {
        // Joins the instructions, items text, must-have, Topic and task type parameters and looks
        // for English or German source phrases via ContainsAnySignal.
        var value = string.Join(" ", request.UserInstructions, request.ItemsText, request.MustHave, GetParameter(request, "Topic"), GetParameter(request, "TextComprehensionTaskType"));
        return ContainsAnySignal(value, "source-based", "source based", "from the source", "from the text", "about the text", "Quellen", "Quelle", "Textgrundlage", "aus dem Text", "materialgestuetzt", "materialgestützt");
    }

    private static void AppendTextComprehensionLeanSourceContext(StringBuilder builder, AiTaskRequest request, ContextBundle contextBundle)
    {
        var primarySource = SelectPrimaryTextComprehensionSource(request, contextBundle);
        // Runs before the null check, so third-wave diagnostics are recorded even when no source
        // is found.
        ApplyThirdWaveSourceContextDiagnostics(request, contextBundle, primarySource);

        // On the no-source path none of the segment, token or PrimarySourceContext* parameters
        // below are written. Those keys stay absent or keep earlier values.
        if (primarySource is null)
        {
            builder.AppendLine();
            builder.AppendLine("Source context:");
            builder.AppendLine(IsListeningComprehensionRequest(request)
                ? "- No usable transcript/listening script was available."
                : "- No usable source text was available. Warning to include if source-based work was expected: " + BuildNoSourceWarning(request));
            return;
        }

        var textComprehensionTaskType = FirstNonEmpty(GetParameter(request, "TextComprehensionTaskType"), string.Empty);
        // The budget and the segmentation both use Preview, never FullSourceText.
        var sourceCharBudget = ResolveSourceContextCharBudget(request, contextBundle, primarySource);
        var segmented = SegmentTextComprehensionSource(
            primarySource.Preview ?? string.Empty,
            ShouldIncludeVocabularySegment(request, textComprehensionTaskType),
            ShouldIncludeGrammarSegment(request, textComprehensionTaskType),
            sourceCharBudget,
            IsThirdWaveSourceContextRequest(request));

        builder.AppendLine();
        builder.AppendLine(IsListeningComprehensionRequest(request)
            ? "Transcript/listening script context:"
            : "Source context:");
        builder.AppendLine($"Title: {primarySource.DisplayName}");
        if (segmented.Truncated)
        {
            builder.AppendLine($"Truncation note: source excerpt was shortened with strategy '{segmented.TruncationStrategy}'. Beginning, middle, and end are preserved.");
        }

        // The triple quotes fence the excerpt so the model can tell source text apart from
        // instructions.
        builder.AppendLine("\"\"\"");
        builder.AppendLine(segmented.Text);
        builder.AppendLine("\"\"\"");
        request.Parameters["SourceSegmentsIncluded"] = string.Join(", ", segmented.IncludedSegments);
        request.Parameters["SourceSegmentsExcluded"] = string.Join(", ", segmented.ExcludedSegments);
        request.Parameters["SourceContextTokens"] = EstimateTokens(segmented.Text).ToString(CultureInfo.InvariantCulture);
        request.Parameters["PrimarySourceContextTitle"] = primarySource.DisplayName;
        // Counts the trimmed Preview, which is the same text the budget was sized against.
        request.Parameters["PrimarySourceContextOriginalCharCount"] = (primarySource.Preview?.Trim().Length ?? 0).ToString(CultureInfo.InvariantCulture);
        request.Parameters["PrimarySourceContextIncludedCharCount"] = segmented.Text.Length.ToString(CultureInfo.InvariantCulture);
        request.Parameters["PrimarySourceContextTruncated"] = segmented.Truncated.ToString();
        request.Parameters["PrimarySourceContextTruncationStrategy"] = segmented.TruncationStrategy;
        // Converts the character budget back to tokens at 4 chars per token, with a floor of 1.
        // For example, 8800 chars gives 2200.
        request.Parameters["SourceContextBudgetTokens"] = Math.Max(1, sourceCharBudget / 4).ToString(CultureInfo.InvariantCulture);
        // Holds the same estimate as SourceContextTokens above.
        request.Parameters["SourceContextUsedTokens"] = EstimateTokens(segmented.Text).ToString(CultureInfo.InvariantCulture);

        var metadataLine = BuildTextComprehensionMetadataLine(request, contextBundle, primarySource);
        if (!string.IsNullOrWhiteSpace(metadataLine))
        {
            builder.AppendLine($"Source metadata: {metadataLine}");
        }
    }

    /// <summary>
    /// An explicit ID is matched case-insensitively and honoured only if that item is also usable.
    /// An unknown or unusable ID quietly falls through to ranking, which puts preferred items first
    /// and then the longest Preview.
    /// </summary>
    private static ContextBundleItem? SelectPrimaryTextComprehensionSource(AiTaskRequest request, ContextBundle contextBundle)
    {
        var primaryId = GetParameter(request, "TextComprehensionPrimarySourceContextItemId");
        if (!string.IsNullOrWhiteSpace(primaryId))
        {
            var selected = contextBundle.Items.FirstOrDefault(item =>
                string.Equals(item.ContextItemId, primaryId, StringComparison.OrdinalIgnoreCase) &&
                IsUsableTextComprehensionSourceForPrompt(request, item));
            if (selected is not null)
            {
                return selected;
            }
        }

        return contextBundle.Items
            .Where(item => IsUsableTextComprehensionSourceForPrompt(request, item))
            .OrderByDescending(item => IsPreferredTextComprehensionSourceForPrompt(request, item))
            .ThenByDescending(item => item.Preview?.Length ?? 0)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the labelled values joined with "; ". Empty values are skipped, so if all are empty
    /// it returns "" and the caller writes no metadata line.
    /// </summary>
    private static string BuildTextComprehensionMetadataLine(
        AiTaskRequest request,
        ContextBundle contextBundle,
        ContextBundleItem primarySource)
    {
        var metadata = new List<string>();
        AppendMetadataValue(metadata, "Lesson topic", request.LessonTitle);
        AppendMetadataValue(metadata, "Objective", request.LearningObjective);
        // Level is the first non-empty of performance level, difficulty level and the LearningYear
        // parameter.
        AppendMetadataValue(metadata, "Level", FirstNonEmpty(request.PerformanceLevel, request.DifficultyLevel, GetParameter(request, "LearningYear")));

        // Bring in summarized lesson/class context.
        var lessonSummary = contextBundle.Items
            .Where(item => !string.Equals(item.ContextItemId, primarySource.ContextItemId, StringComparison.OrdinalIgnoreCase))
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .Where(item => item.InclusionDecision == ContextInclusionDecision.Summary
                || item.RoleHint.Contains("lesson", StringComparison.OrdinalIgnoreCase)
                || item.Area.Contains("lesson", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.IsNullOrWhiteSpace(item.Preview))
            .Select(item => Truncate(item.Preview ?? string.Empty, 220).Replace(Environment.NewLine, " ", StringComparison.Ordinal))
            .FirstOrDefault();
        // The context note is the first other included item that is a Summary or carries "lesson"
        // in its role or area. Its preview is passed through Truncate at 220 with newlines
        // flattened, so the metadata stays on one line.
        AppendMetadataValue(metadata, "Context note", lessonSummary);

        return string.Join("; ", metadata);
    }

    private static void AppendMetadataValue(List<string> metadata, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            metadata.Add(label + ": " + value.Trim());
        }
    }

    /// <summary>
    /// Acts as the gate for both selection and diagnostics. It rejects items that are excluded,
    /// metadata-only or have a blank preview, and generated material unless the reason says forced
    /// or selected. It also rejects items whose role fields mention grammar, a vocabulary list or
    /// metadata.
    /// </summary>
    private static bool IsUsableTextComprehensionSourceForPrompt(AiTaskRequest request, ContextBundleItem item)
    {
        if (item.InclusionDecision is ContextInclusionDecision.NotIncluded or ContextInclusionDecision.MetadataOnly
            || string.IsNullOrWhiteSpace(item.Preview))
        {
            return false;
        }

        if (item.ContentStatus.Contains("GeneratedMaterial", StringComparison.OrdinalIgnoreCase)
            && !item.Reason.Contains("forced", StringComparison.OrdinalIgnoreCase)
            && !item.Reason.Contains("selected", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var role = string.Join(" ", item.RoleHint, item.DisplayName, item.Area, item.RubricKey);
        if (role.Contains("grammar", StringComparison.OrdinalIgnoreCase)
            || role.Contains("vocabulary list", StringComparison.OrdinalIgnoreCase)
            || role.Contains("metadata", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Short previews pass only for third-wave requests, and then skip the listening check
        // below. For example, a 60-char item passes in a cause-effect request but fails in a plain
        // reading request.
        if (item.Preview.Trim().Length < 80)
        {
            return IsThirdWaveSourceContextRequest(request);
        }

        // Non-listening requests accept anything that reached this point. Listening requests need
        // transcript or dialogue signals, or a teacher-selected item.
        return !IsListeningComprehensionRequest(request) || IsTranscriptOrDialogueSource(item) || IsTeacherSelectedSource(item);
    }

    /// <summary>
    /// Only used for ordering, never for filtering. Listening requests prefer transcripts or
    /// dialogues; other requests prefer items whose role fields name a source, text, excerpt,
    /// document, dialogue or transcript.
    /// </summary>
    private static bool IsPreferredTextComprehensionSourceForPrompt(AiTaskRequest request, ContextBundleItem item)
    {
        var role = string.Join(" ", item.RoleHint, item.DisplayName, item.Area, item.RubricKey);
        if (IsListeningComprehensionRequest(request))
        {
            return IsTranscriptOrDialogueSource(item);
        }

        return role.Contains("source text", StringComparison.OrdinalIgnoreCase)
            || role.Contains("reading text", StringComparison.OrdinalIgnoreCase)
            || role.Contains("textbook", StringComparison.OrdinalIgnoreCase)
            || role.Contains("source", StringComparison.OrdinalIgnoreCase)
            || role.Contains("excerpt", StringComparison.OrdinalIgnoreCase)
            || role.Contains("document", StringComparison.OrdinalIgnoreCase)
            || role.Contains("dialogue", StringComparison.OrdinalIgnoreCase)
            || role.Contains("transcript", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes nothing unless the request is third-wave. The count and token estimate cover every
    /// usable item, not only the chosen one, and the titles list is capped at the first four.
    /// </summary>
    private static void ApplyThirdWaveSourceContextDiagnostics(
        AiTaskRequest request,
        ContextBundle contextBundle,
        ContextBundleItem? primarySource)
    {
        if (!IsThirdWaveSourceContextRequest(request))
        {
            return;
        }

        var usableSources = contextBundle.Items
            .Where(item => IsUsableTextComprehensionSourceForPrompt(request, item))
            .ToList();
        var family = FirstNonEmpty(
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"));

        request.Parameters["ThirdWaveSourceContextIncluded"] = (primarySource is not null).ToString();
        request.Parameters["ThirdWaveSourceContextItemCount"] = usableSources.Count.ToString(CultureInfo.InvariantCulture);
        request.Parameters["ThirdWaveSourceContextTitles"] = string.Join(", ", usableSources
            .Select(item => item.DisplayName)
            .Take(4));
        request.Parameters["ThirdWaveSourceContextTokenEstimate"] = usableSources
            .Sum(item => EstimateTokens(item.Preview ?? string.Empty))
            .ToString(CultureInfo.InvariantCulture);
        request.Parameters["ThirdWaveSourceContextSelectionReason"] = primarySource is not null
            ? $"Primary source/context selected for {family}."
            : $"No usable source/context text selected for {family}.";
        // These flags are True only when the narrower family check matches and a source was
        // actually chosen.
        request.Parameters["CauseEffectSourceContextIncluded"] = (IsCauseEffectRequest(request) && primarySource is not null).ToString();
        request.Parameters["ThesisEvidenceSourceContextIncluded"] = (IsThesisEvidenceRequest(request) && primarySource is not null).ToString();
    }

    /// <summary>
    /// Starts from the PromptEffectiveTokenLimit parameter or the bundle's MaxTokenBudget.
    /// Third-wave requests take max(1800, round(0.72 × budget)) and others take max(1200,
    /// round(0.55 × budget)). That is capped at max(1200, MaxTokenBudget) and multiplied by 4 to
    /// get characters.
    /// </summary>
    private static int ResolveSourceContextCharBudget(AiTaskRequest request, ContextBundle contextBundle, ContextBundleItem primarySource)
    {
        var effectiveTokenBudget = GetIntParameter(request, "PromptEffectiveTokenLimit") ?? contextBundle.MaxTokenBudget;
        var sourceTokenBudget = Math.Min(
            IsThirdWaveSourceContextRequest(request)
                ? Math.Max(1800, (int)Math.Round(effectiveTokenBudget * 0.72))
                : Math.Max(1200, (int)Math.Round(effectiveTokenBudget * 0.55)),
            Math.Max(1200, contextBundle.MaxTokenBudget));
        var sourceChars = primarySource.Preview?.Trim().Length ?? 0;
        var charBudget = sourceTokenBudget * 4;
        // Raises the budget to at least min(sourceChars, 6800) but never past the source length.
        // For example, a 4000-token non-third-wave request gives 2200 tokens, or 8800 chars; a
        // 3000-char source gives min(max(8800, 3000), 3000) = 3000.
        if (sourceChars > 0)
        {
            charBudget = Math.Min(Math.Max(charBudget, Math.Min(sourceChars, 6800)), sourceChars);
        }

        // The final clamp can push the result above the source length. A 1000-char source still
        // yields 2200, and the upper bound is 26000 for third-wave requests and 14000 otherwise.
        return Math.Clamp(charBudget, 2200, IsThirdWaveSourceContextRequest(request) ? 26000 : 14000);
    }

    /// <summary>
    /// Looks across five parameters, including both task-type fields, for the source-profile,
    /// cause-effect or thesis-evidence families, in hyphenated or spaced spellings.
    /// </summary>
    private static bool IsThirdWaveSourceContextRequest(AiTaskRequest request)
    {
        var family = string.Join(" ", new[]
        {
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType")
        });
        return family.Contains("source-profile", StringComparison.OrdinalIgnoreCase)
            || family.Contains("source profile", StringComparison.OrdinalIgnoreCase)
            || family.Contains("cause-effect-chain", StringComparison.OrdinalIgnoreCase)
            || family.Contains("cause-effect", StringComparison.OrdinalIgnoreCase)
            || family.Contains("thesis-evidence-explanation", StringComparison.OrdinalIgnoreCase)
            || family.Contains("thesis evidence", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks only the skeleton, wizard ID and title, not the task-type fields. A request that is
    /// third-wave only through its task type is therefore false here.
    /// </summary>
    private static bool IsCauseEffectRequest(AiTaskRequest request)
    {
        var family = string.Join(" ", GetParameter(request, "IntendedSkeletonId"), GetParameter(request, "SourceRegistryMicroWizardId"), GetParameter(request, "WizardTitle"));
        return family.Contains("cause-effect", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same three parameters as the cause-effect check, accepting hyphenated or spaced
    /// spellings.
    /// </summary>
    private static bool IsThesisEvidenceRequest(AiTaskRequest request)
    {
        var family = string.Join(" ", GetParameter(request, "IntendedSkeletonId"), GetParameter(request, "SourceRegistryMicroWizardId"), GetParameter(request, "WizardTitle"));
        return family.Contains("thesis-evidence", StringComparison.OrdinalIgnoreCase)
            || family.Contains("thesis evidence", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null Reason is treated as empty. Items sent with full text count as selected whatever
    /// their reason says.
    /// </summary>
    private static bool IsTeacherSelectedSource(ContextBundleItem item)
    {
        var reason = item.Reason ?? string.Empty;
        return reason.Contains("forced", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("selected", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("active", StringComparison.OrdinalIgnoreCase)
            || item.InclusionDecision is ContextInclusionDecision.SendFullText or ContextInclusionDecision.SummaryAndFullText;
    }

    /// <summary>
    /// Keywords in the metadata fields are checked first. Only when none match is the preview text
    /// scanned for speaker cues via DetectSpeakerCues.
    /// </summary>
    private static bool IsTranscriptOrDialogueSource(ContextBundleItem item)
    {
        var value = string.Join(" ", item.RoleHint, item.DisplayName, item.Area, item.RubricKey, item.ContentStatus, item.Reason);
        if (ContainsTranscriptSignal(value))
        {
            return true;
        }

        return LooksLikeDialogue(item.Preview);
    }

    /// <summary>
    /// Uses English and German keywords, listing German terms both with umlauts and in their oe/ae
    /// spellings.
    /// </summary>
    private static bool ContainsTranscriptSignal(string value)
    {
        return value.Contains("TranscriptOrDialogue", StringComparison.OrdinalIgnoreCase)
            || value.Contains("transcript", StringComparison.OrdinalIgnoreCase)
            || value.Contains("dialogue", StringComparison.OrdinalIgnoreCase)
            || value.Contains("dialog", StringComparison.OrdinalIgnoreCase)
            || value.Contains("conversation", StringComparison.OrdinalIgnoreCase)
            || value.Contains("listening", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hoertext", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hörtext", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hoerverstehen", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hörverstehen", StringComparison.OrdinalIgnoreCase)
            || value.Contains("gespraech", StringComparison.OrdinalIgnoreCase)
            || value.Contains("gespräch", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeDialogue(string? preview)
    {
        return DetectSpeakerCues(preview).HasSpeakerCues;
    }
}
