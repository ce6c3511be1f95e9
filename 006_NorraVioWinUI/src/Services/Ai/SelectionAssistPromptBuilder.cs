/*
 * Builds the prompt for editing one selected text span. It looks up the transform's spec in
 * SelectionTransformCatalog, decides whether the audience and target-language lines apply, and
 * fills a raw interpolated template with the selection, its field type and optional retry and
 * terminology notes.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed class SelectionAssistPromptBuilder
{
    public string Build(AiSelectionAssistRequest request, bool repairAttempt = false, string? validationReason = null)
    {
        var spec = SelectionTransformCatalog.Get(request.Transform);
        // When the spec uses audience level, Audience wins over GradeLevel; if both are blank the
        // line reads "(not provided)".
        var audience = spec.UsesAudienceLevel
            ? "Audience/grade: " + Value(request.Audience ?? request.GradeLevel)
            : "Audience/grade: not required for this operation";
        var targetLanguage = spec.RequiresTargetLanguage
            ? "Target language: " + Value(request.TargetLanguage)
            : "Preserve the selected text's language.";
        // The leading newline puts the retry note on its own line. A null validationReason
        // interpolates as empty text, giving empty parentheses.
        var retry = repairAttempt
            ? $"\nFINAL CORRECTIVE RETRY: the previous result failed validation ({validationReason}). Correct that failure now."
            : string.Empty;
        // Only Shorten gets this caveat; other transforms leave a blank line in its place.
        var conceptCaveat = request.Transform == AiTextTransform.Shorten
            ? "Preserve established terminology. Do not invent technical terms or malformed compounds, and do not change factual or grammatical concepts merely to save words."
            : string.Empty;
        // Raw-string indentation is stripped relative to the closing quotes, so prompt lines start
        // at column zero. Multi-line SelectedText is inserted verbatim.
        return $"""
            SELECTION ASSIST
            Edit only the explicitly selected text. Never rewrite or return surrounding text.

            Operation: {spec.Label}
            Intent: {spec.Intent}
            Source language: {Value(request.Language)}
            {targetLanguage}
            {audience}
            Local field type: {request.FieldType}

            SELECTED TEXT
            {request.SelectedText}

            Return only the replacement for the selected span. Preserve facts, names, numbers and the selection's function.
            {conceptCaveat}
            Do not add a preamble, explanation, quotation marks, Markdown heading or field label.{retry}
            """;
    }

    /// <summary>
    /// Trims provided values and replaces null, empty or whitespace input with a fixed marker.
    /// </summary>
    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "(not provided)" : value.Trim();
}
