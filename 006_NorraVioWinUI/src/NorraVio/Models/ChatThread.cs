/*
 * Header of a chat thread: title, optional model profile, an IsDeleted flag, and creation and
 * update times. ChatMessage points back to it through ThreadId.
 */
namespace NorraVio.Models;

public sealed class ChatThread
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? ModelProfileId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
