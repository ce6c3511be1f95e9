/*
 * Routes question-generation requests to a dedicated prompt architecture only when capability,
 * route, subtype and skeleton parameters form one of three exact combinations. BuildPromptSpec
 * re-checks that identity and refuses source-required material when no usable source context
 * exists. It writes routing and count metadata back into request.Parameters, so the request is
 * mutated as a side effect. The prompt is built from shared sections, a subtype contract, an
 * output contract, repair sections and sectioned-output instructions. The validation and renderer
 * IDs in the returned spec are chosen by capability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

/// <summary>
/// Dedicated source-based question generation architecture. Handles
/// regular Questions to Text, the Claim Check subtype, and Question Cards.
/// </summary>
public sealed class QuestionsToTextPromptProfile : IMaterialTaskPromptProfile
{
    public string Id => MaterialPromptProfileIds.QuestionsToText.Value;

    /// <summary>
    /// The resolved capability and subtype are discarded here; BuildPromptSpec resolves them again.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
        => AiPromptArchitectureOptions.EnableQuestionsToTextPromptProfile
           && request.TaskKind is (AiTaskKind.MaterialDraft or AiTaskKind.MaterialDraftGeneration)
           && TryResolveIdentity(request, out _, out _);

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // Resolving again makes BuildPromptSpec safe to call without CanHandle. An unmatched
        // combination throws instead of producing a generic prompt.
        if (!TryResolveIdentity(request, out var capability, out var subtype))
        {
            throw new InvalidOperationException(
                "QuestionsToTextPromptProfile requires an exact canonical capability, parent route, subtype, and skeleton combination.");
        }

        // Only QuestionCards with a subtype other than the source-based one may proceed with zero
        // sources. Every other case throws before any parameters are written.
        var sources = CountUsableSources(context);
        var sourceRequired = RequiresSource(capability, subtype);
        if (sourceRequired && sources == 0)
        {
            throw new InvalidOperationException(
                $"The source-required material '{capability}' cannot be generated without selected source context.");
        }

        // The indexer overwrites existing keys, so earlier values are replaced. RequestedItemCount
        // is stored raw: a count of 0 is recorded as "0" even though the prompt defaults to 5
        // items. The bool's ToString yields "True" or "False".
        request.Parameters["TaskSubtypeId"] = subtype.Value;
        request.Parameters["PromptArchitecturePath"] = "DedicatedQuestionsToTextProfile";
        request.Parameters["QuestionsRequestedItemCount"] = request.RequestedItemCount.ToString(CultureInfo.InvariantCulture);
        request.Parameters["QuestionsSourceRequired"] = sourceRequired.ToString();
        request.Parameters["QuestionsSourceCount"] = sources.ToString(CultureInfo.InvariantCulture);

        // Shared context sections come first, then the subtype contract and output contract, then
        // the repair sections. The sectioned-output instructions with empty placeholders close the
        // prompt.
        var sections = BuildSharedSections(request, context);
        sections.Add(BuildSubtypeContract(capability, subtype, request, context));
        sections.Add(BuildOutputContractSection(capability, context));
        sections.Add(new RepairPromptBuilder().BuildRepairPolicy(context));
        sections.Add(SectionedMaterialOutputContract.RepairRulesSection(request));
        sections.Add(SectionedMaterialOutputContract.PreviousOutputSection(request));
        sections.Add(new PromptSection(
            "SECTIONED OUTPUT",
            SectionedMaterialOutputContract.FormatInstructions(context.OutputParts, includeEmptyPlaceholders: true)));

        // Claim check and question cards get their own validation policy IDs, and question cards
        // get their own renderer ID. All other capabilities share the questions-to-text IDs.
        return SectionedMaterialOutputContract.WithSectionedContracts(new MaterialPromptSpec
        {
            InputContract = new MaterialInputContract
            {
                Id = "questions-source-input-v1",
                Description = "Exact canonical capability, parent route, typed subtype, learner settings, teacher request, and selected source context where required.",
                RequiredInputs = ["canonical capability", "questions-to-text parent route", "typed subtype", "canonical skeleton", "requested item count"],
                OptionalInputs = ["answer length", "evidence option", "hints", "follow-up prompts", "difficulty"],
                AcceptsSourceContext = true,
                AcceptsStudentData = false
            },
            SystemPrompt = "Create one classroom-ready source/question material. Return sectioned plain text only.",
            DeveloperPrompt =
                """
                Use only selected source context and explicit teacher settings. Keep studentPage and solution strictly separated. Never silently switch task format.
                """,
            Sections = sections,
            OutputContract = new MaterialOutputContract
            {
                Id = "questions-source-material-draft-sectioned-v1",
                Description = "Sectioned text with stable numbered questions/claims/cards and aligned answers.",
                RequiredParts = context.OutputParts.RequiredParts,
                OptionalParts = context.OutputParts.OptionalParts,
                RequiresStructuredJson = false
            },
            ParserContract = NoThrowParser(),
            ValidationPolicy = new MaterialValidationPolicy
            {
                Id = capability == MaterialTypeIds.ClaimCheckAgainstSource
                    ? "claim-check-guardrail-policy-v1"
                    : capability == MaterialTypeIds.QuestionCards
                        ? "question-cards-guardrail-policy-v1"
                        : "questions-to-text-guardrail-policy-v1",
                Description = "Dedicated structure/count/leakage validator plus generic Material Draft validation.",
                HardFailureReasons = [
                    "unrecoverable sectioned output", "missing studentPage", "missing required solution",
                    "wrong item count", "unmatched item/solution labels", "answer leakage",
                    "wrong task structure", "invalid claim status"],
                WarningOnlyReasons = ["source answerability heuristic", "minor phrasing weakness", "non-critical evidence weakness"]
            },
            RepairPolicy = new MaterialRepairPolicy
            {
                Id = "questions-source-full-output-repair-v1",
                Description = "A single full-output repair may normalize labels, instructions, section shape, and missing model-produced items; it may not invent source evidence or semantically unanswerable questions.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = false,
                RepairPriorities = ["complete sectioned output", "restore numbered student/solution alignment",
                    "remove answer leakage", "restore requested count without fabricating unsupported source content", "preserve valid items"]
            },
            RendererContract = new MaterialRendererContract
            {
                Id = capability == MaterialTypeIds.QuestionCards
                    ? "question-cards-section-renderer-v1"
                    : "questions-source-material-draft-renderer-v1",
                Description = "Existing material renderer with separated student and teacher parts; question cards use stable Card labels in text sections.",
                ProducedMaterialParts = ["StudentPage", "Solution", "DidacticRemarks", "TeacherNotes", "Vocabulary", "Warnings"]
            },
            DiagnosticsContract = Diagnostics()
        });
    }

    /// <summary>
    /// Needs three conditions before any combination is tested: the capability parameter must
    /// parse, the subtype must resolve through the registry, and the route parameter must equal the
    /// QuestionsToText route exactly (ordinal, case-sensitive). When false is returned, the out
    /// values are unreliable and callers must ignore them.
    /// </summary>
    internal static bool TryResolveIdentity(
        AiTaskRequest request,
        out MaterialTypeId capability,
        out MaterialTaskSubtypeId subtype)
    {
        // Assigns the outs up front so every return path leaves them assigned, as the language
        // requires.
        capability = default!;
        subtype = default!;
        var capabilityText = GetParameter(request, "SourceRegistryMicroWizardId");
        var routeText = GetParameter(request, "WizardId");
        var skeletonText = GetParameter(request, "IntendedSkeletonId");
        if (!MaterialTypeId.TryCreate(capabilityText, out capability)
            || !MaterialTaskSubtypeRegistry.TryResolve(request, out subtype)
            || !string.Equals(routeText, MaterialRouteIds.QuestionsToText.Value, StringComparison.Ordinal))
        {
            return false;
        }

        // The ordinary path accepts any subtype whose value starts with "questions-", not a fixed
        // list. A null skeleton parameter fails the == comparison.
        var ordinary = capability == MaterialTypeIds.QuestionsToText
            && subtype.Value.StartsWith("questions-", StringComparison.Ordinal)
            && skeletonText == MaterialSkeletonIds.QuestionsToText.Value;
        // Claim check is the only combination that requires one exact subtype rather than a
        // prefix.
        var claimCheck = capability == MaterialTypeIds.ClaimCheckAgainstSource
            && subtype == MaterialTaskSubtypeIds.ClaimCheckAgainstSource
            && skeletonText == MaterialSkeletonIds.ClaimCheck.Value;
        // The "question-cards" prefix has no trailing hyphen, so it matches the bare value as well
        // as any longer subtype beginning with it.
        var cards = capability == MaterialTypeIds.QuestionCards
            && subtype.Value.StartsWith("question-cards", StringComparison.Ordinal)
            && skeletonText == MaterialSkeletonIds.QuestionCards.Value;
        return ordinary || claimCheck || cards;
    }

    /// <summary>
    /// Returns a mutable list because BuildPromptSpec appends the subtype-specific and output
    /// sections to it.
    /// </summary>
    private static List<PromptSection> BuildSharedSections(AiTaskRequest request, PromptBuildContext context)
    {
        var sections = new List<PromptSection>
        {
            new AudienceProfilePromptBuilder().BuildAudienceProfile(context),
            new TeacherRequestPromptBuilder().BuildTeacherRequest(context),
            new LanguageContractBuilder().BuildLanguageContract(context),
            new DifferentiationPromptBuilder().BuildDifferentiation(context)
        };
        sections.AddRange(new SourceContextPromptBuilder().BuildSourceContext(context));
        sections.Add(new OutputPartsPromptBuilder().BuildOutputParts(context));
        return sections;
    }

    /// <summary>
    /// Defaults the item count to 5 when RequestedItemCount is zero or below. Claim check is tested
    /// before question cards, and anything else falls through to the generic questions contract.
    /// Each contract ends with the solution sentence chosen from IncludeSolutions.
    /// </summary>
    private static PromptSection BuildSubtypeContract(
        MaterialTypeId capability,
        MaterialTaskSubtypeId subtype,
        AiTaskRequest request,
        PromptBuildContext context)
    {
        var count = request.RequestedItemCount > 0 ? request.RequestedItemCount : 5;
        var solution = context.OutputParts.IncludeSolutions
            ? "Provide exactly one aligned solution entry per item."
            : "Return solution as an empty string.";
        if (capability == MaterialTypeIds.ClaimCheckAgainstSource)
        {
            return new PromptSection("CLAIM CHECK CONTRACT", $"""
                Create exactly {count} numbered claims, all decidable solely from the selected source.
                studentPage item shape: "1. Claim: ..." then "Decision: Supported / Contradicted / Not stated" and "Evidence: ______".
                The three invariant decision IDs are Supported, Contradicted, Not stated. The student page offers categories but never selects one.
                solution item shape: "1. <one decision>" then "Evidence: ..." and "Explanation: ...".
                Avoid opinions, mixed claims, external knowledge, and a single-category set when count permits variety. {solution}
                """);
        }
        if (capability == MaterialTypeIds.QuestionCards)
        {
            return new PromptSection("QUESTION CARDS CONTRACT", $"""
                Create exactly {count} cards. studentPage uses stable labels "Card 1", "Card 2", etc.; each card has exactly one main Question and may include one non-revealing Hint and one Follow-up.
                Keep cards distinct and suitable for partner/group/revision use. Never put answers on cards. solution aligns by Card number and contains an answer or compact expectation horizon only when requested. {solution}
                """);
        }

        // Only the open and short-answer subtypes get specific wording. Any other questions
        // subtype, or a question-cards capability not caught above, is described as general source
        // questions.
        var kind = subtype == MaterialTaskSubtypeIds.QuestionsOpen
            ? "open questions with compact expectation horizons"
            : subtype == MaterialTaskSubtypeIds.QuestionsShortAnswer
                ? "short-answer questions with concise expected answers"
                : "general source questions";
        return new PromptSection("QUESTIONS CONTRACT", $"""
            Create exactly {count} numbered {kind}. Every question must be answerable from the selected source and appropriate for {context.TargetAudienceSummary}.
            studentPage contains a clear instruction and lines "1. ...?", "2. ...?" only—no answer, evidence, option set, or model commentary.
            solution uses the same numbers and gives the expected answer; include concise source evidence only when requested. Avoid semantic duplicates and unrequested yes/no questions. {solution}
            """);
    }

    /// <summary>
    /// The solution sentence is appended directly after the preceding period. Its leading space
    /// keeps the two sentences separated.
    /// </summary>
    private static PromptSection BuildOutputContractSection(MaterialTypeId capability, PromptBuildContext context)
        => new("OUTPUT CONTRACT", $"""
Return sectioned plain text only using the section headings below.

Keep stable labels identical between studentPage and solution. Never place answers, selected claim statuses, evidence solutions, or teacher keys in studentPage.{(context.OutputParts.IncludeSolutions ? " solution is required." : " solution must be omitted.")}
""");

    /// <summary>
    /// Counts a context item as usable only if all three hold. It has one of the three inclusion
    /// decisions. Its full text or its preview is non-blank. Its area name does not contain
    /// "classroom", "sequence" or "lesson", compared case-insensitively. For example, an explicitly
    /// included item with only a preview in area "Documents" counts, but the same item in area
    /// "Lesson plan" does not.
    /// </summary>
    internal static int CountUsableSources(PromptBuildContext context)
        => context.ContextItems.Count(item =>
            item.InclusionDecision is ContextInclusionDecision.ExplicitlyIncluded or ContextInclusionDecision.IncludedAutomatically or ContextInclusionDecision.CategoryAggregate &&
            (!string.IsNullOrWhiteSpace(item.FullSourceText) || !string.IsNullOrWhiteSpace(item.Preview)) &&
            !item.Area.Contains("classroom", StringComparison.OrdinalIgnoreCase) &&
            !item.Area.Contains("sequence", StringComparison.OrdinalIgnoreCase) &&
            !item.Area.Contains("lesson", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True for every capability except QuestionCards; question cards require a source only for the
    /// source-based subtype.
    /// </summary>
    private static bool RequiresSource(MaterialTypeId capability, MaterialTaskSubtypeId subtype)
        => capability != MaterialTypeIds.QuestionCards || subtype == MaterialTaskSubtypeIds.QuestionCardsSourceBased;

    /// <summary>
    /// A new contract is built on each call, so specs do not share one instance.
    /// </summary>
    private static MaterialParserContract NoThrowParser() => new()
    {
        Id = "sectioned-material-text-parser-v1",
        Description = "Parse high-level sections, then run task-specific validation.",
        IngestionBoundary = "SectionedMaterialTextParser",
        NoThrowRequired = true
    };

    /// <summary>
    /// Lists only metadata field names and forbids raw prompt or output in diagnostics.
    /// </summary>
    private static MaterialProfileDiagnosticsContract Diagnostics() => new()
    {
        Id = "questions-source-metadata-safe-diagnostics-v1",
        Description = "Metadata only; no raw source or output.",
        MetadataSafeFields = ["MaterialTypeId", "TaskSubtypeId", "PromptProfileId", "SkeletonId", "SourceRequired", "SourceCount", "RequestedItemCount", "GeneratedItemCount", "SolutionRequested", "GeneratedSolutionCount", "GuardrailOutcome", "RepairAttempted", "RepairOutcome", "LegacyFormatUsed"],
        RawPromptOrOutputAllowed = false
    };

    /// <summary>
    /// Unlike the multiple-choice profile's helper, the value is trimmed, so padded parameter
    /// values still match the exact ordinal comparisons in TryResolveIdentity. Missing or blank
    /// values give null.
    /// </summary>
    internal static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}
