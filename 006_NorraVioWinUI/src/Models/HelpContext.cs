/*
 * Describes the current screen for help lookups: page, view, workflow and runtime state, visible
 * errors, available actions and extra named values. Properties are init-only and default to empty
 * strings or collections, with PageId defaulting to "unknown", so an unset property is never null.
 */
namespace NorraVio.WinUI.Models;

public sealed class HelpContext
{
    public string PageId { get; init; } = "unknown";

    public string ViewId { get; init; } = string.Empty;

    public string WorkflowState { get; init; } = string.Empty;

    public string CapabilityState { get; init; } = string.Empty;

    public string RuntimeState { get; init; } = string.Empty;

    public string RuntimeBackend { get; init; } = string.Empty;

    public IReadOnlyList<HelpVisibleError> VisibleErrors { get; init; } = [];

    public IReadOnlyList<HelpAvailableAction> AvailableActions { get; init; } = [];

    public IReadOnlyDictionary<string, string> SafeValues { get; init; } = new Dictionary<string, string>();
}

public sealed record HelpVisibleError(string Code, string Severity);

public sealed record HelpAvailableAction(string Id, string Label, bool Enabled);
