namespace NorraVio.Models;

/// <summary>
/// One message of a chat thread, ordered by SequenceNumber within the thread.
/// </summary>
public sealed class ChatMessage
{
    public string Id { get; set; } = string.Empty;
    public string ThreadId { get; set; } = string.Empty;
    public ChatMessageRole Role { get; set; }
    public string Content { get; set; } = string.Empty;
    public int SequenceNumber { get; set; }
    public ChatMessageStatus Status { get; set; }
    public string? ParentMessageId { get; set; }
    public string? GenerationMetadataJson { get; set; }
    public bool IsSuperseded { get; set; }
    public DateTime CreatedAt { get; set; }
}
