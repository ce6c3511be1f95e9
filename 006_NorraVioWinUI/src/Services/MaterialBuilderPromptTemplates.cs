/*
 * Turns a builder kind and one input record into a plain-text prompt for a text generator.
 * Generate picks one of four private builders. Each builder appends fixed instruction lines to a
 * new StringBuilder and inserts the input fields it needs as labelled lines. The builders share no
 * state, so calls are independent and the same kind and input always give the same text. Fields
 * are inserted as given, without trimming or checks.
 */
using System.Text;

namespace NorraVio.WinUI.Services;

public static class MaterialBuilderPromptTemplates
{
    /// <summary>
    /// A kind not listed here gives an empty string rather than an exception, so callers must treat
    /// empty as "no prompt".
    /// </summary>
    public static string Generate(MaterialBuilderKind kind, MaterialBuilderPromptInput input) =>
        kind switch
        {
            MaterialBuilderKind.WorksheetBuilder => GenerateWorksheetPrompt(input),
            MaterialBuilderKind.DifferentiationBuilder => GenerateDifferentiationPrompt(input),
            MaterialBuilderKind.BoardNoteBuilder => GenerateBoardNotePrompt(input),
            MaterialBuilderKind.ImagePromptBuilder => GenerateImagePrompt(input),
            _ => string.Empty
        };

    /// <summary>
    /// Uses subject, class level, topic, learning goal, difficulty and language; an empty field
    /// still prints its label, such as "Topic: " with nothing after it.
    /// </summary>
    private static string GenerateWorksheetPrompt(MaterialBuilderPromptInput input)
    {
        var sb = new StringBuilder();

        sb.AppendLine("You are an expert teacher assistant.");
        sb.AppendLine();
        sb.AppendLine("Create a printable worksheet for the following lesson context:");
        sb.AppendLine();
        // Lines end with Environment.NewLine, so the output's line endings depend on the platform.
        sb.AppendLine($"Subject: {input.Subject}");
        sb.AppendLine($"Class level: {input.ClassLevel}");
        sb.AppendLine($"Topic: {input.Topic}");
        sb.AppendLine($"Learning goal: {input.LearningGoal}");
        sb.AppendLine($"Difficulty: {input.Difficulty}");
        sb.AppendLine($"Language: {input.Language}");
        sb.AppendLine();
        sb.AppendLine("The worksheet should include:");
        sb.AppendLine("1. A short student-friendly introduction");
        sb.AppendLine("2. One worked example");
        sb.AppendLine("3. Three exercise sections with increasing difficulty");
        sb.AppendLine("4. A short creative or transfer task");
        sb.AppendLine("5. A separate answer key for the teacher");
        sb.AppendLine();
        sb.AppendLine("Use clear formatting and concise instructions.");

        return sb.ToString();
    }

    /// <summary>
    /// This is the only template that uses OriginalTask, and the only one whose main content comes
    /// before the context fields.
    /// </summary>
    private static string GenerateDifferentiationPrompt(MaterialBuilderPromptInput input)
    {
        var sb = new StringBuilder();

        sb.AppendLine("You are an expert teacher for inclusive education.");
        sb.AppendLine();
        sb.AppendLine("Adapt the following task into differentiated versions:");
        sb.AppendLine();
        sb.AppendLine("Original task:");
        // The task gets a line of its own under its label, so a task spanning several lines keeps
        // its layout.
        sb.AppendLine(input.OriginalTask);
        sb.AppendLine();
        sb.AppendLine("Create the following versions:");
        sb.AppendLine("1. Support version: simpler language, more scaffolding, shorter answers");
        sb.AppendLine("2. Standard version: appropriate for the class level");
        sb.AppendLine("3. Advanced version: more complex thinking, transfer or explanation required");
        sb.AppendLine("4. LRS-friendly version: clear layout, short sentences, reduced writing load");
        sb.AppendLine("5. DaZ/DaF-friendly version: vocabulary support and sentence starters");
        sb.AppendLine();
        sb.AppendLine($"Class level: {input.ClassLevel}");
        sb.AppendLine($"Subject: {input.Subject}");
        sb.AppendLine($"Topic: {input.Topic}");
        sb.AppendLine($"Language: {input.Language}");
        sb.AppendLine();
        // This instruction names the learning goal, but the goal field itself is not printed in
        // this prompt.
        sb.AppendLine("Keep the learning goal the same in all versions.");

        return sb.ToString();
    }

    /// <summary>
    /// Uses DesiredLength, which no other template reads; the value is inserted as typed, such as
    /// "short" or "about 100 words".
    /// </summary>
    private static string GenerateBoardNotePrompt(MaterialBuilderPromptInput input)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Create a concise student notebook entry for the following topic:");
        sb.AppendLine();
        sb.AppendLine($"Subject: {input.Subject}");
        sb.AppendLine($"Topic: {input.Topic}");
        sb.AppendLine($"Class level: {input.ClassLevel}");
        sb.AppendLine($"Language: {input.Language}");
        sb.AppendLine($"Desired length: {input.DesiredLength}");
        sb.AppendLine();
        sb.AppendLine("The entry should be:");
        sb.AppendLine("- clear and accurate");
        sb.AppendLine("- easy to copy into a notebook");
        // The 3-5 key point range is fixed text and does not change with DesiredLength.
        sb.AppendLine("- structured with a title and 3-5 key points");
        sb.AppendLine();
        sb.AppendLine("Also include:");
        sb.AppendLine("1. Important keywords");
        sb.AppendLine("2. A one-sentence summary");
        sb.AppendLine("3. A simpler version for weaker students");

        return sb.ToString();
    }

    /// <summary>
    /// Reads Purpose and Style, which only this template uses, and asks for a prompt to pass on to
    /// an image generator rather than for an image.
    /// </summary>
    private static string GenerateImagePrompt(MaterialBuilderPromptInput input)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Create an image-generation prompt for a classroom material.");
        sb.AppendLine();
        sb.AppendLine($"Topic: {input.Topic}");
        sb.AppendLine($"Subject: {input.Subject}");
        sb.AppendLine($"Class level: {input.ClassLevel}");
        sb.AppendLine($"Purpose: {input.Purpose}");
        sb.AppendLine($"Style: {input.Style}");
        sb.AppendLine($"Language: {input.Language}");
        sb.AppendLine();
        sb.AppendLine("The prompt should:");
        sb.AppendLine("- be visually clear");
        sb.AppendLine("- be suitable for students");
        sb.AppendLine("- avoid text inside the image");
        sb.AppendLine("- avoid distracting details");
        sb.AppendLine("- include historically, scientifically, or contextually accurate details where relevant");
        sb.AppendLine("- produce an image usable on a worksheet or presentation slide");
        sb.AppendLine();
        // The numbered return list asks for three separate parts: a main prompt, a negative prompt
        // and a note on classroom use.
        sb.AppendLine("Return:");
        sb.AppendLine("1. Main image prompt");
        sb.AppendLine("2. Negative prompt");
        sb.AppendLine("3. Short explanation of classroom use");

        return sb.ToString();
    }
}
