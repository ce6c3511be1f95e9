/*
 * Builds a prompt specification for inline field, selection and artifact assists that sidesteps
 * the full material protocol. CanHandle accepts a request only when its InlineAssist parameter
 * parses as true. BuildPromptSpec then reads the assist mode and transform flags from the request
 * parameters and chooses the section title, mission and prompts for that mode. It also records its
 * path back into the same parameters. The returned spec asks for plain text instead of JSON and
 * declares a renderer that inserts the result into the active field only.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

/// <summary>
/// Dedicated field/artifact prompt that bypasses the general material protocol.
/// </summary>
public sealed class SparklePromptProfile : IMaterialTaskPromptProfile
{
    public const string ProfileId = "sparkle-operation-profiles-v2";

    public string Id => ProfileId;

    /// <summary>
    /// A missing, unparsable or false InlineAssist value declines the request.
    /// </summary>
    public bool CanHandle(
        AiTaskRequest request,
        PromptBuildContext context) =>
        request.Parameters.TryGetValue("InlineAssist", out var inline) &&
        bool.TryParse(inline, out var enabled) && enabled;

    public MaterialPromptSpec BuildPromptSpec(
        AiTaskRequest request,
        PromptBuildContext context)
    {
        // The mode is parsed ignoring case. A missing or unrecognized AiAssistMode falls back to
        // FieldAssist.
        var mode = request.Parameters.TryGetValue("AiAssistMode", out var rawMode) &&
            Enum.TryParse<AiAssistMode>(rawMode, true, out var parsedMode)
                ? parsedMode
                : AiAssistMode.FieldAssist;
        // Only a value that parses as true marks a field transformation. The flag changes the
        // title and system prompt only for modes other than SelectionAssist and ArtifactTransform.
        var transformation = request.Parameters.TryGetValue(
            "SparkleTransformationRequired", out var rawTransformation) &&
            bool.TryParse(rawTransformation, out var isTransformation) && isTransformation;
        // A present SparkleTransformMode is used verbatim, and "none" is used when the key is
        // absent. The value "evaluate" switches the output contract toward a review instead of
        // replacement text.
        var transformMode = request.Parameters.TryGetValue(
            "SparkleTransformMode", out var rawTransform) ? rawTransform : "none";

        // Example: FieldAssist with SparkleTransformationRequired=true gives "FIELD TRANSFORM
        // CONTRACT". SelectionAssist and ArtifactTransform ignore the transformation flag.
        var sectionTitle = mode switch
        {
            AiAssistMode.SelectionAssist => "SINGLE SPARKLE SELECTION CONTRACT",
            AiAssistMode.ArtifactTransform => "DOUBLE SPARKLE ARTIFACT CONTRACT",
            _ when transformation => "FIELD TRANSFORM CONTRACT",
            _ => "SINGLE SPARKLE FIELD CONTRACT"
        };
        // The user's instructions form the one mandatory section, placed under the mode-specific
        // title.
        var sections = new List<PromptSection>
        {
            new(sectionTitle, request.UserInstructions)
        };
        // Selection edits never receive source material. Other modes get it only when a source
        // summary exists, and it is labelled as lower authority.
        if (mode != AiAssistMode.SelectionAssist && !string.IsNullOrWhiteSpace(context.SourceMaterialSummary))
        {
            sections.Add(new(
                "OPTIONAL SUPPORTING EDUCATIONAL SOURCES — LOWER AUTHORITY",
                context.SourceMaterialSummary));
        }
        // These writes go into the caller's request parameters. They record that this profile
        // built the prompt and that the full material profile was bypassed.
        request.Parameters["PromptArchitecturePath"] = "SparklePromptProfile";
        request.Parameters["SparkleFullMaterialProfileBypassed"] = bool.TrueString;

        var mission = mode switch
        {
            AiAssistMode.SelectionAssist => "One explicit selected span, one micro-edit operation and minimal local metadata.",
            AiAssistMode.ArtifactTransform => "One complete typed text artifact, an explicit transform and relevant teaching context.",
            _ => "One explicit field contract, authoritative teaching context and optional relevant educational sources."
        };
        var systemPrompt = mode switch
        {
            AiAssistMode.SelectionAssist => "Edit only the explicitly selected text. Return only its replacement and never generate surrounding content.",
            AiAssistMode.ArtifactTransform =>
                $"Transform or evaluate exactly one complete typed text artifact using transformMode={transformMode}. Preserve its semantic role and return no wrapper headings.",
            _ when transformation =>
                $"Transform exactly one existing teaching-field value using transformMode={transformMode}. Return only the transformed field value.",
            _ => "Assist with exactly one editable teaching field. Return only the field value, with no page sections or wrapper headings."
        };
        // Unlike the system prompt, the developer prompt has no separate transformation case, so
        // field transforms share the field-assist wording.
        var developerPrompt = mode switch
        {
            AiAssistMode.SelectionAssist => "The selected span is the entire scope. Do not request, infer or reproduce neighboring text or broad Context Manager content.",
            AiAssistMode.ArtifactTransform => "The artifact semantic contract and explicit transform are authoritative. Preserve facts, role, audience and complete input coverage.",
            _ => "The field semantic contract and current teaching-context hierarchy are authoritative. Never switch to a full-material output protocol."
        };

        // Contract ids embed the lowercased mode name; for example, ArtifactTransform gives
        // "artifacttransform-input-v2". RequiredParts becomes "Evaluation" whenever transformMode
        // is "evaluate", whatever the mode. The review description, however, is chosen only for
        // ArtifactTransform.
        return new MaterialPromptSpec
        {
            InputContract = new()
            {
                Id = $"{mode.ToString().ToLowerInvariant()}-input-v2",
                Description = mission,
                RequiredInputs = mode is AiAssistMode.SelectionAssist
                    ? ["selected text", "operation"]
                    : ["semantic contract", "operation or completion intent"],
                OptionalInputs = mode is AiAssistMode.SelectionAssist
                    ? ["target language", "audience or grade"]
                    : ["relevant teaching context", "relevant supporting sources"],
                AcceptsSourceContext = mode is not AiAssistMode.SelectionAssist
            },
            SystemPrompt = systemPrompt,
            DeveloperPrompt = developerPrompt,
            Sections = sections,
            OutputContract = new()
            {
                Id = $"{mode.ToString().ToLowerInvariant()}-output-v2",
                Description = mode is AiAssistMode.ArtifactTransform && transformMode == "evaluate"
                    ? "A separate artifact-aware quality review that does not replace the original."
                    : "Plain text limited to the requested field, selected span or complete artifact.",
                RequiredParts = transformMode == "evaluate" ? ["Evaluation"] : ["Text"],
                RequiresStructuredJson = false
            },
            ParserContract = new()
            {
                Id = "single-sparkle-direct-text-v1",
                Description = "Direct field text with defensive leading-wrapper sanitization.",
                IngestionBoundary = "AiInlineAssistService",
                NoThrowRequired = true
            },
            ValidationPolicy = new()
            {
                Id = "single-sparkle-semantic-validation-v2",
                Description = "Field semantics, perspective, wrapper, context consistency and internal-context isolation."
            },
            RepairPolicy = new()
            {
                Id = "single-sparkle-one-repair-v1",
                Description = "At most one field-specific corrective retry.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = false
            },
            RendererContract = new()
            {
                Id = "single-sparkle-field-insertion-v1",
                Description = "Insert the validated text into the active field only.",
                ProducedMaterialParts = ["FieldValue"]
            },
            DiagnosticsContract = new()
            {
                Id = "single-sparkle-context-fingerprint-v1",
                Description = "Metadata-safe context fingerprint and validation outcomes.",
                MetadataSafeFields =
                [
                    "surface", "field", "role", "perspective", "subject", "grade",
                    "sequenceTitle", "lessonTitle", "materialType", "interfaceLanguage"
                ]
            },
            IncludeDiagnosticLanguageContract = false
        };
    }
}
