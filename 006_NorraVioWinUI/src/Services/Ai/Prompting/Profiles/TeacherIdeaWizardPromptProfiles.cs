/*
 * Shares one prompt profile among teacher-ideation wizards and defines two concrete ones, for
 * visual-arts and theatrical interpretation. The abstract base does all the work. Subclasses only
 * supply a wizard id, a profile id, a mode heading, a purpose line and a diversity paragraph.
 * BuildPromptSpec places those into fixed instruction sections and derives every contract id from
 * WizardId. CanHandle picks a request by comparing three wizard-id parameters with the subclass's
 * WizardId, and the spec is returned through WithSectionedContracts.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public abstract class TeacherIdeaWizardPromptProfile : IMaterialTaskPromptProfile
{
    /// <summary>
    /// WizardId is both the matching key for CanHandle and the prefix of every contract id, e.g.
    /// "theatrical-interpretation-input-v1".
    /// </summary>
    protected abstract string WizardId { get; }
    public abstract string Id { get; }
    /// <summary>
    /// ModeTitle becomes a section heading and Purpose opens that section's body. Diversity fills
    /// the MEDIUM-SPECIFIC DIVERSITY section.
    /// </summary>
    protected abstract string ModeTitle { get; }
    protected abstract string Purpose { get; }
    protected abstract string Diversity { get; }

    /// <summary>
    /// Matches CreateText or MaterialDraft requests (the wizard sends MaterialDraft) where one of
    /// three wizard-id parameters equals this
    /// profile's WizardId, ignoring case. Any one of the three keys is enough.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
        => request.TaskKind is (AiTaskKind.CreateText or AiTaskKind.MaterialDraft)
            && (IsWizard(request, "WizardId") || IsWizard(request, "LiveWizardId") || IsWizard(request, "SourceRegistryMicroWizardId"));

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // A non-positive RequestedItemCount falls back to four ideas, where
        // CreativeTaskPromptProfile uses five. A blank teacher-facing language falls back to
        // German.
        var count = request.RequestedItemCount > 0 ? request.RequestedItemCount : 4;
        var language = string.IsNullOrWhiteSpace(context.TeacherFacingLanguage) ? "German" : context.TeacherFacingLanguage;
        // Here the repair rules, previous output and sectioned format instructions come first,
        // before the mode section and shared builders. CreativeTaskPromptProfile appends them
        // last, so section order differs between the profiles.
        return new MaterialPromptSpec
        {
            InputContract = new MaterialInputContract { Id = WizardId + "-input-v1", Description = "Short teacher instruction plus active source and classroom context.", RequiredInputs = new[] { "wizard identity" }, OptionalInputs = new[] { "selected idea/refinement instruction", "source context", "audience", "requested idea count" }, AcceptsSourceContext = true, AcceptsStudentData = false },
            SystemPrompt = "You are NorraVio. Generate classroom-ready, teacher-facing interpretation ideas. Return sectioned plain text only.",
            DeveloperPrompt = "This is a teacher ideation workflow. Keep the current artistic or theatrical medium central and never substitute a routine comprehension worksheet.",
            Sections = new[]
            {
                SectionedMaterialOutputContract.RepairRulesSection(request),
                SectionedMaterialOutputContract.PreviousOutputSection(request),
                new PromptSection("SECTIONED OUTPUT", SectionedMaterialOutputContract.FormatInstructions(context.OutputParts)),
                new PromptSection(ModeTitle, $"{Purpose}\nNormal mode: propose exactly {count} distinct ideas grounded in the included source/context.\nRefinement mode: if the teacher identifies an idea and asks to develop, simplify, challenge, differentiate, extend, or vary it, develop that idea only and preserve its central concept.\nTeacher-facing output language: {language}. The source language does not control the proposal catalogue language.\nA target language may appear only in an explicitly proposed student-production element, example phrase, or requested bilingual component."),
                new AudienceProfilePromptBuilder().BuildAudienceProfile(context),
                new TeacherRequestPromptBuilder().BuildTeacherRequest(context),
                GlobalMaterialPromptSections.BuildCompactContextSection(context, 1800),
                new PromptSection("MEDIUM-SPECIFIC DIVERSITY", Diversity),
                new PromptSection("OUTPUT FORMAT", """
                    Return sectioned plain text only using the section headings below.

                    In normal mode, studentPage contains a numbered catalogue. Every proposal contains title, short task description, interpretation/competence focus, social form, approximate duration, required materials, an optional extension, and any useful target-language production.
                    In refinement mode, studentPage contains one classroom-ready elaboration with clear phases, requested scaffolds or differentiation, and optional assessment guidance only when requested.
                    """),
                new PromptSection("QUALITY RULES", """
                    Address the teacher, not the students, in proposal mode. Keep proposals compact, practical, distinct, and source-grounded.
                    Do not fabricate source details. Do not output a solution key for an idea catalogue.
                    Do not turn this wizard into Multiple Choice, short-answer questions, or generic text comprehension.
                    When refining, do not replace the chosen idea with an unrelated activity.
                    """),
            },
            OutputContract = new MaterialOutputContract { Id = WizardId + "-teacher-ideas-sectioned-v1", Description = "Teacher-facing proposals transported as sectioned text.", RequiredParts = new[] { MaterialOutputPart.StudentPage }, OptionalParts = new[] { MaterialOutputPart.DidacticRemarks, MaterialOutputPart.Warnings }, RequiresStructuredJson = false },
            ParserContract = new MaterialParserContract { Id = "sectioned-material-text-parser-v1", Description = "Parse high-level sections, then run task-specific validation.", IngestionBoundary = "SectionedMaterialTextParser", NoThrowRequired = true },
            ValidationPolicy = new MaterialValidationPolicy { Id = WizardId + "-validation-v1", Description = "Require a teacher-facing proposal catalogue or faithful refinement.", HardFailureReasons = new[] { "unrecoverable sectioned output", "missing proposal content", "routine comprehension worksheet instead of proposals" } },
            RepairPolicy = new MaterialRepairPolicy { Id = WizardId + "-repair-v1", Description = "One full-output repair may restore the teacher-proposal contract.", AllowFullOutputRepair = true, AllowLocalizedPatchRepair = false, RepairPriorities = new[] { "restore teacher-facing proposals", "preserve selected idea", "remove routine quiz structure" } },
            RendererContract = new MaterialRendererContract { Id = WizardId + "-material-parts-v1", Description = "The existing material mapper stores the editable proposal catalogue.", ProducedMaterialParts = new[] { MaterialOutputPart.StudentPage, MaterialOutputPart.DidacticRemarks } },
            DiagnosticsContract = new MaterialProfileDiagnosticsContract { Id = WizardId + "-metadata-safe-diagnostics-v1", Description = "Record only profile IDs and output sizes.", MetadataSafeFields = new[] { "profileId", "requestedIdeaCount", "characterCount" } },
        }.WithSectionedContracts();
    }

    /// <summary>
    /// The value is not trimmed before the case-insensitive comparison, so "
    /// theatrical-interpretation" with a leading space does not match. A missing key makes
    /// TryGetValue fail and returns false.
    /// </summary>
    private bool IsWizard(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && string.Equals(value, WizardId, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Supplies only the five strings, and all behaviour comes from the base class. CanHandle matches
/// the wizard id "visual-arts-interpretation".
/// </summary>
public sealed class VisualArtsInterpretationPromptProfile : TeacherIdeaWizardPromptProfile
{
    protected override string WizardId => "visual-arts-interpretation";
    public override string Id => "visual-arts-interpretation-prompt-profile-v1";
    protected override string ModeTitle => "VISUAL ARTS INTERPRETATION MODE";
    protected override string Purpose => "Create visual-arts and painting interpretation proposals FOR THE TEACHER, not a generic illustration request and not a conventional question worksheet.";
    protected override string Diversity => "Vary approaches such as symbolic painting, colour and mood study, visual character portrait, scene composition, storyboard, collage, historical/modern reinterpretation, poster, triptych, cover design, gallery walk, image-text comparison, or artist statement. Each idea must give a concrete visual task and a source-based interpretive purpose.";
}

/// <summary>
/// Its wizard id differs from the visual-arts one, so the two profiles never both match through the
/// same wizard-id value.
/// </summary>
public sealed class TheatricalInterpretationPromptProfile : TeacherIdeaWizardPromptProfile
{
    protected override string WizardId => "theatrical-interpretation";
    public override string Id => "theatrical-interpretation-prompt-profile-v1";
    protected override string ModeTitle => "THEATRICAL INTERPRETATION MODE";
    protected override string Purpose => "Create theatrical interpretation proposals FOR THE TEACHER, not a routine role-play prompt and not a conventional question worksheet.";
    protected override string Diversity => "Vary approaches such as freeze frame, staged dialogue, inner monologue, courtroom scene, hot seating, improvised interview, chorus, news report, conflict scene, alternate ending, soundscape, tableau sequence, or short performance with reflection. Each idea must specify a playable dramatic situation and a source-based interpretive purpose.";
}
