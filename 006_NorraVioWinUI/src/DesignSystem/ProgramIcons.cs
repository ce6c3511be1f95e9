/*
 * Describes program icons as ProgramIconDefinition records and serves them from a fixed table
 * keyed by ProgramIconId. The Main, Button and Mini factories build each record. They prefix the
 * file with the logos/program_icons URI root, set the category and a default size of 26, 20 or 18,
 * and use the label as both display name and accessibility label. Get returns a record from the
 * table, and GetUri turns its path into a Uri.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.DesignSystem;

/// <summary>
/// AssetPath holds a complete ms-appx URI string rather than a bare file name, which lets GetUri
/// pass it straight to the Uri constructor.
/// </summary>
public sealed record ProgramIconDefinition(
    ProgramIconId Id,
    string AssetPath,
    ProgramIconCategory Category,
    string DisplayName,
    double DefaultSize,
    string AccessibilityLabel);

public static class ProgramIconRegistry
{
    private const string AssetRoot = "ms-appx:///logos/program_icons/";

    /// <summary>
    /// The dictionary is indexed directly, so an id with no entry throws KeyNotFoundException
    /// instead of returning null.
    /// </summary>
    public static ProgramIconDefinition Get(ProgramIconId id) => Definitions[id];

    public static Uri GetUri(ProgramIconId id) => new(Get(id).AssetPath);

    private static ProgramIconDefinition Main(ProgramIconId id, string file, string label) =>
        new(id, AssetRoot + file, ProgramIconCategory.Main, label, 26, label);

    private static ProgramIconDefinition Button(ProgramIconId id, string file, string label) =>
        new(id, AssetRoot + file, ProgramIconCategory.Button, label, 20, label);

    private static ProgramIconDefinition Mini(ProgramIconId id, string file, string label) =>
        new(id, AssetRoot + file, ProgramIconCategory.MiniButton, label, 18, label);

    /// <summary>
    /// Each key must equal the Id given to its factory call. Nothing checks this, so a mismatch
    /// would make Get return a record whose Id differs from the one requested.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProgramIconId, ProgramIconDefinition> Definitions = new Dictionary<ProgramIconId, ProgramIconDefinition>
    {
        [ProgramIconId.Home] = Main(ProgramIconId.Home, "home.png", "Home"),
        [ProgramIconId.Settings] = Main(ProgramIconId.Settings, "settings.png", "Settings"),
        [ProgramIconId.Classroom] = Main(ProgramIconId.Classroom, "classroom.png", "Classroom"),
        [ProgramIconId.Sequence] = Main(ProgramIconId.Sequence, "sequence.png", "Sequence"),
        [ProgramIconId.Lesson] = Main(ProgramIconId.Lesson, "lesson.png", "Lesson"),
        [ProgramIconId.Materials] = Main(ProgramIconId.Materials, "materials.png", "Materials"),
        [ProgramIconId.Worksheet] = Main(ProgramIconId.Worksheet, "worksheet.png", "Worksheet"),
        [ProgramIconId.Evaluation] = Main(ProgramIconId.Evaluation, "evaluation.png", "Evaluation"),
        [ProgramIconId.StudentEvaluation] = Main(ProgramIconId.StudentEvaluation, "student_evaluation.png", "Student evaluation"),
        [ProgramIconId.Report] = Main(ProgramIconId.Report, "report.png", "Report"),
        [ProgramIconId.ContextManager] = Main(ProgramIconId.ContextManager, "context_manager.png", "Context Manager"),
        [ProgramIconId.Library] = Main(ProgramIconId.Library, "library.png", "Library"),
        [ProgramIconId.FreeChat] = Main(ProgramIconId.FreeChat, "free_chat.png", "Free Chat"),
        [ProgramIconId.CreativeTools] = Main(ProgramIconId.CreativeTools, "creative_tools.png", "Creative Tools"),
        [ProgramIconId.Generate] = Button(ProgramIconId.Generate, "generate_button.png", "Generate with AI"),
        [ProgramIconId.Regenerate] = Button(ProgramIconId.Regenerate, "regenerate_button.png", "Regenerate with AI"),
        [ProgramIconId.AcceptAi] = Button(ProgramIconId.AcceptAi, "accept_ai_button.png", "Accept AI suggestion"),
        [ProgramIconId.AiAssist] = Mini(ProgramIconId.AiAssist, "little_ai_button.png", "AI Assist"),
        [ProgramIconId.AiTransform] = Mini(ProgramIconId.AiTransform, "medium_ai_button.png", "AI Transform")
    };
}
