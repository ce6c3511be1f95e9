/*
 * Holds a conversation's header: owning profile, a context type with optional id, start and
 * last-message times, and an archive flag.
 */
namespace NorraVio.Models;

public sealed class AssistantConversation : IEntity
{
    public string Id { get; set; } = "";
    public string UserProfileId { get; set; } = "";
    public string ContextType { get; set; } = "";
    public string? ContextId { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastMessageAt { get; set; }
    public bool IsArchived { get; set; }
}
