/*
 * Runs a saved chat conversation. Thread and message operations pass straight to the chat
 * repository. GenerateAsync stores a new user turn or reuses an earlier one, adds an assistant
 * placeholder, builds a prompt from recent completed history and optional context items, and runs
 * the provider call through the capability broker limited to local execution. The assistant
 * message is written back to the repository at the end whatever generation returned.
 * SaveAssistantMessageAsMaterial turns an answer into a text material tied to the first user
 * profile, a subject and, depending on the target, the active teaching context, then adds it to
 * the context manager.
 */
using System.Text;
using System.Text.Json;
using System.Linq;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.ViewModels;
using NorraVio.Application.Ai;

namespace NorraVio.WinUI.Services;

public sealed class FreeChatService : IFreeChatService
{
    /// <summary>
    /// Written into the metadata JSON of successful answers only; the system prompt file path in
    /// LoadSystemPrompt is built separately.
    /// </summary>
    private const string PromptVersion = "FreeChat.SystemPrompt.v1";
    private readonly FreeChatRepository _repository;
    private readonly ContextManagerViewModel _context;
    private readonly ContextPlannerService _contextPlanner;
    private readonly IAiProvider _provider;
    private readonly AiProviderOptionsFactory _optionsFactory;
    private readonly IEldeNorCapabilityBroker _broker;
    private readonly MaterialRepository _materials;
    private readonly UserProfileRepository _profiles;
    private readonly SubjectRepository _subjects;
    private readonly ActiveTeachingContextService _activeTeachingContext;
    public FreeChatService(FreeChatRepository repository, ContextManagerViewModel context, ContextPlannerService contextPlanner, IAiProvider provider, AiProviderOptionsFactory optionsFactory, IEldeNorCapabilityBroker broker, MaterialRepository materials, UserProfileRepository profiles, SubjectRepository subjects, ActiveTeachingContextService activeTeachingContext)
    { _repository = repository; _context = context; _contextPlanner = contextPlanner; _provider = provider; _optionsFactory = optionsFactory; _broker = broker; _materials = materials; _profiles = profiles; _subjects = subjects; _activeTeachingContext = activeTeachingContext; }
    public IReadOnlyList<ChatThread> GetThreads() => _repository.GetThreads();
    public IReadOnlyList<ChatMessage> GetMessages(string threadId) => _repository.GetMessages(threadId);
    public ChatThread CreateThread() => _repository.CreateThread("New chat");
    /// <summary>
    /// A blank title falls back to "New chat", the same value GenerateAsync checks to decide
    /// whether a thread still needs an automatic title.
    /// </summary>
    public void RenameThread(string threadId,string title)=>_repository.RenameThread(threadId,string.IsNullOrWhiteSpace(title)?"New chat":title.Trim());
    public void DeleteThread(string threadId)=>_repository.DeleteThread(threadId);
    public void DeleteMessage(ChatMessage message)=>_repository.DeleteFrom(message.ThreadId,message.SequenceNumber);
    /// <summary>
    /// A null replace means a new user turn; a non-null replace regenerates the answer to the user
    /// message that came before it, and userText is then ignored.
    /// </summary>
    public async Task<ChatMessage?> GenerateAsync(ChatThread thread,string userText,ChatMessage? replace,bool includeContext,CancellationToken cancellationToken)
    {
        // Blank text is accepted only when regenerating, because that path never reads userText.
        if(replace is null&&string.IsNullOrWhiteSpace(userText))throw new ArgumentException("A message is required.",nameof(userText));
        // On regeneration the user turn is the latest user message whose sequence number is below
        // the replaced one; the replaced message is superseded, and an exception is thrown if no
        // such user message exists.
        ChatMessage user;
        // Stored text is trimmed, and a thread still titled "New chat" is renamed from the first
        // words of this message.
        if(replace is null){user=_repository.AddMessage(new(){ThreadId=thread.Id,Role=ChatMessageRole.User,Content=userText.Trim(),Status=ChatMessageStatus.Completed});if(thread.Title=="New chat")_repository.RenameThread(thread.Id,CreateTitle(user.Content));}
        else{user=_repository.GetMessages(thread.Id).LastOrDefault(m=>m.SequenceNumber<replace.SequenceNumber&&m.Role==ChatMessageRole.User)??throw new InvalidOperationException("The message to regenerate has no preceding user message.");_repository.SupersedeMessage(replace.Id);}
        // The placeholder is saved before generation so its id can serve as the broker WorkloadId
        // and the message exists even if generation fails; ParentMessageId links it to the user
        // turn.
        var assistant=_repository.AddMessage(new(){ThreadId=thread.Id,Role=ChatMessageRole.Assistant,Status=ChatMessageStatus.Streaming,ParentMessageId=user.Id});
        try
        {
            var prompt=BuildPrompt(thread.Id,user,includeContext,out var itemCount);
            var options=_optionsFactory.CreateDefaultLocalOptions();options.WorkloadLeaseOwnedByCapabilityBroker=true;
            // The request forbids external providers and marks the run as local-only. The provider
            // call is passed as a delegate so the broker runs it. A Payload that is not an
            // AiTaskResult becomes null here.
            var result=(await _broker.ExecuteAsync(EldeNorCapability.Generation,new(){WorkloadId=assistant.Id,Purpose="Free Chat",LocalOnly=true,ConfiguredProviderIsLocal=true,AllowExternalProvider=false,RequestedBackendAvailable=true,EstimatedInputTokens=prompt.EstimatedInputTokens,ExecuteOperationAsync=async token=>await _provider.GenerateAsync(prompt,options,token)},cancellationToken)).Payload as AiTaskResult;
            // A canceled result becomes Cancelled and any other failure Failed; content is the
            // provider error or a fixed fallback. On success the metadata records provider, model,
            // creation and completion times, prompt version and included context item ids.
            if(result is null||!result.Success){assistant.Status=result?.IsCanceled==true?ChatMessageStatus.Cancelled:ChatMessageStatus.Failed;assistant.Content=result?.ErrorMessage??"The eldeNor runtime is unavailable. Check the AI settings and try again.";}
            else{assistant.Status=ChatMessageStatus.Completed;assistant.Content=result.OutputText;assistant.GenerationMetadataJson=JsonSerializer.Serialize(new{result.ProviderName,result.ModelName,assistant.CreatedAt,DateTime.UtcNow,PromptVersion,prompt.PromptFragmentsIncluded});}
        }
        catch(OperationCanceledException){assistant.Status=ChatMessageStatus.Cancelled;}
        catch(Exception){assistant.Status=ChatMessageStatus.Failed;assistant.Content="The response could not be generated. Check the eldeNor configuration and try again.";}
        // Runs after both catch blocks, so every outcome is saved; on cancellation the content is
        // left as it was.
        _repository.UpdateMessage(assistant);return assistant;
    }
    public Material SaveAssistantMessageAsMaterial(ChatThread thread,ChatMessage message,string title,string target)
    {
        // Only assistant messages are accepted; user text cannot become material through this
        // path.
        if(message.Role!=ChatMessageRole.Assistant)throw new ArgumentException("Only assistant messages can be saved as material.",nameof(message));
        // The summary is the first 250 characters, so a 400-character answer keeps only characters
        // 0 to 249.
        var material=new Material{Id=Guid.NewGuid().ToString("N"),Title=string.IsNullOrWhiteSpace(title)?"Chat: "+thread.Title:title.Trim(),MaterialType=MaterialType.Text,SourceType=MaterialSourceType.Manual,ContentText=message.Content,SummaryText=message.Content.Length>250?message.Content[..250]:message.Content,CreatedAt=DateTime.UtcNow,UpdatedAt=DateTime.UtcNow,MetadataJson=JsonSerializer.Serialize(new{Origin="FreeChat",ThreadId=thread.Id,MessageId=message.Id,Destination=target})};
        var profile=_profiles.GetFirst()??throw new InvalidOperationException("A user profile is required before a chat answer can be saved as material.");
        // The profile's default subject is tried first, with an empty id when none is set;
        // otherwise the first subject from GetAll(true) is used, and with neither the save fails.
        var subject=_subjects.GetById(profile.DefaultSubjectId??string.Empty)??_subjects.GetAll(true).FirstOrDefault()??throw new InvalidOperationException("Create or select a subject before saving chat content as material.");
        // Targets nest: "Classroom" sets the classroom, "Sequence" also sets the sequence, and
        // "Lesson" sets all three. The match is case-sensitive, and any other target leaves the
        // material unlinked.
        material.UserProfileId=profile.Id;material.SubjectId=subject.Id;if(target is "Classroom" or "Sequence" or "Lesson")material.ClassroomId=_activeTeachingContext.ActiveClassroomId;if(target is "Sequence" or "Lesson")material.SequenceId=_activeTeachingContext.ActiveSequenceId;if(target=="Lesson")material.LessonId=_activeTeachingContext.ActiveLessonId;
        // Inserted before being added to the context, so the context refers to a stored material.
        _materials.Insert(material);_context.AddProjectedMaterialToContext(material,"Chat answer saved as material and added to Context.");return material;
    }
    private PromptPackage BuildPrompt(string threadId,ChatMessage currentUser,bool includeContext,out int contextItemCount)
    {
        // With includeContext false, the empty bundle still carries a 3200 budget, so
        // ComposeContext returns no text and no ids.
        var visible=includeContext?_context.GetVisibleContextItems():Array.Empty<ContextItem>();contextItemCount=visible.Count;
        var bundle=includeContext?_contextPlanner.BuildBundle(new(){TaskKind="FreeChat",MaxTokenBudget=3200,ReservedPromptTokens=900},visible):new ContextBundle{MaxTokenBudget=3200};
        // History holds at most the last 12 completed messages before the current user turn, so
        // failed, cancelled, streaming and superseded-in-status replies and the turn itself are
        // left out.
        var composed=ComposeContext(bundle);var history=_repository.GetMessages(threadId).Where(m=>m.SequenceNumber<currentUser.SequenceNumber&&m.Status==ChatMessageStatus.Completed).TakeLast(12).ToList();
        // The "Selected sources" block is omitted entirely when no context text was composed.
        var transcript=string.Join("\n",history.Select(m=>$"{m.Role}: {m.Content}"));var userPrompt=$"{(composed.Content.Length==0?string.Empty:"Selected sources:\n"+composed.Content+"\n")}Conversation so far:\n{transcript}\n\nUser: {currentUser.Content}";
        // Input tokens are estimated at four characters each plus 600 for the system prompt: a
        // 2000-character user prompt gives (2000+600)/4 = 650.
        return new PromptPackage{SystemPrompt=LoadSystemPrompt(),UserPrompt=userPrompt,FullPromptPreview="Free Chat prompt",EstimatedInputTokens=(userPrompt.Length+600)/4,MaxOutputTokens=1200,ContainsExternalContext=composed.Content.Length>0,PromptFragmentsIncluded=composed.ContextItemIds};
    }
    public static (string Content,List<string> ContextItemIds) ComposeContext(ContextBundle bundle)
    {
        // The character budget reserves 900 tokens and counts four characters per token: a
        // 3200-token budget allows (3200-900)*4 = 9200 characters.
        var sb=new StringBuilder();var ids=new List<string>();var maxChars=Math.Max(0,bundle.MaxTokenBudget-900)*4;
        foreach(var item in bundle.Items.Where(i=>i.InclusionDecision!=ContextInclusionDecision.NotIncluded))
        {
            // Extracted items use the full source text when present and the preview otherwise;
            // other included items use only the preview.
            var text=item.InclusionDecision==ContextInclusionDecision.ExtractedContent?item.FullSourceText??item.Preview:item.Preview;
            if(string.IsNullOrWhiteSpace(text))continue;
            // Room left subtracts the header and 6 characters for line breaks. With 9200 allowed,
            // 9000 used and a 20-character header, 174 remain and a 500-character text is cut to
            // 174; below 40 the loop stops.
            var remaining=Math.Max(0,maxChars-sb.Length-("[Source: "+item.DisplayName+"]").Length-6);if(remaining<40)break;if(text.Length>remaining)text=text[..remaining];
            // Ids are recorded only for items actually written, so PromptFragmentsIncluded matches
            // the composed text.
            sb.AppendLine("[Source: "+item.DisplayName+"]").AppendLine(text).AppendLine();ids.Add(item.ContextItemId);
        }
        return(sb.ToString(),ids);
    }
    /// <summary>
    /// The file is read on every prompt build; when it is absent a one-sentence default prompt is
    /// used.
    /// </summary>
    private static string LoadSystemPrompt(){var p=Path.Combine(AppContext.BaseDirectory,"Assets","Prompts","FreeChat","SystemPrompt.v1.txt");return File.Exists(p)?File.ReadAllText(p):"You are a helpful pedagogical work assistant.";}
    /// <summary>
    /// Takes up to six space-separated words and cuts to 52 characters: "Please help me plan a
    /// lesson on fractions" becomes "Please help me plan a lesson".
    /// </summary>
    private static string CreateTitle(string text){var words=text.Split(' ',StringSplitOptions.RemoveEmptyEntries).Take(6);var title=string.Join(' ',words);return string.IsNullOrWhiteSpace(title)?"New chat":(title.Length<=52?title:title[..52]);}
}
