/*
 * Turns candidate materials into a budget-limited prompt block for worksheet generation, with one
 * text descriptor per material, plus a stats line and pipe-delimited debug rows.
 * BuildWorksheetMaterialDescriptorPrompt sends each material through
 * CreateWorksheetMaterialContextDescriptor. That method reads the StudentPage, Vocabulary and
 * Solution parts, runs the classification and activity-intent services, and appends an intent for
 * the detected kind. Each descriptor is rendered by FormatWorksheetMaterialDescriptor to estimate
 * its tokens, and its excerpt is shortened in stages against the remaining budget. The solution
 * excerpt goes only to the classifier; the rendered text carries at most a solution reference id.
 */
using System.Linq;
using System.Text;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the joined descriptor prompt and reports its stats, debug rows and final descriptors
    /// through out parameters. The descriptors in includedDescriptors are the same objects trimmed
    /// in the loop, so their excerpts and token estimates are the budgeted values.
    /// </summary>
    private string BuildWorksheetMaterialDescriptorPrompt(
        IReadOnlyList<Material> materials,
        int candidateCount,
        out string stats,
        out string debugRows,
        out IReadOnlyList<WorksheetMaterialContextDescriptor> includedDescriptors)
    {
        // With no materials the prompt and debug rows are empty, but stats still carries the same
        // keys, with zero counts and a budget of 0/limit.
        if (materials.Count == 0)
        {
            stats =
                $"WorksheetContextPackaging: LeanPromptMode=true; Candidates={candidateCount}; Included=0; Truncated=0; MaterialDescriptorTokens=0; EstimatedInputTokens=0; SolutionContentIncluded=false; ContextBudgetUsed=0/{WorksheetMaterialDescriptorBudgetTokens}; UseOnlySelectedMaterial={!UseAllAvailableMaterials && SelectedAvailableMaterial is not null}; PartialMaterialUsageSchema=true; DuplicateAvoidanceRule=true; WorksheetMaterialDescriptorsBuilt=false; WorksheetMaterialDescriptorCount=0; DetectedMaterialKinds=none; DescriptorConfidenceSummary=n/a; SupportMaterialsAvailable=0; ExerciseMaterialsAvailable=0; WorksheetDescriptorPromptTokens=0; ClassificationEvidence=none; TimelineDetectedByMetadataOrStructure=false; ComparisonTableDetectedByMetadataOrStructure=false; MaterialTypeAwarenessVersion=v1.";
            debugRows = string.Empty;
            includedDescriptors = Array.Empty<WorksheetMaterialContextDescriptor>();
            return string.Empty;
        }

        // ToList builds every descriptor once, before any budgeting. The loop below then mutates
        // these instances in place.
        var descriptors = materials
            .Select(CreateWorksheetMaterialContextDescriptor)
            .ToList();
        var resolvedDescriptors = new List<WorksheetMaterialContextDescriptor>();
        var totalMaterialDescriptorTokens = 0;
        var truncatedCount = 0;
        var debugLines = new StringBuilder();

        // Budgeting is cumulative and runs in input order, so earlier materials get the larger
        // excerpts. Each descriptor steps down from the preferred excerpt to the tight one, then
        // the minimum, then none, stopping at the first that fits. Example: with a budget of 1000,
        // 900 already used and a 150-token estimate, the tight excerpt is tried next. Every
        // material is added even when the metadata alone exceeds the remainder, so the total can
        // pass the budget.
        foreach (var descriptor in descriptors)
        {
            // The length is captured before any truncation so the comparison after the stages can
            // tell whether this descriptor was shortened.
            var originalExcerptLength = descriptor.StudentExcerpt.Length;
            descriptor.StudentExcerpt = TruncateForPrompt(descriptor.StudentExcerpt, WorksheetMaterialPreferredExcerptChars);
            // The vocabulary is capped once at 140 characters and is not reduced further by the
            // budget stages.
            descriptor.VocabularyExcerpt = TruncateForPrompt(descriptor.VocabularyExcerpt, 140);
            // The estimate is taken from the fully rendered descriptor, so labels, metadata lines
            // and notes count toward the budget, not just the excerpt.
            descriptor.ApproxTokenEstimate = EstimatePromptTokens(FormatWorksheetMaterialDescriptor(descriptor));

            if (totalMaterialDescriptorTokens + descriptor.ApproxTokenEstimate > WorksheetMaterialDescriptorBudgetTokens)
            {
                descriptor.StudentExcerpt = TruncateForPrompt(descriptor.StudentExcerpt, WorksheetMaterialTightExcerptChars);
                descriptor.ApproxTokenEstimate = EstimatePromptTokens(FormatWorksheetMaterialDescriptor(descriptor));
            }

            if (totalMaterialDescriptorTokens + descriptor.ApproxTokenEstimate > WorksheetMaterialDescriptorBudgetTokens)
            {
                descriptor.StudentExcerpt = TruncateForPrompt(descriptor.StudentExcerpt, WorksheetMaterialMinimumExcerptChars);
                // The note is part of the rendered text, so the estimate below is recomputed after
                // setting it.
                descriptor.Notes = FirstNonEmpty(descriptor.Notes, "Excerpt shortened to fit worksheet prompt budget.");
                descriptor.ApproxTokenEstimate = EstimatePromptTokens(FormatWorksheetMaterialDescriptor(descriptor));
            }

            if (totalMaterialDescriptorTokens + descriptor.ApproxTokenEstimate > WorksheetMaterialDescriptorBudgetTokens)
            {
                // Last resort: the excerpt is dropped entirely, and the formatter then prints "Not
                // available in prompt." in its place.
                descriptor.StudentExcerpt = string.Empty;
                descriptor.Notes = FirstNonEmpty(descriptor.Notes, "Student excerpt omitted to fit worksheet prompt budget.");
                descriptor.ApproxTokenEstimate = EstimatePromptTokens(FormatWorksheetMaterialDescriptor(descriptor));
            }

            // A descriptor counts as truncated only if its student excerpt got shorter. Trimming
            // the vocabulary does not count.
            if (originalExcerptLength > descriptor.StudentExcerpt.Length)
            {
                truncatedCount++;
            }

            resolvedDescriptors.Add(descriptor);
            // The running total adds the final estimate left after whichever stage fit.
            totalMaterialDescriptorTokens += descriptor.ApproxTokenEstimate;

            // One escaped, pipe-separated row per included material. solutionContentIncluded is
            // written as a constant false, and reason falls back from the notes to the warnings
            // summary to a default phrase.
            debugLines.AppendLine(
                $"{EscapeDebugField(descriptor.MaterialId)}|{EscapeDebugField(descriptor.Title)}|{EscapeDebugField(descriptor.MaterialType)}|kind={EscapeDebugField(descriptor.DetectedMaterialKind)}|use={EscapeDebugField(descriptor.WorksheetUseKind)}|studentTask={descriptor.IsStudentTask}|support={descriptor.IsSupportMaterial}|items={descriptor.EstimatedItemCount}|slicing={descriptor.SupportsItemSlicing}|confidence={descriptor.DescriptorConfidence}|evidence={EscapeDebugField(descriptor.ClassificationPrimaryEvidence)}|metadataMatched={descriptor.ClassificationMetadataMatched}|structureMatched={descriptor.ClassificationStructureMatched}|titleMatched={descriptor.ClassificationTitleMatched}|excerptLength={descriptor.StudentExcerpt.Length}|hasSolution={descriptor.HasSolution}|solutionContentIncluded=false|reason={EscapeDebugField(FirstNonEmpty(descriptor.Notes, descriptor.DescriptorWarningsSummary, "Included as compact descriptor"))}");
        }

        // The prompt is assembled only after budgeting, from the final descriptors. Blocks are
        // separated by blank lines, and Trim removes the trailing one.
        var builder = new StringBuilder();
        foreach (var descriptor in resolvedDescriptors)
        {
            builder.AppendLine(FormatWorksheetMaterialDescriptor(descriptor));
            builder.AppendLine();
        }

        var workbookMaterialDescriptorPrompt = builder.ToString().Trim();
        // Kinds are deduplicated case-insensitively. Distinct keeps the first spelling seen, in
        // descriptor order.
        var detectedMaterialKinds = string.Join(
            ", ",
            resolvedDescriptors
                .Select(descriptor => descriptor.DetectedMaterialKind)
                .Where(kind => !string.IsNullOrWhiteSpace(kind))
                .Distinct(StringComparer.OrdinalIgnoreCase));
        // The empty guard keeps Min, Max and Average from throwing on an empty list. Example:
        // confidences 40, 75 and 90 give min=40, max=90 and avg=68, since 205/3 is 68.33.
        // Math.Round uses banker's rounding by default, so 68.5 would also give 68.
        var descriptorConfidenceSummary = resolvedDescriptors.Count == 0
            ? "n/a"
            : $"min={resolvedDescriptors.Min(descriptor => descriptor.DescriptorConfidence)},max={resolvedDescriptors.Max(descriptor => descriptor.DescriptorConfidence)},avg={(int)Math.Round(resolvedDescriptors.Average(descriptor => descriptor.DescriptorConfidence))}";
        var supportMaterialsAvailable = resolvedDescriptors.Count(descriptor => descriptor.IsSupportMaterial);
        // A material flagged as both a student task and support material counts only as support.
        var exerciseMaterialsAvailable = resolvedDescriptors.Count(descriptor => descriptor.IsStudentTask && !descriptor.IsSupportMaterial);
        var classificationEvidence = FormatClassificationEvidence(resolvedDescriptors);
        // A title match alone does not set this flag; it needs a metadata or structure match. The
        // kind comparison is exact and case-sensitive.
        var timelineDetected = resolvedDescriptors.Any(descriptor =>
            descriptor.DetectedMaterialKind == "Timeline" &&
            (descriptor.ClassificationMetadataMatched || descriptor.ClassificationStructureMatched));
        var comparisonDetected = resolvedDescriptors.Any(descriptor =>
            descriptor.DetectedMaterialKind == "ComparisonTable" &&
            (descriptor.ClassificationMetadataMatched || descriptor.ClassificationStructureMatched));

        // EstimatedInputTokens reports only the descriptor tokens, not any other part of the final
        // request.
        stats =
            $"WorksheetContextPackaging: LeanPromptMode=true; Candidates={candidateCount}; Included={resolvedDescriptors.Count}; Truncated={truncatedCount}; MaterialDescriptorTokens={totalMaterialDescriptorTokens}; EstimatedInputTokens~={totalMaterialDescriptorTokens}; SolutionContentIncluded=false; ContextBudgetUsed={totalMaterialDescriptorTokens}/{WorksheetMaterialDescriptorBudgetTokens}; UseOnlySelectedMaterial={!UseAllAvailableMaterials && SelectedAvailableMaterial is not null}; PartialMaterialUsageSchema=true; DuplicateAvoidanceRule=true; WorksheetMaterialDescriptorsBuilt=true; WorksheetMaterialDescriptorCount={resolvedDescriptors.Count}; DetectedMaterialKinds={detectedMaterialKinds}; DescriptorConfidenceSummary={descriptorConfidenceSummary}; SupportMaterialsAvailable={supportMaterialsAvailable}; ExerciseMaterialsAvailable={exerciseMaterialsAvailable}; WorksheetDescriptorPromptTokens={totalMaterialDescriptorTokens}; ClassificationEvidence={classificationEvidence}; TimelineDetectedByMetadataOrStructure={timelineDetected}; ComparisonTableDetectedByMetadataOrStructure={comparisonDetected}; MaterialTypeAwarenessVersion=v1.";

        debugRows = debugLines.ToString().Trim();
        includedDescriptors = resolvedDescriptors;
        return workbookMaterialDescriptorPrompt;
    }

    /// <summary>
    /// Builds one unbudgeted descriptor. For each part kind it takes the first part whose kind
    /// matches case-insensitively and whose content is not blank. Classification fields are copied
    /// as they are.
    /// </summary>
    private WorksheetMaterialContextDescriptor CreateWorksheetMaterialContextDescriptor(Material material)
    {
        var parts = ResolveMaterialParts(material);
        var studentPage = parts.FirstOrDefault(part => string.Equals(part.PartKind, "StudentPage", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(part.Content));
        var vocabulary = parts.FirstOrDefault(part => string.Equals(part.PartKind, "Vocabulary", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(part.Content));
        // HasSolution comes from the resolved reference id, not from whether a Solution part
        // exists.
        var solutionReferenceId = ResolveMaterialSolutionReferenceId(material);
        var studentExcerpt = studentPage?.Content?.Trim() ?? string.Empty;
        var solutionExcerpt = parts.FirstOrDefault(part => string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(part.Content))?.Content?.Trim() ?? string.Empty;
        // A material without a usable StudentPage still gets a descriptor, with this note
        // explaining that it holds metadata only.
        var notes = string.IsNullOrWhiteSpace(studentExcerpt)
            ? "StudentPage unavailable; descriptor contains metadata only."
            : null;
        var type = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material");
        var sourceScope = ResolveMaterialSourceScope(material);
        var vocabularyExcerpt = vocabulary?.Content?.Trim() ?? string.Empty;
        // Only the classifier receives the solution excerpt. No descriptor field stores it.
        var classification = _worksheetMaterialClassificationService.Classify(material, parts, studentExcerpt, solutionExcerpt, vocabularyExcerpt);
        var activityIntents = _materialActivityIntentService.InferActivityIntents(new MaterialActivityIntentInferenceInput
        {
            Title = FirstNonEmpty(material.Title, "Untitled material"),
            MaterialType = material.MaterialType.ToString(),
            StudioMaterialType = type,
            SourceScope = sourceScope,
            FileName = FirstNonEmpty(material.SourcePath, material.SourceUrl),
            StudentExcerpt = studentExcerpt,
            VocabularyExcerpt = vocabularyExcerpt,
            PartKinds = parts.Select(part => part.PartKind).ToList(),
            HasSolution = !string.IsNullOrWhiteSpace(solutionReferenceId)
        }).ToList();
        // The detected-kind intent is appended after the inferred ones. It therefore becomes
        // PrimaryActivityIntent only when the inferred list is empty.
        AddDetectedKindIntent(activityIntents, classification);

        return new WorksheetMaterialContextDescriptor
        {
            MaterialId = material.Id,
            Title = FirstNonEmpty(material.Title, "Untitled material"),
            MaterialType = type,
            DetectedMaterialKind = classification.DetectedMaterialKind,
            SourceRegistryMicroWizardId = classification.SourceRegistryMicroWizardId,
            IntendedSkeletonId = classification.IntendedSkeletonId,
            WorksheetUseKind = classification.WorksheetUseKind,
            StudentTaskKind = classification.StudentTaskKind,
            IsStudentTask = classification.IsStudentTask,
            IsSupportMaterial = classification.IsSupportMaterial,
            IsTeacherSupportOnly = classification.IsTeacherSupportOnly,
            HasFocus = classification.HasFocus,
            EstimatedItemCount = classification.EstimatedItemCount,
            SupportsItemSlicing = classification.SupportsItemSlicing,
            RecommendedSectionRole = classification.RecommendedSectionRole,
            DescriptorConfidence = classification.DescriptorConfidence,
            ClassificationPrimaryEvidence = classification.ClassificationPrimaryEvidence,
            ClassificationMetadataMatched = classification.ClassificationMetadataMatched,
            ClassificationStructureMatched = classification.ClassificationStructureMatched,
            ClassificationTitleMatched = classification.ClassificationTitleMatched,
            DescriptorWarnings = classification.DescriptorWarnings.ToList(),
            DescriptorWarningsSummary = FormatDescriptorWarnings(classification.DescriptorWarnings),
            SourceScope = sourceScope,
            ActivityIntents = activityIntents,
            PrimaryActivityIntent = activityIntents.FirstOrDefault()?.DisplayName ?? string.Empty,
            ActivityIntentsSummary = FormatActivityIntentSummary(activityIntents),
            ActivityIntentReasons = FormatActivityIntentReasons(activityIntents),
            StudentExcerpt = studentExcerpt,
            VocabularyExcerpt = vocabularyExcerpt,
            HasSolution = !string.IsNullOrWhiteSpace(solutionReferenceId),
            SolutionReferenceId = solutionReferenceId,
            Notes = notes
        };
    }

    /// <summary>
    /// The same text is used for token estimation and for the final prompt, so adding or removing a
    /// line here changes how much fits in the budget. Booleans are lowercased, and optional lines
    /// are omitted when their value is blank.
    /// </summary>
    private static string FormatWorksheetMaterialDescriptor(WorksheetMaterialContextDescriptor descriptor)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Material candidate:");
        builder.AppendLine($"Id: {descriptor.MaterialId}");
        builder.AppendLine($"Title: {descriptor.Title}");
        builder.AppendLine($"Type: {descriptor.MaterialType}");
        builder.AppendLine($"Kind: {descriptor.DetectedMaterialKind}");
        if (!string.IsNullOrWhiteSpace(descriptor.SourceRegistryMicroWizardId))
        {
            builder.AppendLine($"SourceRegistryMicroWizardId: {descriptor.SourceRegistryMicroWizardId}");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.IntendedSkeletonId))
        {
            builder.AppendLine($"IntendedSkeletonId: {descriptor.IntendedSkeletonId}");
        }
        builder.AppendLine($"Use: {descriptor.WorksheetUseKind}");
        builder.AppendLine($"StudentTask: {descriptor.IsStudentTask.ToString().ToLowerInvariant()}");
        builder.AppendLine($"SupportMaterial: {descriptor.IsSupportMaterial.ToString().ToLowerInvariant()}");
        builder.AppendLine($"TeacherSupportOnly: {descriptor.IsTeacherSupportOnly.ToString().ToLowerInvariant()}");
        builder.AppendLine($"RecommendedSectionRole: {descriptor.RecommendedSectionRole}");
        // Zero or a negative count is rendered as "unknown" rather than a number.
        builder.AppendLine($"Items: {(descriptor.EstimatedItemCount > 0 ? descriptor.EstimatedItemCount.ToString() : "unknown")}");
        builder.AppendLine($"SlicingSupported: {descriptor.SupportsItemSlicing.ToString().ToLowerInvariant()}");
        builder.AppendLine($"DescriptorConfidence: {descriptor.DescriptorConfidence}");
        if (!string.IsNullOrWhiteSpace(descriptor.SourceScope))
        {
            builder.AppendLine($"Scope: {descriptor.SourceScope}");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.ActivityIntentsSummary))
        {
            builder.AppendLine($"Likely uses: {descriptor.ActivityIntentsSummary}");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.ActivityIntentReasons))
        {
            builder.AppendLine($"Reason: {descriptor.ActivityIntentReasons}");
        }
        builder.AppendLine($"HasSolution: {descriptor.HasSolution.ToString().ToLowerInvariant()}");
        builder.AppendLine($"HasFocus: {descriptor.HasFocus.ToString().ToLowerInvariant()}");
        if (!string.IsNullOrWhiteSpace(descriptor.SolutionReferenceId))
        {
            builder.AppendLine($"SolutionReferenceId: {descriptor.SolutionReferenceId}");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.VocabularyExcerpt))
        {
            builder.AppendLine($"Vocabulary: {descriptor.VocabularyExcerpt}");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.StudentExcerpt))
        {
            builder.AppendLine("StudentExcerpt:");
            builder.AppendLine(descriptor.StudentExcerpt);
        }
        else
        {
            builder.AppendLine("StudentExcerpt: Not available in prompt.");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.Notes))
        {
            builder.AppendLine($"Notes: {descriptor.Notes}");
        }
        if (!string.IsNullOrWhiteSpace(descriptor.DescriptorWarningsSummary))
        {
            builder.AppendLine($"DescriptorWarnings: {descriptor.DescriptorWarningsSummary}");
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Lists up to five display names, highest confidence first, leaving out the "Unknown" intent.
    /// OrderByDescending is stable, so ties keep their input order. Duplicate names are dropped
    /// case-insensitively.
    /// </summary>
    private static string FormatActivityIntentSummary(IReadOnlyList<MaterialActivityIntent> intents)
    {
        var parts = intents
            .Where(intent => intent.IntentId != "Unknown")
            .OrderByDescending(intent => intent.Confidence)
            .Select(intent => intent.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        return parts.Count == 0 ? string.Empty : string.Join(", ", parts);
    }

    /// <summary>
    /// Maps a detected kind to an intent id and adds that intent unless one with the same id
    /// already exists, compared case-insensitively. Every listed kind except GapFill maps to the
    /// same string. Unlisted kinds yield no intent.
    /// </summary>
    private void AddDetectedKindIntent(
        ICollection<MaterialActivityIntent> intents,
        WorksheetMaterialClassification classification)
    {
        var intentId = classification.DetectedMaterialKind switch
        {
            "GapFill" => "FillInTheGap",
            "MultipleChoice" => "MultipleChoice",
            "Matching" => "Matching",
            "TrueFalse" => "TrueFalse",
            "ShortAnswer" => "ShortAnswer",
            "OpenQuestions" => "OpenQuestions",
            "WhoSaysWhat" => "WhoSaysWhat",
            "Sequencing" => "Sequencing",
            "NoteTakingTable" => "NoteTakingTable",
            "Explanation" => "Explanation",
            "NotebookEntry" => "NotebookEntry",
            "BoardPlan" => "BoardPlan",
            "Timeline" => "Timeline",
            "ComparisonTable" => "ComparisonTable",
            "SourceProfile" => "SourceProfile",
            "CauseEffectChain" => "CauseEffectChain",
            "ThesisEvidenceExplanation" => "ThesisEvidenceExplanation",
            "GraduatedHints" => "GraduatedHints",
            "ThreeLevelVersion" => "ThreeLevelVersion",
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(intentId) || intents.Any(intent => string.Equals(
            intent.IntentId,
            intentId,
            StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The added intent takes the descriptor confidence, so it ranks among the inferred intents
        // on the same scale in the summaries.
        intents.Add(new MaterialActivityIntent
        {
            IntentId = intentId,
            DisplayName = _materialActivityIntentService.GetDisplayName(intentId),
            Confidence = classification.DescriptorConfidence,
            Reason = $"detected worksheet material kind {classification.DetectedMaterialKind}"
        });
    }

    /// <summary>
    /// Keeps at most two distinct, non-blank reasons from the highest-confidence intents, skipping
    /// "Unknown", joined with semicolons.
    /// </summary>
    private static string FormatActivityIntentReasons(IReadOnlyList<MaterialActivityIntent> intents)
    {
        var reasons = intents
            .Where(intent => intent.IntentId != "Unknown")
            .OrderByDescending(intent => intent.Confidence)
            .Select(intent => intent.Reason)
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();

        return reasons.Count == 0 ? string.Empty : string.Join("; ", reasons);
    }

    /// <summary>
    /// Blank warnings are skipped, the rest are trimmed, duplicates are removed case-insensitively,
    /// and at most three are kept.
    /// </summary>
    private static string FormatDescriptorWarnings(IReadOnlyList<string> warnings)
    {
        var parts = warnings
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Select(warning => warning.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();

        return parts.Count == 0 ? string.Empty : string.Join("; ", parts);
    }

    /// <summary>
    /// Writes one bullet per intent, as display name plus id in parentheses. Unlike the summaries,
    /// it does no filtering, ordering or deduplication.
    /// </summary>
    private static string FormatRequestedActivityIntents(IReadOnlyList<MaterialActivityIntent> intents)
    {
        return intents.Count == 0
            ? string.Empty
            : string.Join(
                Environment.NewLine,
                intents.Select(intent => $"- {intent.DisplayName} ({intent.IntentId})"));
    }
}
