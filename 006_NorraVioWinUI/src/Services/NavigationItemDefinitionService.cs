/*
 * Holds fixed tables of main and footer navigation entries, each pairing a string tag with a
 * label, an icon key and a sort order. Callers read either list as stored, or look a tag up across
 * both lists and fall back to a caller-supplied label when it is unknown.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Owns stable navigation IDs, icon keys, labels, and display order outside AppShell.
/// </summary>
public sealed class NavigationItemDefinitionService
{
    /// <summary>
    /// The entries are not stored in SortOrder order: "creative" is last but has 55, which places
    /// it between "worksheet" (50) and "evaluation" (60). GetMainDefinitions returns this list as
    /// stored, so any display order must come from sorting on SortOrder.
    /// </summary>
    private static readonly IReadOnlyList<NavigationItemDefinition> MainDefinitions =
    [
        new() { Tag = "home", DisplayLabel = "Home", IconKey = "Home", SortOrder = 0 },
        new() { Tag = "classroom", DisplayLabel = "Classrooms", IconKey = "Classroom", SortOrder = 10 },
        new() { Tag = "sequence", DisplayLabel = "Sequences", IconKey = "Sequence", SortOrder = 20 },
        new() { Tag = "lesson", DisplayLabel = "Lessons", IconKey = "Lesson", SortOrder = 30 },
        new() { Tag = "material", DisplayLabel = "Materials", IconKey = "Materials", SortOrder = 40 },
        new() { Tag = "worksheet", DisplayLabel = "Worksheets", IconKey = "Worksheet", SortOrder = 50 },
        new() { Tag = "evaluation", DisplayLabel = "Teaching Material", IconKey = "Evaluation", SortOrder = 60 },
        new() { Tag = "student-work", DisplayLabel = "Student Work", IconKey = "StudentEvaluation", SortOrder = 61 },
        new() { Tag = "report", DisplayLabel = "Reports", IconKey = "Report", SortOrder = 65 },
        new() { Tag = "free-chat", DisplayLabel = "Free Chat", IconKey = "FreeChat", SortOrder = 70 },
        new() { Tag = "creative", DisplayLabel = "Creative Tools", IconKey = "CreativeTools", SortOrder = 55 }
    ];

    /// <summary>
    /// A SortOrder of 1,000 sits above every main entry, so a combined sort puts settings last.
    /// </summary>
    private static readonly IReadOnlyList<NavigationItemDefinition> FooterDefinitions =
    [
        new() { Tag = "settings", DisplayLabel = "Settings", IconKey = "Settings", SortOrder = 1_000 }
    ];

    public IReadOnlyList<NavigationItemDefinition> GetMainDefinitions() => MainDefinitions;

    public IReadOnlyList<NavigationItemDefinition> GetFooterDefinitions() => FooterDefinitions;

    /// <summary>
    /// Searches the main entries first, then the footer, and returns the first entry whose tag
    /// matches exactly and case-sensitively. An unknown tag gives null.
    /// </summary>
    public NavigationItemDefinition? GetByTag(string tag) =>
        MainDefinitions.Concat(FooterDefinitions).FirstOrDefault(definition => definition.Tag == tag);

    /// <summary>
    /// For example, "evaluation" yields "Teaching Material", while an unknown tag such as "Home"
    /// returns the fallback.
    /// </summary>
    public string GetDisplayLabel(string tag, string fallback) =>
        GetByTag(tag)?.DisplayLabel ?? fallback;
}
