using System.Text.Json.Nodes;

namespace LlamaServerStandIn;

/// <summary>
/// The parts of a /v1/chat/completions or /completion body the stand-in answers from.
/// </summary>
public sealed class ChatRequest
{
    public string LastUserMessage { get; set; } = string.Empty;
    public string AllText { get; set; } = string.Empty;
    public int ImageCount { get; set; }
    public int MaxTokens { get; set; } = -1;
    public bool Stream { get; set; }
    public bool WantsJson { get; set; }
    public JsonNode? Schema { get; set; }
    public string Model { get; set; } = string.Empty;
    public double Temperature { get; set; } = 0.8;

    /// <summary>
    /// Reads the messages of an OpenAI-style chat body. Content is a string or a list of parts
    /// ({"type":"text","text":...} and {"type":"image_url",...}), as ControlledLlamaCppProvider
    /// sends it.
    /// </summary>
    public static ChatRequest FromChat(JsonObject body, out string error)
    {
        error = string.Empty;
        var request = ReadCommon(body);
        if (body["messages"] is not JsonArray messages || messages.Count == 0)
        {
            error = "'messages' is required and must be a non-empty array";
            return request;
        }

        var allText = new List<string>();
        foreach (var message in messages.OfType<JsonObject>())
        {
            var role = message["role"] is JsonValue roleValue && roleValue.TryGetValue<string>(out var roleName) ? roleName : string.Empty;
            var text = ReadContent(message["content"], out var images);
            request.ImageCount += images;
            allText.Add(text);
            if (role == "user")
            {
                request.LastUserMessage = text;
            }
        }

        request.AllText = string.Join("\n", allText);
        request.MaxTokens = ReadInt(body, "max_tokens") ?? ReadInt(body, "max_completion_tokens") ?? ReadInt(body, "n_predict") ?? -1;
        return request;
    }

    /// <summary>
    /// Reads the native llama.cpp /completion body: a prompt string (or a list of strings) and
    /// n_predict.
    /// </summary>
    public static ChatRequest FromCompletion(JsonObject body, out string error)
    {
        error = string.Empty;
        var request = ReadCommon(body);
        request.LastUserMessage = body["prompt"] switch
        {
            JsonValue value when value.TryGetValue<string>(out var text) => text,
            JsonArray parts => string.Join(" ", parts.Select(part => part is JsonValue partValue && partValue.TryGetValue<string>(out var partText) ? partText : part?.ToJsonString() ?? string.Empty)),
            _ => null
        } ?? string.Empty;
        if (body["prompt"] is null)
        {
            error = "\"prompt\" must be provided";
        }

        request.AllText = request.LastUserMessage;
        request.MaxTokens = ReadInt(body, "n_predict") ?? ReadInt(body, "max_tokens") ?? -1;
        return request;
    }

    private static ChatRequest ReadCommon(JsonObject body)
    {
        var request = new ChatRequest
        {
            Stream = body["stream"] is JsonValue stream && stream.TryGetValue<bool>(out var streaming) && streaming,
            Model = body["model"] is JsonValue model && model.TryGetValue<string>(out var modelName) ? modelName : string.Empty,
            Temperature = body["temperature"] is JsonValue temperature && temperature.TryGetValue<double>(out var value) ? value : 0.8
        };

        // OpenAI response_format: {"type":"json_schema","json_schema":{"schema":{...}}} or
        // {"type":"json_object"[,"schema":{...}]}; llama.cpp's own fields: "json_schema" and "grammar".
        if (body["response_format"] is JsonObject format && format["type"] is JsonValue formatType && formatType.TryGetValue<string>(out var typeName))
        {
            if (typeName == "json_schema")
            {
                request.WantsJson = true;
                request.Schema = (format["json_schema"] as JsonObject)?["schema"] ?? format["schema"];
            }
            else if (typeName == "json_object")
            {
                request.WantsJson = true;
                request.Schema = format["schema"];
            }
        }

        if (body["json_schema"] is JsonObject schema)
        {
            request.WantsJson = true;
            request.Schema = schema;
        }

        // A grammar that is not blank only switches the answer to JSON here; llama-server compiles
        // the grammar and constrains sampling to it.
        if (body["grammar"] is JsonValue grammar && grammar.TryGetValue<string>(out var grammarText) && grammarText.Trim().Length > 0)
        {
            request.WantsJson = true;
        }

        return request;
    }

    private static string ReadContent(JsonNode? content, out int images)
    {
        images = 0;
        if (content is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        if (content is not JsonArray parts)
        {
            return string.Empty;
        }

        var texts = new List<string>();
        foreach (var part in parts.OfType<JsonObject>())
        {
            var type = part["type"] is JsonValue typeValue && typeValue.TryGetValue<string>(out var typeName) ? typeName : string.Empty;
            if (type == "text" && part["text"] is JsonValue partText && partText.TryGetValue<string>(out var partString))
            {
                texts.Add(partString);
            }
            else if (type is "image_url" or "input_audio")
            {
                images++;
            }
        }

        return string.Join("\n", texts);
    }

    private static int? ReadInt(JsonObject body, string name)
        => body[name] is JsonValue value && value.TryGetValue<double>(out var number) ? (int)Math.Clamp(number, int.MinValue, int.MaxValue) : null;
}
