using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Sends prompts to an OpenAI-compatible local server (LM Studio, Ollama, a user-started
/// llama-server) at options.BaseUrl. The server's lifetime belongs to the user; this provider only
/// talks to it.
/// </summary>
public sealed class LMStudioProvider : IAiProvider
{
    private readonly HttpClient _httpClient;
    private readonly IRuntimeLoggingService _loggingService;

    public LMStudioProvider(HttpClient httpClient, IRuntimeLoggingService loggingService)
    {
        _httpClient = httpClient;
        _loggingService = loggingService;
    }

    public string ProviderName => "LM Studio / Local HTTP API";

    public async Task<AiTaskResult> GenerateAsync(
        PromptPackage promptPackage,
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        if (!TryBuildUri(options.BaseUrl, "chat/completions", out var endpoint))
        {
            return Failure(AiErrorKind.ProviderNotConfigured, "The local AI endpoint address is not valid.", promptPackage, options, 0);
        }

        if (options.AllowOnlyLocalEndpoints && !IsLocalEndpoint(endpoint))
        {
            return Failure(AiErrorKind.SafetyBlocked, "Safety blocked: the configured AI endpoint is not local.", promptPackage, options, 0);
        }

        if (promptPackage.Attachments.Any(attachment => attachment.Kind == AiInputAttachmentKind.Audio))
        {
            return Failure(AiErrorKind.ProviderCapabilityUnsupported, "The selected AI provider does not support audio transcription.", promptPackage, options, 0);
        }

        if (promptPackage.Attachments.Count > 0 && !options.SupportsImageUnderstanding)
        {
            return Failure(AiErrorKind.ProviderCapabilityUnsupported, "The selected AI provider does not support image understanding.", promptPackage, options, 0);
        }

        var requestBody = new Dictionary<string, object?>
        {
            ["messages"] = new object[]
            {
                new { role = "system", content = ControlledLlamaCppProvider.MergeSystemPrompt(promptPackage) },
                new { role = "user", content = await ControlledLlamaCppProvider.BuildUserContentAsync(promptPackage, cancellationToken) }
            },
            ["temperature"] = options.Temperature,
            ["max_tokens"] = options.MaxTokens,
            ["top_p"] = options.LocalHttpTopP,
            ["repeat_penalty"] = options.LocalHttpRepeatPenalty,
            ["stream"] = false
        };
        if (!string.IsNullOrWhiteSpace(options.ModelName))
        {
            requestBody["model"] = options.ModelName;
        }

        // A negative seed means "random", which is the server's default when no seed is sent.
        if (options.LocalHttpSeed >= 0)
        {
            requestBody["seed"] = options.LocalHttpSeed;
        }

        var stopwatch = Stopwatch.StartNew();
        using var timeoutCts = new CancellationTokenSource(options.Timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            using var response = await _httpClient.PostAsync(endpoint, JsonContent.Create(requestBody), linkedCts.Token);
            var responseText = await response.Content.ReadAsStringAsync(linkedCts.Token);
            stopwatch.Stop();
            if (!response.IsSuccessStatusCode)
            {
                var kind = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? AiErrorKind.AuthFailed
                    : AiErrorKind.ProviderRequestFailed;
                var detail = string.IsNullOrWhiteSpace(responseText) ? $"HTTP {(int)response.StatusCode}" : responseText;
                await _loggingService.LogProviderErrorAsync(ProviderName, $"HTTP {(int)response.StatusCode} from {endpoint.AbsoluteUri}", CancellationToken.None);
                return Failure(kind, AiErrorMessageFormatter.Format(AiErrorKind.ProviderRequestFailed, detail), promptPackage, options, (int)stopwatch.ElapsedMilliseconds);
            }

            return ParseCompletionResponse(responseText, promptPackage, options, (int)stopwatch.ElapsedMilliseconds, endpoint.AbsoluteUri);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var result = Failure(AiErrorKind.UserStopped, "Generation was canceled.", promptPackage, options, (int)stopwatch.ElapsedMilliseconds);
            result.IsCanceled = true;
            result.CancellationTokenCanceled = true;
            result.AiRequestCanceled = true;
            result.AiCancellationSource = "UserStop";
            return result;
        }
        catch (OperationCanceledException)
        {
            return Failure(AiErrorKind.Timeout, $"The local AI server did not answer within {(int)Math.Ceiling(options.Timeout.TotalSeconds)}s.", promptPackage, options, (int)stopwatch.ElapsedMilliseconds);
        }
        catch (JsonException)
        {
            return Failure(AiErrorKind.InvalidResponse, AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse), promptPackage, options, (int)stopwatch.ElapsedMilliseconds);
        }
        catch (HttpRequestException ex)
        {
            await _loggingService.LogProviderErrorAsync(ProviderName, ex.Message, CancellationToken.None);
            return Failure(AiErrorKind.ServerNotReachable, AiErrorMessageFormatter.Format(AiErrorKind.ServerNotReachable), promptPackage, options, (int)stopwatch.ElapsedMilliseconds);
        }
    }

    public async Task<IReadOnlyList<string>> GetAvailableModelsAsync(
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
        => (await GetAvailableModelsStatusAsync(options, cancellationToken)).Models;

    /// <summary>
    /// Connected is false when the server could not be reached or answered with an error; an
    /// empty list with Connected true means the server runs but has no model loaded.
    /// </summary>
    public async Task<(bool Connected, IReadOnlyList<string> Models)> GetAvailableModelsStatusAsync(
        AiProviderOptions options,
        CancellationToken cancellationToken = default)
    {
        if (!TryBuildUri(options.BaseUrl, "models", out var endpoint) ||
            (options.AllowOnlyLocalEndpoints && !IsLocalEndpoint(endpoint)))
        {
            return (false, Array.Empty<string>());
        }

        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return (false, Array.Empty<string>());
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var models = new List<string>();
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Array)
            {
                foreach (var model in data.EnumerateArray())
                {
                    if (model.ValueKind == JsonValueKind.Object &&
                        model.TryGetProperty("id", out var id) &&
                        id.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(id.GetString()))
                    {
                        models.Add(id.GetString()!);
                    }
                }
            }

            return (true, models);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return (false, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Asks LM Studio to unload the configured model. The server itself keeps running; a server
    /// without the unload endpoint (Ollama, llama-server) simply answers with an error, which is
    /// logged and ignored.
    /// </summary>
    public async Task UnloadModelAsync(AiProviderOptions options, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(options.ModelName) ||
            !Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri) ||
            (options.AllowOnlyLocalEndpoints && !IsLocalEndpoint(baseUri)))
        {
            return;
        }

        var endpoint = new Uri(baseUri, "/api/v1/models/unload");
        try
        {
            using var response = await _httpClient.PostAsync(endpoint, JsonContent.Create(new { instance_id = options.ModelName }), cancellationToken);
            await _loggingService.LogRuntimeEventAsync($"LM Studio model unload: model={options.ModelName}; status={(int)response.StatusCode}", cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            await _loggingService.LogRuntimeEventAsync($"LM Studio model unload skipped: {ex.GetType().Name}", CancellationToken.None);
        }
    }

    private AiTaskResult ParseCompletionResponse(string responseText, PromptPackage promptPackage, AiProviderOptions options, int durationMs, string endpoint)
    {
        using var document = JsonDocument.Parse(responseText);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("choices", out var choices) ||
            choices.ValueKind != JsonValueKind.Array ||
            choices.GetArrayLength() == 0 ||
            !choices[0].TryGetProperty("message", out var message) ||
            string.IsNullOrWhiteSpace(ControlledLlamaCppProvider.TryGetString(message, "content")))
        {
            var failure = Failure(AiErrorKind.InvalidResponse, AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse), promptPackage, options, durationMs);
            failure.ProviderDebugDetails += $"; endpoint={endpoint}; message.content=missing";
            return failure;
        }

        var outputText = ControlledLlamaCppProvider.TryGetString(message, "content")!.Trim();
        if (StudentFeedbackReasoningPolicy.Applies(options))
        {
            outputText = StudentFeedbackReasoningPolicy.FinalOnly(outputText);
            if (string.IsNullOrWhiteSpace(outputText))
            {
                return Failure(AiErrorKind.InvalidResponse, "The model did not return a separate final feedback response.", promptPackage, options, durationMs);
            }
        }

        var finishReason = ControlledLlamaCppProvider.TryGetString(choices[0], "finish_reason") ?? string.Empty;
        var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement : default;
        var promptTokens = ControlledLlamaCppProvider.TryGetInt(usage, "prompt_tokens") ?? promptPackage.EstimatedInputTokens;
        var completionTokens = ControlledLlamaCppProvider.TryGetInt(usage, "completion_tokens") ?? Math.Max(1, outputText.Length / 4);
        var outputLimitReached = finishReason.Equals("length", StringComparison.OrdinalIgnoreCase) ||
                                 (options.MaxTokens > 0 && completionTokens >= Math.Max(1, options.MaxTokens - 8));
        return new AiTaskResult
        {
            Success = true,
            OutputText = outputText,
            ErrorKind = AiErrorKind.None,
            PromptTokenEstimate = promptTokens,
            OutputTokenEstimate = completionTokens,
            ProviderName = ProviderName,
            ModelName = ControlledLlamaCppProvider.TryGetString(root, "model") ?? options.ModelName,
            ProviderDebugDetails = $"provider={ProviderName}; endpoint={endpoint}; durationMs={durationMs}; promptTokens={promptTokens}; completionTokens={completionTokens}; finishReason={finishReason}; OutputLimitReached={outputLimitReached}" +
                                   StudentFeedbackReasoningPolicy.Diagnostics(options),
            RequestDurationMs = durationMs,
            FinishReason = finishReason,
            OutputLimitReached = outputLimitReached,
            OutputTruncatedByMaxTokens = outputLimitReached
        };
    }

    private AiTaskResult Failure(AiErrorKind errorKind, string message, PromptPackage promptPackage, AiProviderOptions options, int durationMs)
        => new()
        {
            Success = false,
            ErrorKind = errorKind,
            ErrorMessage = message,
            PromptTokenEstimate = promptPackage.EstimatedInputTokens,
            ProviderName = ProviderName,
            ModelName = options.ModelName,
            RequestDurationMs = durationMs,
            TimeoutSeconds = errorKind == AiErrorKind.Timeout ? (int)options.Timeout.TotalSeconds : 0,
            ProviderDebugDetails = $"provider={ProviderName}; baseUrl={options.BaseUrl}; errorKind={errorKind}; contentLogged=false"
        };

    /// <summary>
    /// The base URL names the OpenAI-compatible root (".../v1"), so the route is appended to its
    /// path rather than resolved against it.
    /// </summary>
    private static bool TryBuildUri(string baseUrl, string route, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(baseUrl) ||
            !Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/" + route, UriKind.Absolute, out var built) ||
            (built.Scheme != Uri.UriSchemeHttp && built.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        uri = built;
        return true;
    }

    private static bool IsLocalEndpoint(Uri uri)
        => uri.IsLoopback;
}
