/*
 * Looks up English interface texts by key from a fixed table and can fill format placeholders in
 * them. GetString resolves a key, and Format passes the resolved text through string.Format with
 * the current culture, so a missing key becomes the format string itself.
 */
using System.Globalization;

namespace NorraVio.WinUI.Services;

/// <summary>
/// The shell's and Context Manager's interface texts by key. A key without a text comes back as
/// the key itself, so a missing entry shows up instead of an empty label.
/// </summary>
public sealed class AppLocalizationService
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so "common.close" finds nothing and comes back
    /// unchanged. This class only reads the table after type initialisation.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishTexts = new(StringComparer.Ordinal)
    {
        ["Common.Close"] = "Close",
        ["Context.Title"] = "Teaching context",
        ["ContextManager.Action.Cancel"] = "Cancel",
        ["ContextManager.Action.Delete"] = "Delete",
        ["ContextManager.Delete.Prompt"] = "This will delete \"{0}\" from the current context and saved context state.",
        ["ContextManager.Delete.Title"] = "Delete context item?",
        ["ContextManager.Status.SelectImageFirst"] = "Select an image first.",
        ["ContextManager.Status.SelectItemFirst"] = "Select a context item first.",
        ["NewContext.ExistingTargetUpdated"] = "The existing classroom, sequence and lesson were updated.",
        ["Power.ContextRequiredBeforeAdding"] = "Choose a classroom, sequence and lesson before adding context.",
        ["Power.InstructionOnlyNotice"] = "Nothing was added. Enter a web address to add its page to the context.",
        ["Shell.AddWebsiteToContext"] = "Add website to context",
        ["Shell.AddWikipediaToContext"] = "Add Wikipedia article to context",
        ["Workflow.ReferenceClassroom"] = "Classroom: {0}",
        ["Workflow.ReferenceLesson"] = "Lesson: {0}",
        ["Workflow.ReferenceSequence"] = "Sequence: {0}",
        ["Workflow.SettingUp"] = "Setting up",
        ["Workflow.SetupNeedsAttention"] = "Setup needs attention"
    };

    /// <summary>
    /// One shared instance, which is enough because the class keeps no per-instance state.
    /// </summary>
    public static AppLocalizationService Current { get; } = new();

    public string GetString(string key)
        => EnglishTexts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Example: Format("Workflow.ReferenceLesson", "Fractions") gives "Lesson: Fractions". An
    /// unknown key is used as the format string, so a key containing an unmatched brace makes
    /// string.Format throw FormatException.
    /// </summary>
    public string Format(string key, params object?[] arguments)
        => string.Format(CultureInfo.CurrentCulture, GetString(key), arguments);
}
