/*
 * Decides whether a material-draft request is a multiple-choice request and, if so, assembles the
 * prompt spec sent to the model. CanHandle builds one text signal from the request's output
 * format, instructions and selected parameters, then matches it against multiple-choice markers.
 * BuildPromptSpec collects prompt sections in a fixed order: task, shared builder sections, source
 * context, format, rules, repair and sectioned-output instructions. It then attaches fixed input,
 * output, parser, validation, repair, renderer and diagnostics contracts. BuildPromptSpec does not
 * call CanHandle itself, so routing is the caller's job.
 */
using System;
using System.Collections.Generic;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class MultipleChoicePromptProfile : IMaterialTaskPromptProfile
{
    public string Id => MaterialPromptProfileIds.MultipleChoice.Value;

    /// <summary>
    /// Returns false unless the feature flag is on and the task kind is a material draft. The
    /// signal is then checked by case-insensitive substring.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
    {
        if (!AiPromptArchitectureOptions.EnableMultipleChoicePromptProfile
            || request.TaskKind is not (AiTaskKind.MaterialDraft or AiTaskKind.MaterialDraftGeneration))
        {
            return false;
        }

        var signal = BuildSignal(request);
        // Test variants are rejected before the positive check because "multiple-choice-test" also
        // contains "multiple-choice" and would otherwise match the accept branch below.
        if (signal.Contains("multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("multiple-choice-test", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any of the three markers anywhere in the signal qualifies, including free-text user
        // instructions. A teacher writing "multiple choice" in the instructions is therefore
        // routed here.
        return signal.Contains("multiple-choice-v0", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("multiple choice", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("multiple-choice", StringComparison.OrdinalIgnoreCase);
    }

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // Both arguments are dereferenced by every section builder below, so null fails fast here
        // instead of inside a builder.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        var languageContractBuilder = new LanguageContractBuilder();
        var sourceContextBuilder = new SourceContextPromptBuilder();

        // List order is prompt order: the task section comes first so the model sees the count and
        // option rules before audience, teacher request, language and differentiation context.
        var sections = new List<PromptSection>
        {
            BuildTaskSection(request),
            new AudienceProfilePromptBuilder().BuildAudienceProfile(context),
            new TeacherRequestPromptBuilder().BuildTeacherRequest(context),
            languageContractBuilder.BuildLanguageContract(context),
            new DifferentiationPromptBuilder().BuildDifferentiation(context)
        };

        // Source context can yield several sections, hence AddRange rather than Add.
        sections.AddRange(sourceContextBuilder.BuildSourceContext(context));

        sections.Add(new OutputPartsPromptBuilder().BuildOutputParts(context));
        sections.Add(GlobalMaterialPromptSections.BuildCompactFocusContractSection(context));
        sections.Add(GlobalMaterialPromptSections.BuildCompactDidacticContractSection(context));
        sections.Add(GlobalMaterialPromptSections.BuildCompactTeacherLanguageSection(context));
        sections.Add(BuildFormatSection(context));
        sections.Add(BuildRulesSection(request, context));
        // The generic repair policy, the repair rules and the previous-output section come after
        // the content rules so a repair pass sees the task contract first.
        sections.Add(new RepairPromptBuilder().BuildRepairPolicy(context));
        sections.Add(SectionedMaterialOutputContract.RepairRulesSection(request));
        sections.Add(SectionedMaterialOutputContract.PreviousOutputSection(request));
        // The sectioned-output instructions go last and include empty placeholders for every part
        // in context.OutputParts.
        sections.Add(new PromptSection(
            "SECTIONED OUTPUT",
            SectionedMaterialOutputContract.FormatInstructions(context.OutputParts, includeEmptyPlaceholders: true)));

        // The assembled spec is passed through WithSectionedContracts before returning, so the
        // contracts set here are not necessarily the final ones.
        return SectionedMaterialOutputContract.WithSectionedContracts(new MaterialPromptSpec
        {
            InputContract = BuildInputContract(),
            SystemPrompt =
                """
                You are NorraVio. Create one classroom-ready Multiple Choice material.
                Return sectioned plain text only using the section headings below.
                """,
            DeveloperPrompt =
                """
                Teacher instructions and explicit app context are the subject-content authority.
                Use only included source context. Never include private student information.
                Do not add hidden subject-specific grammar requirements.
                """,
            Sections = sections,
            OutputContract = BuildOutputContract(context),
            ParserContract = new MaterialParserContract
            {
                Id = "sectioned-material-text-parser-v1",
                Description = "Parse high-level sections, then run task-specific validation.",
                IngestionBoundary = "SectionedMaterialTextParser",
                NoThrowRequired = true
            },
            ValidationPolicy = BuildValidationPolicy(),
            RepairPolicy = new MaterialRepairPolicy
            {
                Id = "multiple-choice-full-output-repair-v1",
                Description = "At most the existing one full-output repair attempt; localized PatchRepair remains disabled by default.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = false,
                RepairPriorities =
                [
                    "missing or malformed required sections",
                    "missing question options or solution mapping",
                    "duplicate options inside one question",
                    "wrong student-task language",
                    "preserve otherwise usable questions"
                ]
            },
            RendererContract = new MaterialRendererContract
            {
                Id = "material-draft-parts-renderer-v1",
                Description = "Existing Material draft mapper renders parsed fields into ordered Material parts.",
                ProducedMaterialParts = ["StudentPage", "Solution", "Focus", "DidacticRemarks", "TeacherNotes"]
            },
            DiagnosticsContract = new MaterialProfileDiagnosticsContract
            {
                Id = "multiple-choice-metadata-safe-diagnostics-v1",
                Description = "Profile/legacy comparison records only IDs, counts, token estimates, and largest-section sizes.",
                MetadataSafeFields = ["profileId", "contractIds", "characterCount", "approximateTokenCount", "largestSectionSizes"],
                RawPromptOrOutputAllowed = false
            }
        });
    }

    /// <summary>
    /// Fills in defaults for missing counts. A RequestedItemCount of zero or below becomes 6
    /// questions. A null SecondaryItemCount, or a value of 1 or less, becomes 4 options. For
    /// example, SecondaryItemCount 1 gives 4 options, 3 gives 3, and RequestedItemCount -2 gives 6
    /// questions.
    /// </summary>
    private static PromptSection BuildTaskSection(AiTaskRequest request)
    {
        var requested = request.RequestedItemCount > 0 ? request.RequestedItemCount : 6;
        var optionCount = request.SecondaryItemCount is > 1 ? request.SecondaryItemCount.Value : 4;
        return new PromptSection(
            "TASK",
            $"""
            Create exactly {requested} numbered multiple-choice questions when the supplied source is sufficient.
            Give every question exactly {optionCount} visible lettered answer options.
            Keep one unambiguously best answer per question and align the solution key by question number.
            """);
    }

    /// <summary>
    /// Chooses one sentence per optional part from the OutputParts flags, so the model is told
    /// explicitly to omit the solution or the didactic remarks when they are switched off.
    /// </summary>
    private static PromptSection BuildFormatSection(PromptBuildContext context)
    {
        var solution = context.OutputParts.IncludeSolutions
            ? "solution contains a numbered answer key with short explanations only when requested."
            : "solution must be omitted.";
        var didactic = context.OutputParts.IncludeDidacticRemarks
            ? "didacticRemarks contains 1-2 concise teacher-facing sentences."
            : "didacticRemarks must be omitted.";
        return new PromptSection(
            "OUTPUT FORMAT",
            $"""
            Return sectioned plain text only using the section headings below.

            {solution}
            {didactic}
            """);
    }

    /// <summary>
    /// A blank or whitespace must-have or must-not-have becomes "None specified."; otherwise the
    /// teacher's text is trimmed and inserted verbatim. The student-facing language comes from the
    /// context.
    /// </summary>
    private static PromptSection BuildRulesSection(AiTaskRequest request, PromptBuildContext context)
    {
        var must = string.IsNullOrWhiteSpace(request.MustHave) ? "None specified." : request.MustHave.Trim();
        var mustNot = string.IsNullOrWhiteSpace(request.MustNotHave) ? "None specified." : request.MustNotHave.Trim();
        return new PromptSection(
            "MULTIPLE CHOICE RULES",
            $"""
            - Student-facing questions, options, and short instruction use {context.StudentTaskLanguage}.
            - Do not expose the answer inside the question stem.
            - Options within one question must be distinct and plausible.
            - Avoid a trivially repetitive answer-letter pattern where possible.
            - Do not replace Multiple Choice with gaps, matching, or open questions.
            - Use source facts only when usable source text is actually included.
            - Teacher must-have: {must}
            - Teacher must-not-have: {mustNot}
            """);
    }

    /// <summary>
    /// Static declaration of the inputs the profile expects. It rejects student data while
    /// accepting teacher-side source context.
    /// </summary>
    private static MaterialInputContract BuildInputContract()
    {
        return new MaterialInputContract
        {
            Id = "multiple-choice-input-v1",
            Description = "Teacher request plus optional included teacher-side source context.",
            RequiredInputs = ["taskKind", "wizard/skeleton identity", "student task language"],
            OptionalInputs = ["teacher instructions", "learning objective", "source context", "audience", "question count", "option count"],
            AcceptsSourceContext = true,
            AcceptsStudentData = false
        };
    }

    /// <summary>
    /// Required and optional parts are copied from the context's output-part selection, so they
    /// match the placeholders emitted in the SECTIONED OUTPUT section.
    /// </summary>
    private static MaterialOutputContract BuildOutputContract(PromptBuildContext context)
    {
        return new MaterialOutputContract
        {
            Id = "multiple-choice-material-draft-sectioned-v1",
            Description = "Sectioned text with questions/options and an aligned answer key.",
            RequiredParts = context.OutputParts.RequiredParts,
            OptionalParts = context.OutputParts.OptionalParts,
            RequiresStructuredJson = false
        };
    }

    /// <summary>
    /// Declarative policy only: it lists which failures are hard and which are warnings. No
    /// checking happens in this class.
    /// </summary>
    private static MaterialValidationPolicy BuildValidationPolicy()
    {
        return new MaterialValidationPolicy
        {
            Id = "multiple-choice-guardrail-policy-v1",
            Description = "Existing MultipleChoice and generic Material guardrails remain authoritative.",
            HardFailureReasons =
            [
                "unrecoverable sectioned output",
                "missing studentPage",
                "missing questions or visible options",
                "missing requested solution mapping",
                "unsafe/private content",
                "model refusal"
            ],
            WarningOnlyReasons =
            [
                "minor answer-letter distribution skew",
                "minor phrasing issue",
                "fewer valid questions only when source is insufficient"
            ]
        };
    }

    /// <summary>
    /// Null entries from GetParameter become empty strings in string.Join. The result can therefore
    /// hold runs of spaces, which does not affect the substring matches in CanHandle.
    /// </summary>
    private static string BuildSignal(AiTaskRequest request)
    {
        return string.Join(" ", [
            request.OutputFormat,
            request.UserInstructions,
            GetParameter(request, "WizardId"),
            GetParameter(request, "LiveWizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "IntendedSkeletonId")
        ]);
    }

    /// <summary>
    /// Returns null for a missing key or a blank value; otherwise the value is returned untrimmed.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
