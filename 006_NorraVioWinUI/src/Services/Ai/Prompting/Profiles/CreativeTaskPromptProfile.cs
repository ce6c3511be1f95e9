/*
 * Builds the prompt for the Creative Task wizard, asking the model either for a catalogue of
 * teacher-facing creative task ideas or for a refinement of one chosen idea. CanHandle selects
 * requests by wizard-id parameters or by the generated material type. BuildPromptSpec fills in the
 * idea count and teacher language and places fixed instruction sections around the shared
 * audience, teacher-request and context sections. It then appends the sectioned-output sections
 * and returns the contracts through WithSectionedContracts. GetParameter trims every value it
 * reads, so matching tolerates surrounding whitespace.
 */
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

/// <summary>Teacher-ideation profile for the Creative Task wizard.</summary>
public sealed class CreativeTaskPromptProfile : IMaterialTaskPromptProfile
{
    public string Id => "creative-task-prompt-profile-v1";

    /// <summary>
    /// Matches a CreateText or MaterialDraft request (the wizard sends MaterialDraft) when a
    /// wizard-id key equals "creative-task" or the generated
    /// material type is "Creative learning task", both compared ignoring case and after trimming.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
    {
        // Any other task kind is rejected before any parameter is read.
        if (request.TaskKind is not (AiTaskKind.CreateText or AiTaskKind.MaterialDraft))
            return false;

        // The three wizard-id keys are tried in order and the first match short-circuits. The
        // material-type comparison is reached only when none of them equals "creative-task".
        return IsCreativeTask(request, "WizardId")
            || IsCreativeTask(request, "LiveWizardId")
            || IsCreativeTask(request, "SourceRegistryMicroWizardId")
            || string.Equals(GetParameter(request, "GeneratedMaterialType"), "Creative learning task", StringComparison.OrdinalIgnoreCase);
    }

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // Unlike CanHandle, building throws ArgumentNullException for a null request or context.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // A RequestedItemCount of zero or less falls back to five ideas. For 3 the mode section
        // asks for exactly 3 clearly different ideas. A blank teacher-facing language falls back
        // to German.
        var requested = request.RequestedItemCount > 0 ? request.RequestedItemCount : 5;
        var language = string.IsNullOrWhiteSpace(context.TeacherFacingLanguage) ? "German" : context.TeacherFacingLanguage;
        var sections = new List<PromptSection>
        {
            new("CREATIVE TASK MODE", $"""
                Create creative task proposals FOR THE TEACHER, not a ready-made quiz and not a conventional comprehension-question worksheet.
                Normal mode: propose exactly {requested} clearly different creative task ideas grounded in the included source/context.
                Refinement mode: if the current teacher instruction identifies an idea and asks to develop, simplify, challenge, differentiate, extend, or vary it, develop that selected idea only and preserve its central concept.
                Teacher-facing output language: {language}.
                The source language does not control the language of the proposal catalogue.
                Latin or another target language may appear only inside an explicitly proposed student-production element, example phrase, scaffold, or requested bilingual component.
                """),
            new AudienceProfilePromptBuilder().BuildAudienceProfile(context),
            new TeacherRequestPromptBuilder().BuildTeacherRequest(context),
            GlobalMaterialPromptSections.BuildCompactContextSection(context, 1800),
            new PromptSection("IDEA DIVERSITY", """
                Choose genuinely different approaches suited to source type, subject, and learner level. Vary categories such as perspective change, diary or letter, inner monologue, role play, debate, trial, interview, warning sign, poster, comic or storyboard, freeze frame, news report, podcast, dialogue, alternative continuation, modern transfer, character profile, decision task, visual design with justification, gallery walk, jigsaw, or scenic interpretation.
                Do not merely reword the same question format. Do not default to numbered factual comprehension questions.
                Include target-language production in at least one idea when the teacher requests it.
                """),
            new PromptSection("OUTPUT FORMAT", """
                Return sectioned plain text only using the section headings below.


                In normal mode, studentPage contains a numbered catalogue. Every proposal contains:
                - title
                - short task description
                - goal or competence focus
                - social form
                - approximate duration
                - required materials
                - optional extension
                - possible target-language production, when useful

                In refinement mode, studentPage contains one classroom-ready elaboration of the selected idea with clear phases, requested differentiation or scaffolds, and optional assessment or solution guidance only when requested.
                """),
            new PromptSection("QUALITY RULES", """
                Address the teacher, not the students, in proposal mode.
                Keep proposals compact, practical, distinct, and anchored in the source.
                Do not fabricate details absent from the source.
                Do not output a solution key for an idea catalogue.
                Never turn Creative Task into Multiple Choice, short-answer questions, or a generic text-comprehension worksheet unless the teacher explicitly selects that as the creative concept.
                When refining, do not replace the chosen idea with an unrelated activity.
                """),
        };
        // The repair and previous-output sections are appended on every call, regardless of
        // request.IsRepairAttempt. They are followed by format instructions for the context's
        // requested output parts.
        sections.Add(SectionedMaterialOutputContract.RepairRulesSection(request));
        sections.Add(SectionedMaterialOutputContract.PreviousOutputSection(request));
        sections.Add(new PromptSection("SECTIONED OUTPUT", SectionedMaterialOutputContract.FormatInstructions(context.OutputParts)));

        // The spec is returned through WithSectionedContracts rather than directly.
        return new MaterialPromptSpec
        {
            InputContract = new MaterialInputContract
            {
                Id = "creative-task-input-v1",
                Description = "Short teacher instruction plus active source and classroom context.",
                RequiredInputs = ["creative-task identity"],
                OptionalInputs = ["selected idea/refinement instruction", "source context", "audience", "requested idea count"],
                AcceptsSourceContext = true,
                AcceptsStudentData = false,
            },
            SystemPrompt = "You are NorraVio. Generate creative, source-grounded task ideas for a teacher. Return sectioned plain text only.",
            DeveloperPrompt = "Creative Task is a teacher ideation workflow. Never substitute a routine student question worksheet. Follow the current teacher instruction and included context.",
            Sections = sections,
            OutputContract = new MaterialOutputContract
            {
                Id = "creative-task-teacher-ideas-sectioned-v1",
                Description = "Teacher-facing creative proposals transported as sectioned text.",
                RequiredParts = [MaterialOutputPart.StudentPage],
                OptionalParts = [MaterialOutputPart.DidacticRemarks, MaterialOutputPart.Warnings],
                RequiresStructuredJson = false,
            },
            ParserContract = new MaterialParserContract
            {
                Id = "sectioned-material-text-parser-v1",
                Description = "Parse high-level sections, then run task-specific validation.",
                IngestionBoundary = nameof(SectionedMaterialTextParser),
                NoThrowRequired = true,
            },
            ValidationPolicy = new MaterialValidationPolicy
            {
                Id = "creative-task-validation-v1",
                Description = "Require a teacher-facing idea catalogue or faithful refinement; reject routine question worksheets.",
                HardFailureReasons = ["unrecoverable sectioned output", "missing proposal content", "routine comprehension worksheet instead of creative proposals"],
                WarningOnlyReasons = ["minor metadata omission in one otherwise usable proposal"],
            },
            RepairPolicy = new MaterialRepairPolicy
            {
                Id = "creative-task-repair-v1",
                Description = "One full-output repair may restore the creative teacher-proposal contract.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = false,
                RepairPriorities = ["restore teacher-facing proposals", "preserve selected idea in refinement mode", "remove routine quiz structure"],
            },
            RendererContract = new MaterialRendererContract
            {
                Id = "creative-task-existing-material-parts-v1",
                Description = "The existing material mapper stores the editable teacher proposal catalogue.",
                ProducedMaterialParts = [MaterialOutputPart.StudentPage, MaterialOutputPart.DidacticRemarks],
            },
            DiagnosticsContract = new MaterialProfileDiagnosticsContract
            {
                Id = "creative-task-metadata-safe-diagnostics-v1",
                Description = "Record only profile IDs and output sizes.",
                MetadataSafeFields = ["profileId", "requestedIdeaCount", "characterCount"],
            },
        }.WithSectionedContracts();
    }

    /// <summary>
    /// Compares through GetParameter, so " Creative-Task " with spaces and any casing still
    /// matches. A missing or blank value becomes null and never matches.
    /// </summary>
    private static bool IsCreativeTask(AiTaskRequest request, string key)
        => string.Equals(GetParameter(request, key), "creative-task", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the trimmed value, or null when the key is absent or the value is blank.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}
