/*
 * Answers in-app help questions by taking a sanitized snapshot of the current page, searching
 * local documentation, and sending a grounded prompt to a local AI provider through the capability
 * broker. When the runtime is not initialized, no article matches, generation fails or the session
 * closes mid-request, it returns a fallback built from the error catalog or the top article.
 * Sessions must be opened with OpenSession or OpenTiaSession before AskAsync. Their ids live in a
 * shared set that CloseSession empties, and AskAsync checks it both before and after generation.
 * Tia sessions skip context and search and use their own conversation prompt.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using NorraVio.Application.Ai;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using IAiProvider = NorraVio.WinUI.Services.Ai.IAiProvider;

namespace NorraVio.WinUI.Services;

public sealed class HelpBotService : IHelpBotService
{
    private readonly ShellHelpContextProvider _contextProvider;
    private readonly IHelpContextSanitizer _sanitizer;
    private readonly IHelpSearchService _search;
    private readonly IHelpDocumentationRepository _documentation;
    private readonly IErrorHelpCatalog _errors;
    private readonly IAiProvider _provider;
    private readonly AiProviderOptionsFactory _optionsFactory;
    private readonly IEldeNorCapabilityBroker _broker;
    private readonly IMachineAiConfigurationService _machine;

    public string DocumentationVersion => _documentation.Version;
    /// <summary>
    /// Ids of sessions that may still receive answers. AskAsync checks membership before and after
    /// awaiting the broker, so a reply finishing after CloseSession is dropped.
    /// </summary>
    private readonly HashSet<Guid> _openSessions = new();

    public HelpBotService(ShellHelpContextProvider contextProvider, IHelpContextSanitizer sanitizer, IHelpSearchService search,
                         IHelpDocumentationRepository documentation, IErrorHelpCatalog errors, IAiProvider provider,
                         AiProviderOptionsFactory optionsFactory, IEldeNorCapabilityBroker broker, IMachineAiConfigurationService machine)
    {
        _contextProvider = contextProvider; _sanitizer = sanitizer; _search = search; _documentation = documentation;
        _errors = errors; _provider = provider; _optionsFactory = optionsFactory; _broker = broker; _machine = machine;
    }

    public HelpSession OpenSession(string pageId)
    {
        // The context provider is shared, so the page is set before the context is created;
        // otherwise the snapshot could describe whichever page was set last.
        _contextProvider.SetPage(pageId);
        var snapshot = _sanitizer.Sanitize(_contextProvider.CreateHelpContext());
        var session = new HelpSession { PageId = pageId, ContextSnapshot = snapshot, DocumentationVersion = DocumentationVersion };
        // The greeting depends only on whether the sanitized snapshot lists any visible errors.
        session.Messages.Add(new HelpMessage { Role = "Assistant", Content = snapshot.VisibleErrors.Count > 0
            ? "I can help explain the current error and the recovery options available on this page."
            : "I can explain this page, its visible options, and common configuration or troubleshooting steps." });
        _openSessions.Add(session.SessionId);
        return session;
    }

    /// <summary>
    /// Removing the id makes later or in-flight AskAsync calls report HELP_SESSION_CLOSED. Clearing
    /// the messages leaves no history for a prompt to reuse.
    /// </summary>
    public void CloseSession(HelpSession session) { _openSessions.Remove(session.SessionId); session.Messages.Clear(); }

    public HelpSession OpenTiaSession(string pageId)
    {
        // A Tia session gets no context snapshot or documentation version; AskAsync routes it to
        // AskTiaAsync before any page context is read.
        var session = new HelpSession { PageId = pageId, IsTiaConversation = true };
        session.Messages.Add(new HelpMessage { Role = "Tia", Content = "Hi! What can I help you with?" });
        _openSessions.Add(session.SessionId);
        return session;
    }

    public async Task<HelpBotAnswer> AskAsync(HelpSession session, string question, CancellationToken cancellationToken)
    {
        // An unknown or closed session returns a failure answer with no article ids and never
        // reaches the provider.
        if (!_openSessions.Contains(session.SessionId))
            return new HelpBotAnswer("This help session is already closed.", true, Array.Empty<string>(), "HELP_SESSION_CLOSED");

        if (session.IsTiaConversation)
        {
            return await AskTiaAsync(session, question, cancellationToken);
        }

        // The snapshot is rebuilt for every question and stored on the session, so the prompt
        // reflects the page's current errors and state rather than those seen when the session
        // opened.
        _contextProvider.SetPage(session.PageId);
        var snapshot = _sanitizer.Sanitize(_contextProvider.CreateHelpContext());
        session.ContextSnapshot = snapshot;
        // At most three articles are retrieved; they feed both the prompt and any fallback.
        var results = _search.Search(question, snapshot, 3);
        var articleIds = results.Select(result => result.Article.Descriptor.Id).ToList();
        // When both conditions hold, the not-configured code wins over the not-found code.
        if (!_machine.IsInitialized || results.Count == 0)
            return BuildFallback(snapshot, results, !_machine.IsInitialized ? "HELP_LLM_NOT_CONFIGURED" : "HELP_DOCUMENTATION_NOT_FOUND");

        var package = BuildPrompt(session, question, snapshot, results);
        var options = _optionsFactory.CreateDefaultLocalOptions();
        // Caps output without raising it: a default of 2048 becomes 900, while 512 stays 512.
        options.MaxTokens = Math.Min(options.MaxTokens, 900);
        options.WorkloadLeaseOwnedByCapabilityBroker = true;
        try
        {
            // The workload id is the session Guid in "N" format (32 hex digits, no hyphens), so
            // both help paths of one session share a workload id.
            var result = await _broker.ExecuteAsync(
                EldeNorCapability.HelpBot,
                new EldeNorCapabilityRequestContext
                {
                    WorkloadId = $"help-{session.SessionId:N}", Purpose = "Application help for " + snapshot.PageId, LocalOnly = true, ConfiguredProviderIsLocal = true,
                    AllowExternalProvider = false, RequestedBackendAvailable = null, EstimatedInputTokens = package.EstimatedInputTokens,
                    ExecuteOperationAsync = async token => await _provider.GenerateAsync(package, options, token)
                }, cancellationToken);
            // The session may have been closed while generation ran; the text is discarded but the
            // article ids are still reported.
            if (!_openSessions.Contains(session.SessionId))
                return new HelpBotAnswer(string.Empty, true, articleIds, "HELP_SESSION_CLOSED");
            // Only a successful AiTaskResult with non-blank text counts as an answer; any other
            // payload falls back to local documentation.
            if (result.Payload is AiTaskResult ai && ai.Success && !string.IsNullOrWhiteSpace(ai.OutputText))
                return new HelpBotAnswer(ai.OutputText, false, articleIds, null);
            return BuildFallback(snapshot, results, "HELP_RUNTIME_UNAVAILABLE");
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own failure code instead of the documentation fallback.
            return new HelpBotAnswer("The help response was cancelled.", true, articleIds, "HELP_GENERATION_CANCELLED");
        }
        catch
        {
            // Any other exception from the broker or provider is turned into the documentation
            // fallback.
            return BuildFallback(snapshot, results, "HELP_RUNTIME_UNAVAILABLE");
        }
    }

    private PromptPackage BuildPrompt(HelpSession session, string question, HelpContext context, IReadOnlyList<HelpSearchResult> results)
    {
        var docs = new StringBuilder();
        // Each article is written as a bracketed id and title header, then its content, then a
        // blank line.
        foreach (var result in results) docs.AppendLine($"[Article {result.Article.Descriptor.Id}: {result.Article.Descriptor.Title}]").AppendLine(result.Article.Content).AppendLine();
        // Only the last six messages go in, each trimmed and cut to 600 characters. This can
        // include the opening greeting.
        var conversation = string.Join("\n", session.Messages.TakeLast(6).Select(message => message.Role + ": " + Limit(message.Content, 600)));
        var payload = JsonSerializer.Serialize(context);
        var user = $"Application language: use the language of the user question.\nHelpContext: {payload}\n\nRelevant local documentation:\n{docs}\n" +
                   $"Temporary conversation:\n{conversation}\n\nUser question: {Limit(question, 1200)}";
        // The token estimate is a character-based approximation: a 3,200-character user prompt
        // gives (3,200 + 800) / 4 = 1,000 tokens.
        return new PromptPackage { SystemPrompt = LoadSystemPrompt(), UserPrompt = user, FullPromptPreview = "Grounded HelpBot request", EstimatedInputTokens = (user.Length + 800) / 4, MaxOutputTokens = 900, PromptFragmentsIncluded = results.Select(result => result.Article.Descriptor.Id).ToList() };
    }

    private async Task<HelpBotAnswer> AskTiaAsync(HelpSession session, string question, CancellationToken cancellationToken)
    {
        // Without an initialized runtime there is no documentation fallback for Tia, only a fixed
        // unavailable message.
        if (!_machine.IsInitialized)
        {
            return new HelpBotAnswer(
                "The eldeNor runtime is unavailable. Check the AI settings and try again.",
                true, Array.Empty<string>(), "TIA_RUNTIME_UNAVAILABLE");
        }

        try
        {
            // Prompt building sits inside the try, so an exception from TiaConversationPrompt also
            // maps to the unavailable answer.
            var package = TiaConversationPrompt.Build(session, question);
            var options = _optionsFactory.CreateDefaultLocalOptions();
            options.MaxTokens = Math.Min(options.MaxTokens, 900);
            options.WorkloadLeaseOwnedByCapabilityBroker = true;
            var result = await _broker.ExecuteAsync(
                EldeNorCapability.HelpBot,
                new EldeNorCapabilityRequestContext
                {
                    WorkloadId = $"help-{session.SessionId:N}", Purpose = "Ask Tia", LocalOnly = true, ConfiguredProviderIsLocal = true,
                    AllowExternalProvider = false, RequestedBackendAvailable = null, EstimatedInputTokens = package.EstimatedInputTokens,
                    ExecuteOperationAsync = async token => await _provider.GenerateAsync(package, options, token)
                }, cancellationToken);
            if (!_openSessions.Contains(session.SessionId))
                return new HelpBotAnswer(string.Empty, true, Array.Empty<string>(), "HELP_SESSION_CLOSED");

            // The answer lists no article ids because the Tia prompt is built without
            // documentation search.
            if (result.Payload is AiTaskResult ai && ai.Success && !string.IsNullOrWhiteSpace(ai.OutputText))
                return new HelpBotAnswer(ai.OutputText, false, Array.Empty<string>(), null);
            return new HelpBotAnswer(
                "The eldeNor runtime is unavailable. Check the AI settings and try again.",
                true, Array.Empty<string>(), "TIA_RUNTIME_UNAVAILABLE");
        }
        catch (OperationCanceledException)
        {
            return new HelpBotAnswer("The response was cancelled.", true, Array.Empty<string>(), "TIA_GENERATION_CANCELLED");
        }
        catch
        {
            return new HelpBotAnswer(
                "The eldeNor runtime is unavailable. Check the AI settings and try again.",
                true, Array.Empty<string>(), "TIA_RUNTIME_UNAVAILABLE");
        }
    }

    private HelpBotAnswer BuildFallback(HelpContext context, IReadOnlyList<HelpSearchResult> results, string failureCode)
    {
        var builder = new StringBuilder("Interactive help is currently unavailable. Local documentation is shown instead.\n\n");
        // FirstOrDefault stops at the first visible error whose code the catalog knows; errors
        // with unknown codes are skipped.
        var error = context.VisibleErrors.Select(item => _errors.Find(item.Code)).FirstOrDefault(item => item is not null);
        if (error is not null)
        {
            builder.AppendLine($"## {error.Title}").AppendLine(error.ShortExplanation).AppendLine().AppendLine("Recommended steps:");
            // Steps are numbered from 1 in catalog order.
            var index = 1; foreach (var step in error.RecommendedActions) builder.AppendLine($"{index++}. {step}");
        }
        else if (results.Count > 0)
        {
            // Without a known error, only the top-ranked article is shown, in full.
            builder.AppendLine($"## {results[0].Article.Descriptor.Title}").AppendLine(results[0].Article.Content);
        }
        else builder.AppendLine("Help information for this page is not available yet. Open Settings for configuration help or Free Chat for pedagogical questions.");
        // Trim removes the trailing newline left by AppendLine. All searched article ids are
        // reported, even those not shown.
        return new HelpBotAnswer(builder.ToString().Trim(), true, results.Select(result => result.Article.Descriptor.Id).ToList(), failureCode);
    }

    private static string LoadSystemPrompt()
    {
        // The path is resolved under the application base directory. If the file is absent, a
        // short built-in instruction is used instead.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Prompts", "HelpBot", "SystemPrompt.v1.txt");
        return File.Exists(path) ? File.ReadAllText(path) : "Answer only questions about using NorraVio, grounded in the supplied context and documentation.";
    }
    /// <summary>
    /// Null becomes empty and the text is trimmed before cutting: a 1,500-character question keeps
    /// only its first 1,200 characters.
    /// </summary>
    private static string Limit(string? text, int max) { var value = text?.Trim() ?? string.Empty; return value.Length <= max ? value : value[..max]; }
}
