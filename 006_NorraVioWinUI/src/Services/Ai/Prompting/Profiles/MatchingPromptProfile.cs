/*
 * Builds the prompt specification for matching-pair material and decides whether a request
 * qualifies for it. CanHandle accepts only GenerateMaterial requests whose parameters carry the
 * canonical matching identity, and only while the matching profile option is on. BuildPromptSpec
 * repeats the identity check and throws if it fails, so calling it on an unchecked request raises
 * an error instead of silently continuing. It then writes three diagnostic entries into
 * request.Parameters and assembles an ordered list of prompt sections from shared builders and the
 * local section methods. Finally it wraps those sections with fixed input, output, parser,
 * validation, repair, renderer and diagnostics contracts.
 */
using System.Globalization;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class MatchingPromptProfile : IMaterialTaskPromptProfile
{
    /// <summary>
    /// This id is what the registry reports when more than one profile claims the same request.
    /// </summary>
    public string Id => MaterialPromptProfileIds.Matching.Value;

    /// <summary>
    /// All three conditions must hold, and they are checked in order. The context is only
    /// null-checked here, so the decision rests on the option and the request alone.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        return AiPromptArchitectureOptions.EnableMatchingPromptProfile
            && request.TaskKind == AiTaskKind.GenerateMaterial
            && HasCanonicalMatchingIdentity(request);
    }

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // Guards against callers that skip CanHandle. Only the identity is rechecked here, not the
        // feature option.
        if (!HasCanonicalMatchingIdentity(request))
        {
            throw new InvalidOperationException(
                "MatchingPromptProfile requires canonical matching and matching-v0 identifiers.");
        }

        // The count is recorded as given, including zero. Invariant culture keeps the stored text
        // independent of the current culture; for example, 12 is stored as "12".
        var requestedPairCount = request.RequestedItemCount;
        // These writes change the caller's request and overwrite any earlier values under the same
        // keys. Whatever handles the request after the prompt is built can therefore see them.
        request.Parameters["PromptArchitecturePath"] = "DedicatedMatchingProfile";
        request.Parameters["MatchingRequestedPairCount"] =
            requestedPairCount.ToString(CultureInfo.InvariantCulture);
        request.Parameters["MatchingCanonicalSkeletonId"] = MaterialSkeletonIds.Matching.Value;

        var sourceBuilder = new SourceContextPromptBuilder();
        // The order of this list is the order handed to the spec. Task and learner framing come
        // first, then source context, then the output, quality and repair rules, and the sectioned
        // output format last.
        var sections = new List<PromptSection>
        {
            BuildTaskSection(request),
            new AudienceProfilePromptBuilder().BuildAudienceProfile(context),
            new TeacherRequestPromptBuilder().BuildTeacherRequest(context),
            new LanguageContractBuilder().BuildLanguageContract(context),
            new DifferentiationPromptBuilder().BuildDifferentiation(context)
        };
        // AddRange is used because the source builder returns a sequence of sections rather than a
        // single one.
        sections.AddRange(sourceBuilder.BuildSourceContext(context));
        sections.Add(new OutputPartsPromptBuilder().BuildOutputParts(context));
        sections.Add(BuildMatchingRequirementsSection(request, context));
        sections.Add(BuildOutputContractSection(context));
        sections.Add(BuildQualityRulesSection(request, context));
        sections.Add(new RepairPromptBuilder().BuildRepairPolicy(context));
        sections.Add(SectionedMaterialOutputContract.RepairRulesSection(request));
        sections.Add(SectionedMaterialOutputContract.PreviousOutputSection(request));
        // The format instructions use the same OutputParts that the output contract below copies,
        // with the structured draft variant switched on.
        sections.Add(new PromptSection("SECTIONED OUTPUT", SectionedMaterialOutputContract.FormatInstructions(context.OutputParts, structuredDraftOutput: true)));

        // The finished spec is passed through WithSectionedContracts, and that call's result is
        // what gets returned.
        return SectionedMaterialOutputContract.WithSectionedContracts(new MaterialPromptSpec
        {
            InputContract = new MaterialInputContract
            {
                Id = "matching-input-v1",
                Description = "Canonical matching identity, teacher request, allowed context, learner settings, and optional pair count.",
                RequiredInputs = ["WizardId=matching", "IntendedSkeletonId=matching-v0", "student task language"],
                OptionalInputs = ["teacher instruction", "topic", "source context", "target group", "difficulty", "pair count", "must-have", "must-not-have"],
                AcceptsSourceContext = true,
                AcceptsStudentData = false
            },
            SystemPrompt = """
You are NorraVio. Create one classroom-ready Matching material.
Return sectioned plain text only.
""",
            DeveloperPrompt = """
The canonical generator is matching and the required skeleton is matching-v0.
Use only included context and explicit teacher instructions. Never expose the solution in studentPage.
""",
            Sections = sections,
            OutputContract = new MaterialOutputContract
            {
                Id = "matching-material-draft-sectioned-v1",
                Description = "Sectioned text: Student Page contains two labeled unmatched sides; Solutions contains only label-to-label mappings.",
                RequiredParts = context.OutputParts.RequiredParts,
                OptionalParts = context.OutputParts.OptionalParts,
                RequiresStructuredJson = false
            },
            ParserContract = new MaterialParserContract
            {
                Id = "sectioned-material-text-parser-v1",
                Description = "Parse high-level sections, then run task-specific validation.",
                IngestionBoundary = "SectionedMaterialTextParser",
                NoThrowRequired = true
            },
            ValidationPolicy = new MaterialValidationPolicy
            {
                Id = "matching-guardrail-policy-v1",
                Description = "MatchingOutputQualityGuardrail and the existing generic material guardrail remain authoritative.",
                HardFailureReasons = ["unrecoverable sectioned output", "missing studentPage", "missing matching sides", "wrong task format", "answer leakage", "unsafe/private content"],
                WarningOnlyReasons = ["minor phrasing weakness", "non-critical didactic weakness", "source insufficiency explicitly warned"]
            },
            RepairPolicy = new MaterialRepairPolicy
            {
                Id = "matching-full-output-repair-v1",
                Description = "Existing single generic full-output repair remains active. It must preserve labels and may not invent an ambiguous semantic mapping.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = false,
                RepairPriorities = ["missing/incomplete sectioned output", "missing unmatched sides", "missing or leaked solution mapping", "invalid label mapping", "preserve valid pairs"]
            },
            RendererContract = new MaterialRendererContract
            {
                Id = "matching-v0-material-draft-renderer-v1",
                Description = "Existing Material draft renderer keeps studentPage and solution as separate material parts.",
                ProducedMaterialParts = ["StudentPage", "Solution", "Focus", "DidacticRemarks", "TeacherNotes"]
            },
            DiagnosticsContract = new MaterialProfileDiagnosticsContract
            {
                Id = "matching-metadata-safe-diagnostics-v1",
                Description = "Records identity, profile path, skeleton, requested/generated counts, guardrail and repair outcome without raw teacher/student/source content.",
                MetadataSafeFields = ["MaterialTypeId", "PromptProfileId", "PromptArchitecturePath", "SkeletonId", "RequestedPairCount", "GeneratedLeftCount", "GeneratedRightCount", "GeneratedMatchCount", "GuardrailOutcome", "RepairAttempted", "RepairOutcome", "LegacyFormatUsed"],
                RawPromptOrOutputAllowed = false
            }
        });
    }

    /// <summary>
    /// Reads three parameters through GetParameter, which treats a missing key and a blank value
    /// alike as null. WizardId must parse to the matching material type, and IntendedSkeletonId
    /// must parse to the matching skeleton. SourceRegistryMicroWizardId may be absent, but when
    /// present it must parse and its value must equal the matching type id's value. Example:
    /// WizardId=matching with IntendedSkeletonId=matching-v0 and no source id passes; adding a
    /// source id for a different wizard makes it fail.
    /// </summary>
    internal static bool HasCanonicalMatchingIdentity(AiTaskRequest request)
    {
        var wizardId = GetParameter(request, "WizardId");
        var skeletonId = GetParameter(request, "IntendedSkeletonId");
        var sourceMicroWizardId = GetParameter(request, "SourceRegistryMicroWizardId");

        return MaterialTypeId.TryCreate(wizardId, out var materialTypeId)
            && materialTypeId == MaterialTypeIds.Matching
            && MaterialSkeletonId.TryCreate(skeletonId, out var skeleton)
            && skeleton == MaterialSkeletonIds.Matching
            && (string.IsNullOrWhiteSpace(sourceMicroWizardId)
                || (MaterialMicroWizardId.TryCreate(sourceMicroWizardId, out var microWizard)
                    && microWizard.Value == MaterialTypeIds.Matching.Value));
    }

    private static PromptSection BuildTaskSection(AiTaskRequest request)
    {
        // Any count above zero becomes an exact target; for example, 6 yields "Create exactly 6
        // pairs.". A count of zero or below falls back to the wizard's own count.
        var count = request.RequestedItemCount > 0
            ? $"Create exactly {request.RequestedItemCount} pairs."
            : "Use the existing wizard count; do not invent extra distractors or pairs.";

        return new PromptSection(
            "TASK",
            $"""
Create a matching activity for the selected topic or included source.
{count}
Use terms/definitions, people/actions, concepts/examples, causes/effects, or source-based equivalents only when they fit the request.
""");
    }

    /// <summary>
    /// Blank must-have or must-not-have text becomes "None specified."; otherwise the text is
    /// trimmed before it is inserted. The solution line changes with IncludeSolutions.
    /// </summary>
    private static PromptSection BuildMatchingRequirementsSection(AiTaskRequest request, PromptBuildContext context)
    {
        var mustHave = string.IsNullOrWhiteSpace(request.MustHave) ? "None specified." : request.MustHave.Trim();
        var mustNotHave = string.IsNullOrWhiteSpace(request.MustNotHave) ? "None specified." : request.MustNotHave.Trim();
        var solutionPart = context.OutputParts.IncludeSolutions
            ? "solution contains every mapping and nothing else."
            : "solution must be omitted.";

        // In this $$ raw string, single braces stay as literal text and only double braces are
        // interpolation holes.
        return new PromptSection(
            "MATCHING REQUIREMENTS",
            $$"""
- studentPage uses {{context.StudentTaskLanguage}}; keep the instruction and both sides student-facing.
- Create exactly two clearly headed, unmatched sides: left labels A., B., C. and right labels 1., 2., 3. (extend consistently for the requested count).
- Labels are stable matching identities. solution maps labels (for example A-2, B-1); never rely on accidental list position alone.
- One-to-one is the default: each left label has exactly one right label and each right label is used at most once.
- Use equal left/right counts. Do not add distractors, reusable right entries, or multiple mappings unless an existing explicit request option requires them.
- Do not reveal mappings, arrows, solution codes, or explanatory answer hints in studentPage. Avoid identical-order pair presentation where it makes the answer trivial.
- Keep pairs distinct, accurate, level-appropriate, and not trivially solvable from identical word stems unless that is the stated learning goal.
- {{solutionPart}}
- Teacher must-have: {{mustHave}}
- Teacher must-not-have: {{mustNotHave}}
""");
    }

    private static PromptSection BuildOutputContractSection(PromptBuildContext context)
    {
        // This mirrors the solution rule of the requirements section, so both sections agree on
        // whether a solution appears.
        var solutionPart = context.OutputParts.IncludeSolutions
            ? "solution is a concise label mapping only, e.g. A-2, B-1, C-3."
            : "solution is omitted.";

        return new PromptSection(
            "OUTPUT CONTRACT",
            "Return sectioned plain text only using the section headings below.\r\n" + Environment.NewLine + solutionPart);
    }

    /// <summary>
    /// The text is fixed apart from the matching skeleton id, which is spliced into its first rule.
    /// </summary>
    private static PromptSection BuildQualityRulesSection(AiTaskRequest request, PromptBuildContext context)
    {
        return new PromptSection(
            "QUALITY RULES",
            "- Required skeleton: " + MaterialSkeletonIds.Matching.Value + ".\r\n- Respect subject, learner context, difficulty, and only the already included source context.\r\n- If source/context cannot support the requested count, do not fabricate source claims; use a real warning.\r\n- Do not output Multiple Choice options, gap-fill blanks, open questions, a worksheet layout, or free-text prose instead of the selected matching format.\r\n- The student-facing task and solution mapping must stay separated.\r\n- Return sectioned plain text only.");
    }

    /// <summary>
    /// Returns null for a missing key or for a null, empty or whitespace value; otherwise it
    /// returns the raw value, untrimmed.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
