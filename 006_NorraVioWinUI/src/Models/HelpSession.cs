/*
 * One help conversation. Its id and start time are fixed when the object is created, messages
 * accumulate in an observable list, and the context snapshot can be replaced later.
 */
namespace NorraVio.WinUI.Models;

using System.Collections.ObjectModel;

public sealed class HelpSession
{
    public Guid SessionId { get; } = Guid.NewGuid();

    public string PageId { get; init; } = "unknown";

    public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;

    public ObservableCollection<HelpMessage> Messages { get; } = [];

    public HelpContext ContextSnapshot { get; set; } = new();

    public string DocumentationVersion { get; init; } = string.Empty;

    public bool IsTiaConversation { get; init; }
}
