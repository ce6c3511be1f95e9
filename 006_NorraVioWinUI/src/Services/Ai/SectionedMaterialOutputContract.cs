/*
 * Decides whether a material-draft request should get plain sectioned text instead of JSON,
 * records that choice in the request's parameters, and builds the prompt text that describes the
 * sectioned format. UsesSectionedText gates ApplyToRequest. FormatInstructions assembles the
 * heading list from the requested output parts. RepairInstruction rewrites JSON-oriented repair
 * wording into sectioned wording, and the two section builders feed that text and the previous
 * invalid output into prompts only during a repair attempt. WithSectionedContracts copies a prompt
 * spec but swaps in sectioned output and parser contracts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;

namespace NorraVio.WinUI.Services.Ai;

public static class SectionedMaterialOutputContract
{
    /// <summary>
    /// Value that ApplyToRequest writes to the MaterialModelOutputFormat parameter.
    /// </summary>
    public const string Protocol = "SectionedPlainText";

    /// <summary>
    /// Returns true only for MaterialDraft tasks that are not inline assists and whose wizard,
    /// skeleton and output-mode parameters carry no gap-fill marker.
    /// </summary>
    public static bool UsesSectionedText(AiTaskRequest request)
    {
        // Generation/extension only. Inline transforms intentionally keep
        // their constrained schemas, and gap-fill remains outside this branch.
        if (request.TaskKind != AiTaskKind.MaterialDraft) return false;
        // InlineAssist excludes the request only when it parses as boolean true; a missing or
        // unparsable value such as "yes" leaves the request eligible.
        if (request.Parameters.TryGetValue("InlineAssist", out var inline)
            && bool.TryParse(inline, out var inlineAssist)
            && inlineAssist)
            return false;
        // String.Join treats missing parameters as empty strings, so all three values are searched
        // as one text. For example, WizardId "gap-fill-basic" with no skeleton id becomes
        // "gap-fill-basic  " and is rejected.
        var material = string.Join(" ", Value(request, "WizardId"), Value(request, "IntendedSkeletonId"),
            Value(request, "MaterialOutputMode"));
        // The checks are case-insensitive substring searches, so any id that merely contains
        // GapPlan also opts out.
        return !material.Contains("gap-fill", StringComparison.OrdinalIgnoreCase)
            && !material.Contains("fill-in-the-gap", StringComparison.OrdinalIgnoreCase)
            && !material.Contains("GapPlan", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the sectioned wire format on the request when it qualifies for sectioned text.
    /// </summary>
    public static void ApplyToRequest(AiTaskRequest request)
    {
        // Requests that do not qualify are left untouched, and an existing
        // MaterialModelOutputFormat value is not cleared.
        if (UsesSectionedText(request))
            request.Parameters["MaterialModelOutputFormat"] = Protocol;
    }

    /// <summary>
    /// Builds the model-facing format text as separate blocks. The format rules, Title, Warnings
    /// and the closing rule are always present. Solutions appears only when both the part flag and
    /// allowSolutions are true.
    /// </summary>
    public static string FormatInstructions(AiOutputPartOptions parts,
        bool allowSolutions = true,
        bool structuredDraftOutput = false,
        bool includeEmptyPlaceholders = false)
    {
        var sections = new List<string>
        {
            "Return sectioned plain text only. Do not return JSON or Markdown code fences. " +
            "Ordinary quotation marks and multiline prose need no escaping.",
            "Use the following exact English section headings; section content follows the resolved language contract.",
            "Keep # Title literally as a heading on its own line, with the actual material title on the next line. " +
            "Do not replace # Title or # Student Page with a topic heading or a translated heading.",
            "# Title\nOne short classroom-ready title."
        };
        if (parts.IncludeStudentPage) sections.Add(
            "# Student Page\nThe complete requested material, including every task, item or teacher-facing proposal. " +
            "Keep any answer key in Solutions.");
        if (parts.IncludeSolutions && allowSolutions) sections.Add(
            "# Solutions\nOnly the answer key/model answers. Preserve the student item labels. " +
            "Every numbered question must have a correspondingly numbered answer; do not omit the final answer.");
        if (parts.ShouldProduceDidacticRemarks) sections.Add(
            "# Didactic Remarks\nConcise practical teacher-facing guidance.");
        if (parts.IncludeTeacherNotes) sections.Add(
            "# Teacher Notes\nOnly the requested teacher version or preparation notes.");
        if (parts.IncludeFocus) sections.Add(
            "# Focus Words\nOne relevant focus item per line; preserve the authoritative teacher focus.");
        // Warnings is always listed but marked optional, so the model may leave it out.
        sections.Add("# Warnings\nOptional: only real source limitations, conflicts or uncertainty. " +
                      "Omit this section if there is no real warning.");
        if (structuredDraftOutput) sections.Add(
            "Under # Student Page write the items as a plain draft, one item per line; the application lays out the final material.");
        // The closing rule is always added. With includeEmptyPlaceholders it is prefixed by the
        // "None." placeholder rule for requested but empty sections.
        sections.Add((includeEmptyPlaceholders
                         ? "Keep every requested heading even when it has no content; write None. under an empty section. "
                         : string.Empty) +
                      "Omit every unrequested section. Do not put explanations outside the sections. " +
                      "Keep student and teacher content separate.");
        // Two Environment.NewLine values put one blank line between blocks, while the blocks
        // themselves use \n internally.
        return string.Join(Environment.NewLine + Environment.NewLine, sections);
    }

    /// <summary>
    /// Treats null as empty text, rewrites JSON-return phrasing into sectioned phrasing, then
    /// always appends the fixed preservation rules, so the result is never empty.
    /// </summary>
    public static string RepairInstruction(string? instruction)
    {
        var text = instruction ?? string.Empty;
        // Example: "Return valid JSON only using the same schema." becomes "Return sectioned plain
        // text only using the same headings." The optional trailing period is consumed because the
        // replacement supplies its own.
        text = Regex.Replace(
            text,
            @"(?i)Return\s+(?:the\s+)?(?:valid\s+|full\s+|established\s+|structured\s+|existing\s+)*(?:Material\s+Draft\s+)?JSON(?:\s+only)?(?:\s+using\s+the\s+same\s+schema)?\.?",
            "Return sectioned plain text only using the same headings.");
        // Rewords any "previous JSON" left in other sentences after the first replacement.
        text = Regex.Replace(text, @"(?i)previous JSON", "previous material");
        // Example: "Repair the JSON." becomes "Rewrite the complete sectioned material using the
        // same headings."
        text = Regex.Replace(
            text,
            @"(?i)(?:Rewrite|Repair|Correct)\s+(?:the\s+)?JSON(?:\s+using\s+the\s+same\s+schema)?\.?",
            "Rewrite the complete sectioned material using the same headings.");
        return text + " Preserve valid content, task type, source facts, numbering, language and " +
                     "requested output parts. Return the complete corrected sectioned material, not a " +
                     "patch or JSON. Every numbered student question requires its corresponding numbered " +
                     "solution when solutions are enabled.";
    }

    /// <summary>
    /// Text-comprehension repair instructions take precedence over fill-in-the-gap ones. Outside a
    /// repair attempt the body is empty. During a repair with both keys missing, the body still
    /// contains the fixed rules.
    /// </summary>
    public static PromptSection RepairRulesSection(AiTaskRequest request) => new(
        "REPAIR RULES",
        request.IsRepairAttempt
            ? RepairInstruction(Value(request, "TextComprehensionRepairInstruction")
                                ?? Value(request, "FillInTheGapRepairInstruction"))
            : string.Empty);

    /// <summary>
    /// The body is empty unless a repair attempt supplies PreviousInvalidMaterialOutput.
    /// </summary>
    public static PromptSection PreviousOutputSection(AiTaskRequest request) => new(
        "PREVIOUS PLAIN TEXT (untrusted output to repair)",
        request.IsRepairAttempt ? Value(request, "PreviousInvalidMaterialOutput") ?? string.Empty : string.Empty);

    /// <summary>
    /// Carries every spec member over except the output and parser contracts. Required and optional
    /// parts are kept, and the structured JSON requirement is turned off.
    /// </summary>
    public static MaterialPromptSpec WithSectionedContracts(this MaterialPromptSpec spec) => new()
    {
        InputContract = spec.InputContract,
        SystemPrompt = spec.SystemPrompt,
        DeveloperPrompt = spec.DeveloperPrompt,
        Sections = spec.Sections,
        OutputContract = new Prompting.Profiles.MaterialOutputContract
        {
            Id = "sectioned-material-text-v1",
            Description = "Sectioned model text mapped to existing structured material parts.",
            RequiredParts = spec.OutputContract.RequiredParts,
            OptionalParts = spec.OutputContract.OptionalParts,
            RequiresStructuredJson = false
        },
        ParserContract = new MaterialParserContract
        {
            Id = "sectioned-material-text-parser-v1",
            Description = "No-throw high-level section parsing followed by task-specific validation.",
            IngestionBoundary = "SectionedMaterialTextParser",
            NoThrowRequired = true
        },
        ValidationPolicy = spec.ValidationPolicy,
        RepairPolicy = spec.RepairPolicy,
        RendererContract = spec.RendererContract,
        DiagnosticsContract = spec.DiagnosticsContract,
        IncludeDiagnosticLanguageContract = spec.IncludeDiagnosticLanguageContract
    };

    /// <summary>
    /// Returns null for absent keys, which lets callers chain lookups with ??.
    /// </summary>
    private static string? Value(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) ? value : null;
}
