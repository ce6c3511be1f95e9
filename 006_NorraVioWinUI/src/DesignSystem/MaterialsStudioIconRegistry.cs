/*
 * Maps a free-text material or task name to a packaged image URI under
 * logos/materials_studio_icons. ResolveAssetPath takes the candidates in order and normalizes each
 * into lowercase words joined by single spaces. It returns the first one found in Assets and
 * ignores the rest, or an empty string when none match. Many alternative spellings and plurals
 * point to the same file, so callers can pass several labels and let the first recognised one win.
 */
namespace NorraVio.WinUI.DesignSystem;

public static class MaterialsStudioIconRegistry
{
    private const string AssetRoot = "ms-appx:///logos/materials_studio_icons/";

    /// <summary>
    /// Example: ("Gap-Fill (Cloze)", "Text") normalizes the first candidate to "gap fill cloze",
    /// which matches, so the result is the root plus gap_fill_cloze.png and "Text" is never
    /// checked. A null or blank candidate normalizes to an empty string; no key is empty, so that
    /// candidate is simply skipped.
    /// </summary>
    public static string ResolveAssetPath(params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var key = Normalize(candidate);
            if (Assets.TryGetValue(key, out var file))
            {
                return AssetRoot + file;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Letters and digits are kept and lowercased with invariant rules; every other character
    /// becomes a space. Splitting with RemoveEmptyEntries and joining on one space then collapses
    /// runs of spaces and trims both ends. Example: "  Note-taking_Table " becomes "note taking
    /// table".
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var chars = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            chars.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }

        return string.Join(' ', chars.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Keys must already be in normalized form: words separated by single spaces, with no
    /// punctuation, hyphens or underscores. Lookups only ever use normalized text, so a key written
    /// any other way can never match. Indexer initializers overwrite rather than throw, so a
    /// repeated key keeps its last file. File names are appended to AssetRoot exactly as written.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Assets = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["activity"] = "creative_task.png",
        ["reading text"] = "text_type_task.png",
        ["text"] = "text_type_task.png",
        ["comprehension questions"] = "questions_to_the_text.png",
        ["matching task"] = "matching.png",
        ["solution key"] = "model_solution.png",
        ["board summary"] = "board_note.png",
        ["board note"] = "board_note.png",
        ["board plan"] = "board_plan.png",
        ["creative task"] = "creative_task.png",
        ["crossword"] = "crossword.png",
        ["describe image"] = "describe_image.png",
        ["explanation"] = "explanation.png",
        ["form insertion"] = "form_insertion.png",
        ["gap fill cloze"] = "gap_fill_cloze.png",
        ["gap fill"] = "gap_fill_cloze.png",
        ["graduated hints"] = "graduated_hints.png",
        ["image prompt"] = "image-prompt.png",
        ["image prompts"] = "image-prompt.png",
        ["library"] = "library.png",
        ["listening from transcript"] = "listening_from_transcript.png",
        ["listening comprehension"] = "listening_from_transcript.png",
        ["matching"] = "matching.png",
        ["model solution"] = "model_solution.png",
        ["multiple choice"] = "multiple_choice.png",
        ["multiple choice test"] = "multiple_choice.png",
        ["note taking table"] = "note-taking_table.png",
        ["notebook entry"] = "notebook_entry.png",
        ["open questions"] = "open_questions.png",
        ["questions to the text"] = "questions_to_the_text.png",
        ["sequence put in order"] = "sequence_put_in_order.png",
        ["sequencing"] = "sequence_put_in_order.png",
        ["short answer question"] = "short_answer_question.png",
        ["short answer questions"] = "short_answer_question.png",
        ["text comprehension"] = "text_comprehension.png",
        ["text type task"] = "text_type_task.png",
        ["theatrical interpretation"] = "Theatrical_interpretation.png",
        ["thesis evidence explanation"] = "thesis_evidence_explanation.png",
        ["three level version"] = "three_level_version.png",
        ["three level solution"] = "three_level_version.png",
        ["timeline"] = "timeline.png",
        ["transcribe image to text"] = "transcribe_image_to_text.png",
        ["transcribe text from image"] = "transcribe_image_to_text.png",
        ["true false not in text"] = "true_false_notintext.png",
        ["visual arts interpretation"] = "visual_arts_interpretation.png",
        ["who says what"] = "who_says_what.png"
    };
}
