/*
 * Builds the prompt specification for a summary task created from selected sources under the
 * create-text route. CanHandle requires a feature flag plus a matching identity: the
 * worksheet-draft kind, three exact registry, wizard and skeleton parameter values, and a resolved
 * summary-task subtype. BuildPromptSpec rechecks that identity and requires at least one usable
 * source. It then stamps tracking parameters onto the request and assembles the audience, teacher
 * request, language, source, summary, output and repair sections in that order. The spec is
 * wrapped with sectioned contracts, so the result is handled as headed plain text rather than
 * JSON.
 */
using System.Globalization;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class SummaryTaskPromptProfile : IMaterialTaskPromptProfile
{
    public const string ProfileId = "summary-task-json-prompt-profile-v1";
    public string Id => ProfileId;

    /// <summary>
    /// Both the global option and the identity must hold before this profile claims a request.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context) =>
        AiPromptArchitectureOptions.EnableSummaryPromptContract && HasIdentity(request);

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // A direct call for a request this profile does not own throws instead of producing a
        // fallback spec.
        if (!HasIdentity(request))
            throw new InvalidOperationException("SummaryTaskPromptProfile requires summary-task, create-text, summary-task subtype, and summary-task-v0.");
        // Source counting is shared with the questions-to-text profile. Zero usable sources is an
        // error because the summary and its model solution must be grounded in selected sources.
        var sourceCount = QuestionsToTextPromptProfile.CountUsableSources(context);
        if (sourceCount == 0)
            throw new InvalidOperationException("Summary Task requires selected source context.");
        // These writes change the caller's request. They store the subtype, the prompt path, and
        // the source count as an invariant-culture string, so 3 becomes "3".
        request.Parameters["TaskSubtypeId"] = MaterialTaskSubtypeIds.SummaryTask.Value;
        request.Parameters["PromptArchitecturePath"] = "DedicatedSummaryTaskProfile";
        request.Parameters["QuestionsSourceCount"] = sourceCount.ToString(CultureInfo.InvariantCulture);
        // When no SummaryMode is returned, short-paragraph is used. Any returned value is inserted
        // into the contract text as is, without checking it against the listed modes.
        var summaryMode = QuestionsToTextPromptProfile.GetParameter(request, "SummaryMode") ?? "short-paragraph";
        // Context sections come first, then source material, then the summary and output rules,
        // and last the repair material and format headings.
        var sections = new List<PromptSection>
        {
            new AudienceProfilePromptBuilder().BuildAudienceProfile(context),
            new TeacherRequestPromptBuilder().BuildTeacherRequest(context),
            new LanguageContractBuilder().BuildLanguageContract(context)
        };
        // BuildSourceContext yields a collection of sections, so they are appended in their own
        // order.
        sections.AddRange(new SourceContextPromptBuilder().BuildSourceContext(context));
        // The contract confines the model summary to solution, where no facts beyond the selected
        // source are allowed, and keeps it out of studentPage.
        sections.Add(new("SUMMARY CONTRACT", "Create a student summary task in mode: " + summaryMode + ".\r\nSupported explicit modes: one-sentence, short-paragraph, bullet, guided.\r\nstudentPage contains the task, format/length constraint, and optional guide prompts—never a model summary.\r\nsolution contains a model summary or expectation horizon grounded only in the selected source, with no new facts.\r\nOne-sentence mode uses one sentence; bullet mode uses bullet points; guided mode follows its guide prompts."));
        sections.Add(new("OUTPUT CONTRACT", "Return sectioned plain text only using the section headings below.\r\n\r\nKeep student instructions and model solution strictly separated."));
        sections.Add(new RepairPromptBuilder().BuildRepairPolicy(context));
        sections.Add(SectionedMaterialOutputContract.RepairRulesSection(request));
        sections.Add(SectionedMaterialOutputContract.PreviousOutputSection(request));
        // The format instructions are derived from the context's output parts, so the headings the
        // model is asked for match the required and optional parts.
        sections.Add(new("SECTIONED OUTPUT", SectionedMaterialOutputContract.FormatInstructions(context.OutputParts, true)));
        // A leaked solution or a wrong summary format is a hard failure, while source-faithfulness
        // and minor length drift only warn. Repair may rewrite the whole output but must not add
        // source facts.
        return SectionedMaterialOutputContract.WithSectionedContracts(new MaterialPromptSpec
        {
            InputContract = new() { Id = "summary-task-input-v1", Description = "Canonical summary preset and selected source.", RequiredInputs = ["summary-task", "create-text parent route", "summary-task-v0", "selected source"], OptionalInputs = ["summary mode", "length limit", "guided hints"], AcceptsSourceContext = true },
            SystemPrompt = "Create a source-grounded student summary task. Return sectioned plain text only.",
            DeveloperPrompt = "Do not add facts and do not reveal the model summary in studentPage.",
            Sections = sections,
            OutputContract = new() { Id = "summary-task-material-draft-sectioned-v1", Description = "Sectioned material text mapped to existing material parts.", RequiredParts = context.OutputParts.RequiredParts, OptionalParts = context.OutputParts.OptionalParts, RequiresStructuredJson = false },
            ParserContract = new() { Id = "sectioned-material-text-parser-v1", Description = "Parse high-level sections, then run task-specific validation.", IngestionBoundary = "SectionedMaterialTextParser", NoThrowRequired = true },
            ValidationPolicy = new() { Id = "summary-task-guardrail-policy-v1", Description = "Dedicated format and leakage checks.", HardFailureReasons = ["unrecoverable sectioned output", "missing task", "missing required model solution", "solution leaked into studentPage", "wrong summary format"], WarningOnlyReasons = ["source-faithfulness heuristic", "minor length drift"] },
            RepairPolicy = new() { Id = "summary-task-full-output-repair-v1", Description = "Normalize section headings, separation, and deterministic format only; never invent source facts.", AllowFullOutputRepair = true, AllowLocalizedPatchRepair = false, RepairPriorities = ["complete sectioned output", "remove leaked solution", "restore requested format", "preserve source-grounded content"] },
            RendererContract = new() { Id = "summary-task-v0-material-draft-renderer-v1", Description = "Existing separated student/teacher renderer.", ProducedMaterialParts = ["StudentPage", "Solution", "DidacticRemarks", "TeacherNotes"] },
            DiagnosticsContract = new() { Id = "summary-task-metadata-safe-diagnostics-v1", Description = "No raw source/output logging.", MetadataSafeFields = ["MaterialTypeId", "TaskSubtypeId", "PromptProfileId", "SkeletonId", "SourceCount", "SummaryMode", "GuardrailOutcome", "RepairOutcome"], RawPromptOrOutputAllowed = false }
        });
    }

    /// <summary>
    /// All five conditions must hold. The three parameter comparisons are ordinal, so an id that
    /// differs only in case does not match.
    /// </summary>
    internal static bool HasIdentity(AiTaskRequest request) => request.TaskKind == AiTaskKind.WorksheetDraft &&
        string.Equals(QuestionsToTextPromptProfile.GetParameter(request, "SourceRegistryMicroWizardId"), MaterialTypeIds.SummaryTask.Value, StringComparison.Ordinal) &&
        string.Equals(QuestionsToTextPromptProfile.GetParameter(request, "WizardId"), MaterialRouteIds.CreateText.Value, StringComparison.Ordinal) &&
        string.Equals(QuestionsToTextPromptProfile.GetParameter(request, "IntendedSkeletonId"), MaterialSkeletonIds.SummaryTask.Value, StringComparison.Ordinal) &&
        MaterialTaskSubtypeRegistry.TryResolve(request, out var subtype) && subtype == MaterialTaskSubtypeIds.SummaryTask;
}
