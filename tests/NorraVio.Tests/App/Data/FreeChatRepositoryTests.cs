/*
 * Checks free chat threads and messages. Messages get per-thread sequence numbers starting at 1,
 * and superseded messages and deleted threads are hidden from reads. Deleting from a position
 * frees the numbers from that position on. All calls go through one FreeChatRepository over a
 * fresh database.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class FreeChatRepositoryTests
{
    /// <summary>
    /// Role and content vary; every message is created as Completed, and AddMessage assigns its
    /// sequence number.
    /// </summary>
    private static ChatMessage Message(string threadId, ChatMessageRole role, string content) => new() { ThreadId = threadId, Role = role, Content = content, Status = ChatMessageStatus.Completed };

    [Fact]
    public void Thread_KeepsItsMessagesNumberedInOrder()
    {
        using var db = new TeachingDatabase();
        var chat = new FreeChatRepository(db.Connections);
        var thread = chat.CreateThread("New chat");

        chat.AddMessage(Message(thread.Id, ChatMessageRole.User, "Hello"));
        chat.AddMessage(Message(thread.Id, ChatMessageRole.Assistant, "Hi"));
        chat.RenameThread(thread.Id, "Greetings");

        Assert.Equal("Greetings", Assert.Single(chat.GetThreads()).Title);
        var messages = chat.GetMessages(thread.Id);
        Assert.Equal([(1, "Hello"), (2, "Hi")], messages.Select(message => (message.SequenceNumber, message.Content)));
    }

    [Fact]
    public void SupersededAndCutMessages_AreHiddenAndNumbersContinue()
    {
        using var db = new TeachingDatabase();
        var chat = new FreeChatRepository(db.Connections);
        var thread = chat.CreateThread("Chat");
        chat.AddMessage(Message(thread.Id, ChatMessageRole.User, "Q"));
        var answer = chat.AddMessage(Message(thread.Id, ChatMessageRole.Assistant, "A"));

        // After Q takes 1 and A takes 2, superseding A hides it but keeps its number, so the retry
        // gets 3 and reads show Q then B.
        chat.SupersedeMessage(answer.Id);
        var retry = chat.AddMessage(Message(thread.Id, ChatMessageRole.Assistant, "B"));
        Assert.Equal(3, retry.SequenceNumber);
        Assert.Equal(["Q", "B"], chat.GetMessages(thread.Id).Select(message => message.Content));

        // Cutting from number 2 on lets the next message take 2 again, so numbering continues from
        // what remains.
        chat.DeleteFrom(thread.Id, 2);
        Assert.Equal(2, chat.AddMessage(Message(thread.Id, ChatMessageRole.User, "Again")).SequenceNumber);
    }

    [Fact]
    public void DeletedThread_IsHiddenButKeepsItsMessages()
    {
        using var db = new TeachingDatabase();
        var chat = new FreeChatRepository(db.Connections);
        var thread = chat.CreateThread("Chat");
        chat.AddMessage(Message(thread.Id, ChatMessageRole.User, "Q"));

        chat.DeleteThread(thread.Id);

        // DeleteThread hides the thread from the list, while GetMessages still returns its
        // message.
        Assert.Empty(chat.GetThreads());
        Assert.Single(chat.GetMessages(thread.Id));
    }
}
