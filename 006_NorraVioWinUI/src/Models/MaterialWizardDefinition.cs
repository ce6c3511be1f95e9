/*
 * Describes one material wizard as init-only settings: identity and display text, classification
 * fields, labels and help text for its item inputs, feature flags and a position. The class holds
 * data only and computes nothing. By default the primary item count is on, the secondary count is
 * off, solutions and didactic remarks are supported, and the entry is enabled.
 */
namespace NorraVio.WinUI.Models;

public sealed class MaterialWizardDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string SubjectArea { get; init; } = "General";
    public string Skill { get; init; } = string.Empty;
    public string Stage { get; init; } = string.Empty;
    public string SocialForm { get; init; } = string.Empty;
    public string ToolCategory { get; init; } = string.Empty;
    public string Focus { get; init; } = string.Empty;
    public string ExampleText { get; init; } = string.Empty;
    public string PrimaryItemLabel { get; init; } = "Items / required elements";
    public string PrimaryItemHelpText { get; init; } =
        "Optional: Enter words, concepts, terms or phrases that should appear.";
    public bool UsesNumberOfItems { get; init; } = true;
    public string NumberOfItemsLabel { get; init; } = "Number of sections/items";
    public string SecondaryNumberOfItemsLabel { get; init; } = "Options per question";
    public bool UsesSecondaryNumberOfItems { get; init; }
    public bool SupportsSolutions { get; init; } = true;
    public bool SupportsDidacticRemarks { get; init; } = true;
    public string IconText { get; init; } = string.Empty;
    /// <summary>
    /// Position has no default other than zero, so entries that leave it unset all share the value
    /// 0.
    /// </summary>
    public int Position { get; init; }
    public bool IsEnabled { get; init; } = true;
}
