/*
 * One message linked by ConversationId; MessageText and MessageEncrypted are both nullable, so
 * either may carry the content.
 */
namespace NorraVio.Models;

public sealed class AssistantMessage : IEntity
{
    public string Id { get; set; } = "";
    public string ConversationId { get; set; } = "";
    public AssistantRole Role { get; set; }
    public string? MessageText { get; set; }
    public byte[]? MessageEncrypted { get; set; }
    public DateTime CreatedAt { get; set; }
}
