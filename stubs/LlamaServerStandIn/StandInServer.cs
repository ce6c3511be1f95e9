/*
 * Serves the llama-server HTTP endpoints from an HttpListener. RunAsync hands each request to
 * HandleAsync, which routes it; completions are parsed by ChatRequest, answered through
 * AnswerBuilder and PromptShape, and sent back as JSON or as server-sent events. No model runs, so
 * every number in a reply is computed from the request text.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlamaServerStandIn;

/// <summary>
/// The HTTP side of llama-server that the app talks to: GET /health, GET /v1/models (and
/// /models), POST /completion and POST /v1/chat/completions (and /chat/completions), each with
/// llama-server's response shape, streaming as server-sent events when the body sets "stream".
/// It listens on 127.0.0.1 only.
/// </summary>
public sealed class StandInServer
{
    private static readonly JsonSerializerOptions WriteOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly ServerOptions _options;
    private readonly HttpListener _listener = new();
    private readonly long _startedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public StandInServer(ServerOptions options) => _options = options;

    public void Start()
    {
        // Both prefixes bind 127.0.0.1 only; the second lets clients that address the server as
        // "localhost" (the LM Studio preset does) match by their Host header.
        _listener.Prefixes.Add($"http://127.0.0.1:{_options.Port}/");
        _listener.Prefixes.Add($"http://localhost:{_options.Port}/");
        _listener.Start();
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(_listener.Stop);
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            // Each request gets its own task, with no limit on how many run at once; llama-server
            // queues requests onto a fixed number of slots, while id_slot is always 0 here.
            _ = Task.Run(() => HandleAsync(context), CancellationToken.None);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
            Console.Error.WriteLine($"request: {request.HttpMethod} {path}");
            switch (request.HttpMethod, path)
            {
                case ("GET", "/health"):
                    await WriteJsonAsync(response, 200, new JsonObject { ["status"] = "ok" }).ConfigureAwait(false);
                    break;
                case ("GET", "/v1/models"):
                case ("GET", "/models"):
                    await WriteJsonAsync(response, 200, BuildModels()).ConfigureAwait(false);
                    break;
                case ("POST", "/v1/chat/completions"):
                case ("POST", "/chat/completions"):
                    await HandleCompletionAsync(request, response, chat: true).ConfigureAwait(false);
                    break;
                case ("POST", "/completion"):
                    await HandleCompletionAsync(request, response, chat: false).ConfigureAwait(false);
                    break;
                default:
                    await WriteErrorAsync(response, 404, "File Not Found", "not_found_error").ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away mid-answer; nothing is left to tell it.
        }
        finally
        {
            try { response.Close(); } catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    private async Task HandleCompletionAsync(HttpListenerRequest request, HttpListenerResponse response, bool chat)
    {
        var stopwatch = Stopwatch.StartNew();
        JsonObject? body;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(await reader.ReadToEndAsync().ConfigureAwait(false)) as JsonObject;
        }
        catch (JsonException exception)
        {
            await WriteErrorAsync(response, 400, "Failed to parse the request body as JSON: " + exception.Message, "invalid_request_error").ConfigureAwait(false);
            return;
        }

        if (body is null)
        {
            await WriteErrorAsync(response, 400, "The request body must be a JSON object", "invalid_request_error").ConfigureAwait(false);
            return;
        }

        var parsed = chat ? ChatRequest.FromChat(body, out var error) : ChatRequest.FromCompletion(body, out error);
        if (error.Length > 0)
        {
            await WriteErrorAsync(response, 400, error, "invalid_request_error").ConfigureAwait(false);
            return;
        }

        if (parsed.ImageCount > 0 && _options.MmprojPath.Length == 0)
        {
            await WriteErrorAsync(response, 500, "image input is not supported - hint: if this is unexpected, you may need to provide the mmproj", "server_error").ConfigureAwait(false);
            return;
        }

        // The prompt size is an estimate from the text plus a fixed count for each image or audio
        // part. It is not the model tokenizer's count that llama-server checks against the
        // context.
        var promptTokens = AnswerBuilder.EstimateTokens(parsed.AllText) + parsed.ImageCount * 256;
        if (promptTokens >= _options.ContextSize)
        {
            await WriteJsonAsync(response, 400, new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = 400,
                    ["message"] = $"the request exceeds the available context size ({promptTokens} tokens, context {_options.ContextSize}), try increasing it",
                    ["type"] = "exceed_context_size_error",
                    ["n_prompt_tokens"] = promptTokens,
                    ["n_ctx"] = _options.ContextSize
                }
            }).ConfigureAwait(false);
            return;
        }

        // The whole answer is built before any byte is sent. A streamed reply therefore arrives as
        // fast as it can be written, not token by token as llama-server samples it.
        var answer = parsed.WantsJson
            ? AnswerBuilder.BuildJson(parsed.LastUserMessage, parsed.Schema)
            : PromptShape.Headings(parsed.AllText) is { Count: > 0 } headings
            ? AnswerBuilder.BuildSectioned(parsed.LastUserMessage, headings)
            : PromptShape.JsonExample(parsed.AllText) is { } example
            ? AnswerBuilder.BuildFromExample(parsed.LastUserMessage, example)
            : AnswerBuilder.BuildText(parsed.LastUserMessage, parsed.MaxTokens);
        var elapsedMs = Math.Max(0.001, stopwatch.Elapsed.TotalMilliseconds);
        var timings = BuildTimings(promptTokens, answer.CompletionTokens, elapsedMs);
        var model = parsed.Model.Length > 0 ? parsed.Model : _options.ModelId;
        if (parsed.Stream)
        {
            await StreamAsync(response, chat, parsed, answer, model, promptTokens, timings).ConfigureAwait(false);
            return;
        }

        await WriteJsonAsync(response, 200, chat
            ? BuildChatResponse(answer, model, promptTokens, timings)
            : BuildCompletionResponse(answer, parsed, promptTokens, timings, answer.Content, stop: true)).ConfigureAwait(false);
    }

    private JsonObject BuildChatResponse(Answer answer, string model, int promptTokens, JsonObject timings)
        => new()
        {
            ["choices"] = new JsonArray(new JsonObject
            {
                ["finish_reason"] = answer.Truncated ? "length" : "stop",
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer.Content }
            }),
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["system_fingerprint"] = "b0-stand-in",
            ["object"] = "chat.completion",
            ["usage"] = BuildUsage(promptTokens, answer.CompletionTokens),
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["timings"] = timings
        };

    private JsonObject BuildCompletionResponse(Answer answer, ChatRequest request, int promptTokens, JsonObject? timings, string content, bool stop)
    {
        var result = new JsonObject
        {
            ["index"] = 0,
            ["content"] = content,
            ["id_slot"] = 0,
            ["stop"] = stop
        };
        if (!stop)
        {
            return result;
        }

        result["model"] = _options.ModelId;
        result["tokens_predicted"] = answer.CompletionTokens;
        result["tokens_evaluated"] = promptTokens;
        result["generation_settings"] = new JsonObject
        {
            ["n_ctx"] = _options.ContextSize,
            ["n_predict"] = request.MaxTokens,
            ["model"] = _options.ModelId,
            ["temperature"] = request.Temperature,
            ["stream"] = request.Stream
        };
        result["prompt"] = request.LastUserMessage;
        result["has_new_line"] = answer.Content.Contains('\n');
        // These values are fixed here: truncated is always false, stopping_word is empty and
        // tokens_cached is 0. llama-server reports prompt truncation, the matched stop word and
        // cache reuse.
        result["truncated"] = false;
        result["stop_type"] = answer.Truncated ? "limit" : "eos";
        result["stopping_word"] = string.Empty;
        result["tokens_cached"] = 0;
        result["timings"] = timings;
        return result;
    }

    private async Task StreamAsync(HttpListenerResponse response, bool chat, ChatRequest request, Answer answer, string model, int promptTokens, JsonObject timings)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        response.Headers["Cache-Control"] = "no-cache";
        var output = response.OutputStream;
        if (!chat)
        {
            foreach (var piece in answer.Pieces)
            {
                await WriteEventAsync(output, BuildCompletionResponse(answer, request, promptTokens, null, piece, stop: false).ToJsonString(WriteOptions)).ConfigureAwait(false);
            }

            await WriteEventAsync(output, BuildCompletionResponse(answer, request, promptTokens, timings, string.Empty, stop: true).ToJsonString(WriteOptions)).ConfigureAwait(false);
            return;
        }

        var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        JsonObject Chunk(JsonObject delta, string? finishReason) => new()
        {
            ["choices"] = new JsonArray(new JsonObject { ["finish_reason"] = finishReason, ["index"] = 0, ["delta"] = delta }),
            ["created"] = created,
            ["id"] = id,
            ["model"] = model,
            ["system_fingerprint"] = "b0-stand-in",
            ["object"] = "chat.completion.chunk"
        };

        await WriteEventAsync(output, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = null }, null).ToJsonString(WriteOptions)).ConfigureAwait(false);
        foreach (var piece in answer.Pieces)
        {
            await WriteEventAsync(output, Chunk(new JsonObject { ["content"] = piece }, null).ToJsonString(WriteOptions)).ConfigureAwait(false);
        }

        var last = Chunk(new JsonObject(), answer.Truncated ? "length" : "stop");
        last["usage"] = BuildUsage(promptTokens, answer.CompletionTokens);
        last["timings"] = timings;
        await WriteEventAsync(output, last.ToJsonString(WriteOptions)).ConfigureAwait(false);
        await WriteEventAsync(output, "[DONE]").ConfigureAwait(false);
    }

    private static async Task WriteEventAsync(Stream output, string data)
    {
        var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
        await output.WriteAsync(bytes).ConfigureAwait(false);
        await output.FlushAsync().ConfigureAwait(false);
    }

    private JsonObject BuildModels()
    {
        // n_ctx_train reports the --ctx-size value (4096 when it is absent or 0), not the training
        // context llama-server reads from the model file. size, digest and modified_at are left
        // empty.
        var capabilities = _options.MmprojPath.Length > 0 ? new JsonArray("completion", "multimodal") : new JsonArray("completion");
        return new JsonObject
        {
            ["models"] = new JsonArray(new JsonObject
            {
                ["name"] = _options.ModelId,
                ["model"] = _options.ModelId,
                ["modified_at"] = string.Empty,
                ["size"] = string.Empty,
                ["digest"] = string.Empty,
                ["type"] = "model",
                ["description"] = string.Empty,
                ["tags"] = new JsonArray(string.Empty),
                ["capabilities"] = capabilities,
                ["parameters"] = string.Empty,
                ["details"] = new JsonObject { ["format"] = "gguf" }
            }),
            ["object"] = "list",
            ["data"] = new JsonArray(new JsonObject
            {
                ["id"] = _options.ModelId,
                ["object"] = "model",
                ["created"] = _startedUnix,
                ["owned_by"] = "llamacpp",
                ["meta"] = new JsonObject { ["n_ctx_train"] = _options.ContextSize }
            })
        };
    }

    private static JsonObject BuildUsage(int promptTokens, int completionTokens)
        => new()
        {
            ["completion_tokens"] = completionTokens,
            ["prompt_tokens"] = promptTokens,
            ["total_tokens"] = promptTokens + completionTokens
        };

    /// <summary>
    /// The measured time is split evenly between prompt and generation; the rates follow from it.
    /// </summary>
    private static JsonObject BuildTimings(int promptTokens, int completionTokens, double elapsedMs)
    {
        var half = elapsedMs / 2;
        return new JsonObject
        {
            ["prompt_n"] = promptTokens,
            ["prompt_ms"] = half,
            ["prompt_per_token_ms"] = promptTokens > 0 ? half / promptTokens : 0,
            ["prompt_per_second"] = promptTokens * 1000 / half,
            ["predicted_n"] = completionTokens,
            ["predicted_ms"] = half,
            ["predicted_per_token_ms"] = completionTokens > 0 ? half / completionTokens : 0,
            ["predicted_per_second"] = completionTokens * 1000 / half
        };
    }

    private static Task WriteErrorAsync(HttpListenerResponse response, int status, string message, string type)
        => WriteJsonAsync(response, status, new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["type"] = type }
        });

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(WriteOptions));
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
    }
}
