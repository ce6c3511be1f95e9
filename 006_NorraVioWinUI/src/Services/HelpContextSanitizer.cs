/*
 * Builds a bounded copy of a help context and leaves the input untouched. Every text field is
 * trimmed and cut to a fixed length. Lists are capped. Values whose keys contain blocked words are
 * dropped, and Windows user-profile folder prefixes in values and action labels are replaced with
 * a placeholder.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed class HelpContextSanitizer : IHelpContextSanitizer
{
    /// <summary>
    /// Matches a drive letter, \Users\ and the next folder only when a backslash or the end
    /// follows: C:\Users\Private\Models\model.gguf becomes &lt;UserProfile&gt;\Models\model.gguf.
    /// </summary>
    private static readonly Regex WindowsPath = new(@"(?i)[A-Z]:\\Users\\[^\\]+(?=\\|$)", RegexOptions.Compiled);
    /// <summary>
    /// Blocking is a case-insensitive substring test, so keys such as "apiToken" or "DocumentTitle"
    /// are dropped as well.
    /// </summary>
    private static readonly string[] BlockedKeys = ["student", "password", "secret", "token", "license", "connection", "document", "content", "prompt"];
    public HelpContext Sanitize(HelpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Blocked keys are filtered before the 12-entry cap, so they use no slots. Keys that
        // become equal after cutting to 48 characters, or that differ only in case, make
        // ToDictionary throw.
        var values = context.SafeValues.Where(pair => !BlockedKeys.Any(blocked => pair.Key.Contains(blocked, StringComparison.OrdinalIgnoreCase))).Take(12).ToDictionary(pair => Limit(pair.Key, 48), pair => MaskAndLimit(pair.Value, 160), StringComparer.OrdinalIgnoreCase);
        return new HelpContext
        {
            PageId = Limit(context.PageId, 64), ViewId = Limit(context.ViewId, 64), WorkflowState = Limit(context.WorkflowState, 64), CapabilityState = Limit(context.CapabilityState, 64), RuntimeState = Limit(context.RuntimeState, 64), RuntimeBackend = Limit(context.RuntimeBackend, 40),
            VisibleErrors = context.VisibleErrors.Take(8).Select(error => new HelpVisibleError(Limit(error.Code, 80), Limit(error.Severity, 16))).ToList(),
            AvailableActions = context.AvailableActions.Take(12).Select(action => new HelpAvailableAction(Limit(action.Id, 64), MaskAndLimit(action.Label, 80), action.Enabled)).ToList(), SafeValues = values
        };
    }
    /// <summary>
    /// Null becomes empty, and masking runs before the length cut, so the limit applies to the
    /// masked text.
    /// </summary>
    private static string MaskAndLimit(string value,int maximum) => Limit(WindowsPath.Replace(value ?? string.Empty,@"<UserProfile>"), maximum);
    private static string Limit(string value, int maximum) { var clean = value?.Trim() ?? string.Empty; return clean.Length <= maximum ? clean : clean[..maximum]; }
}
