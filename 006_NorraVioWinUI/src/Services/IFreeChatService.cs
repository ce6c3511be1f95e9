/*
 * Manages chat threads and messages: listing, creating, renaming and deleting them, generating a
 * reply asynchronously with an optional message to replace and a context switch, and saving an
 * assistant message as a Material.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services;

public interface IFreeChatService
{
    IReadOnlyList<ChatThread> GetThreads();
    IReadOnlyList<ChatMessage> GetMessages(string threadId);
    ChatThread CreateThread();
    void RenameThread(string threadId, string title);
    void DeleteThread(string threadId);
    void DeleteMessage(ChatMessage message);
    Task<ChatMessage> GenerateAsync(ChatThread thread, string userText, ChatMessage? replace, bool includeContext, CancellationToken cancellationToken);
    NorraVio.Models.Material SaveAssistantMessageAsMaterial(ChatThread thread, ChatMessage message, string title, string target);
}
