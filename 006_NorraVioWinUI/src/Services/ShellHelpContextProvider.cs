/*
 * Remembers the current shell page and builds a HelpContext from it and the machine AI
 * configuration. Before that configuration is initialized, the states read NotConfigured, the
 * backend is empty and a single MODEL_RUNTIME_NOT_CONFIGURED error is reported. After that,
 * runtime state and backend come from the current configuration. Available actions come from a
 * fixed per-page table.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services;

public sealed class ShellHelpContextProvider : IHelpContextProvider
{
    private readonly IMachineAiConfigurationService _machine;
    /// <summary>
    /// Starts on "home" until SetPage is called; "home" has no entry of its own in the action
    /// table.
    /// </summary>
    private string _pageId = "home";
    public ShellHelpContextProvider(IMachineAiConfigurationService machine) => _machine = machine;
    public string PageId => _pageId;
    /// <summary>
    /// A blank page id becomes "unknown", which gets the default actions.
    /// </summary>
    public void SetPage(string pageId) => _pageId = string.IsNullOrWhiteSpace(pageId) ? "unknown" : pageId;
    public HelpContext CreateHelpContext()
    {
        var actions = GetActions(_pageId);
        var state = _machine.IsInitialized ? _machine.Current.Runtime.State.ToString() : "NotConfigured";
        // An initialized configuration reports no visible errors, whatever its runtime state.
        var errors = _machine.IsInitialized ? [] : new[] { new HelpVisibleError("MODEL_RUNTIME_NOT_CONFIGURED", "error") };
        // ViewId repeats the page id, and the only safe value is the page id under
        // "applicationArea".
        return new HelpContext { PageId = _pageId, ViewId = _pageId, WorkflowState = "visible", CapabilityState = _machine.IsInitialized ? "Configured" : "NotConfigured", RuntimeState = state, RuntimeBackend = _machine.IsInitialized ? _machine.Current.Runtime.Backend.ToString() : string.Empty, VisibleErrors = errors, AvailableActions = actions, SafeValues = new Dictionary<string, string>() { ["applicationArea"] = _pageId } };
    }
    /// <summary>
    /// Page ids not listed, including "home" and "unknown", fall to the last arm with Open Context
    /// and Open Settings.
    /// </summary>
    private static IReadOnlyList<HelpAvailableAction> GetActions(string pageId) => pageId switch
    {
        "settings" => [new("open_ai_settings","Open AI settings",true),new("test_runtime","Test runtime",true)],
        "material" => [new("new_material","Create material",true),new("open_context","Open Context",true)],
        "worksheet" => [new("new_worksheet","New worksheet",true),new("open_context","Open Context",true)],
        "free-chat" => [new("new_chat","New Chat",true),new("include_context","Include context",true)],
        "evaluation" => [new("new_review","New review",true)],
        _ => [new("open_context","Open Context",true),new("open_settings","Open Settings",true)]
    };
}
