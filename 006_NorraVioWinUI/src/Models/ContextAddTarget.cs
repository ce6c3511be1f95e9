namespace NorraVio.WinUI.Models;

/// <summary>
/// Where a new file or note goes in the Context Manager. General is the fallback for drops that
/// name no rubric or section.
/// </summary>
public sealed class ContextAddTarget
{
    public static ContextAddTarget General { get; } = new()
    {
        Key = "general",
        DisplayName = "General",
        ScopeKind = ContextScopeKind.Workspace,
        RubricKey = "general",
        Description = "Add a file or note for the current task."
    };

    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public ContextScopeKind ScopeKind { get; set; }
    public string RubricKey { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
