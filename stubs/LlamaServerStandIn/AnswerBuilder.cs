/*
 * Answers are built from the words of the last user message rather than generated by a model.
 * Apart from date, time and GUID values, the same request always gives the same content. Token
 * counts come from a four-characters-a-token estimate or from one count per word, not from a
 * tokenizer.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlamaServerStandIn;

/// <summary>
/// Builds the answer from the request alone. A request that asks for JSON (a schema, json_object
/// or a grammar) gets a minimal instance of the schema whose strings are words of the last user
/// message; one whose prompt shows the shape it wants (PromptShape) gets that shape filled with
/// such words; any other request gets a short text made of that message's words. Nothing is canned.
/// </summary>
public static partial class AnswerBuilder
{
    private const int MaxTextWords = 24;
    private const int WordsPerString = 3;
    private const int MaxDepth = 24;
    private const int SectionWords = 8;

    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{M}\p{N}'’-]*")]
    private static partial Regex WordPattern();

    public static IReadOnlyList<string> Words(string text) => WordPattern().Matches(text).Select(match => match.Value).ToList();

    /// <summary>
    /// A rough token count, about four characters a token, as the app's own estimates assume.
    /// </summary>
    public static int EstimateTokens(string text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    public static Answer BuildText(string lastUserMessage, int maxTokens)
    {
        var words = Words(lastUserMessage).Take(MaxTextWords).ToList();
        if (words.Count == 0)
        {
            words = ["(the", "last", "user", "message", "has", "no", "words)"];
        }

        // The limit counts words here, each reported as one token, whereas a model server counts
        // tokenizer tokens.
        var truncated = maxTokens > 0 && words.Count > maxTokens;
        if (truncated)
        {
            words = words.Take(maxTokens).ToList();
        }

        words[0] = char.ToUpper(words[0][0], CultureInfo.InvariantCulture) + words[0][1..];
        var pieces = words.Select((word, index) => index == 0 ? word : " " + word).ToList();
        if (!truncated)
        {
            pieces[^1] += ".";
        }

        return new Answer(string.Concat(pieces), pieces, pieces.Count, truncated);
    }

    /// <summary>
    /// JSON is never cut at max_tokens, so a schema request always yields a parseable instance.
    /// </summary>
    public static Answer BuildJson(string lastUserMessage, JsonNode? schema)
    {
        // A model server stops generating at max_tokens even in the middle of a JSON document.
        // This builder returns the whole instance regardless.
        var source = SourceOf(lastUserMessage);
        var instance = schema is null
            ? new JsonObject { ["answer"] = source.Take(MaxTextWords) }
            : new InstanceWriter(schema, source).Write(schema, 0);
        return JsonAnswer(instance);
    }

    /// <summary>
    /// An instance of a JSON example from the prompt: keys and nesting kept, one item per example
    /// array, numbers, booleans and nulls kept, strings made of words of the last user message.
    /// </summary>
    public static Answer BuildFromExample(string lastUserMessage, JsonObject example)
        => JsonAnswer(Instance(example, SourceOf(lastUserMessage)));

    /// <summary>
    /// Exactly the requested headings, each followed by one line of words of the last user message.
    /// </summary>
    public static Answer BuildSectioned(string lastUserMessage, IReadOnlyList<string> headings)
    {
        var source = SourceOf(lastUserMessage);
        var content = string.Join("\n\n", headings.Select(heading => $"# {heading}\n{Sentence(source.Take(SectionWords))}"));
        return new Answer(content, Chunk(content, 16), Math.Max(1, EstimateTokens(content)), false);
    }

    private static WordSource SourceOf(string lastUserMessage)
    {
        var words = Words(lastUserMessage);
        return new WordSource(words.Count == 0 ? ["text"] : words);
    }

    private static string Sentence(string words) => char.ToUpper(words[0], CultureInfo.InvariantCulture) + words[1..] + ".";

    private static JsonNode? Instance(JsonNode? example, WordSource words) => example switch
    {
        JsonObject node => new JsonObject(node.Select(property => KeyValuePair.Create(property.Key, Instance(property.Value, words)))),
        JsonArray items => items.Count == 0 ? new JsonArray() : new JsonArray(Instance(items[0], words)),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => JsonValue.Create(words.Take(WordsPerString)),
        _ => example?.DeepClone()
    };

    private static Answer JsonAnswer(JsonNode? instance)
    {
        var content = instance?.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "null";
        var pieces = Chunk(content, 16);
        return new Answer(content, pieces, Math.Max(1, EstimateTokens(content)), false);
    }

    private static List<string> Chunk(string text, int size)
    {
        var pieces = new List<string>();
        for (var start = 0; start < text.Length; start += size)
        {
            pieces.Add(text.Substring(start, Math.Min(size, text.Length - start)));
        }

        return pieces;
    }

    private sealed class WordSource(IReadOnlyList<string> words)
    {
        private int _next;

        public string Take(int count)
        {
            var taken = new StringBuilder();
            for (var index = 0; index < Math.Min(count, words.Count); index++)
            {
                if (taken.Length > 0)
                {
                    taken.Append(' ');
                }

                taken.Append(words[_next % words.Count]);
                _next++;
            }

            return taken.ToString();
        }

        public string TakeOne() => Take(1);
    }

    private sealed class InstanceWriter(JsonNode root, WordSource words)
    {
        public JsonNode? Write(JsonNode? schema, int depth)
        {
            if (depth > MaxDepth)
            {
                return null;
            }

            if (schema is JsonValue booleanSchema && booleanSchema.TryGetValue<bool>(out _))
            {
                return JsonValue.Create(words.Take(WordsPerString));
            }

            if (schema is not JsonObject node)
            {
                return JsonValue.Create(words.Take(WordsPerString));
            }

            if (node["$ref"] is JsonValue reference && reference.TryGetValue<string>(out var pointer))
            {
                return Write(Resolve(pointer), depth + 1);
            }

            if (node.TryGetPropertyValue("const", out var constant))
            {
                return constant?.DeepClone();
            }

            if (node["enum"] is JsonArray values && values.Count > 0)
            {
                return values[0]?.DeepClone();
            }

            if ((node["anyOf"] ?? node["oneOf"]) is JsonArray options && options.Count > 0)
            {
                var option = options.FirstOrDefault(candidate => !IsNullSchema(candidate)) ?? options[0];
                return Write(option, depth + 1);
            }

            if (node["allOf"] is JsonArray parts && parts.Count > 0)
            {
                return Write(Merge(node, parts, depth), depth + 1);
            }

            return TypeOf(node) switch
            {
                "object" => WriteObject(node, depth),
                "array" => WriteArray(node, depth),
                "integer" or "number" => JsonValue.Create(SmallInteger(node)),
                "boolean" => JsonValue.Create(true),
                "null" => null,
                _ => JsonValue.Create(WriteString(node))
            };
        }

        private JsonObject WriteObject(JsonObject node, int depth)
        {
            var instance = new JsonObject();
            if (node["properties"] is JsonObject properties)
            {
                foreach (var (name, property) in properties)
                {
                    instance[name] = Write(property, depth + 1);
                }
            }

            if (node["required"] is JsonArray required)
            {
                foreach (var name in required.Select(item => item?.GetValue<string>()).OfType<string>().Where(name => !instance.ContainsKey(name)))
                {
                    instance[name] = node["additionalProperties"] is JsonObject extra ? Write(extra, depth + 1) : JsonValue.Create(words.Take(WordsPerString));
                }
            }

            if (instance.Count == 0 && node["additionalProperties"] is JsonObject valueSchema)
            {
                instance[words.TakeOne()] = Write(valueSchema, depth + 1);
            }

            return instance;
        }

        private JsonArray WriteArray(JsonObject node, int depth)
        {
            var instance = new JsonArray();
            if (node["prefixItems"] is JsonArray prefixItems && prefixItems.Count > 0)
            {
                foreach (var item in prefixItems)
                {
                    instance.Add(Write(item, depth + 1));
                }

                return instance;
            }

            var count = Math.Max(1, ReadInt(node, "minItems") ?? 1);
            if (ReadInt(node, "maxItems") is { } maxItems)
            {
                count = Math.Min(count, maxItems);
            }

            for (var index = 0; index < count; index++)
            {
                instance.Add(Write(node["items"], depth + 1));
            }

            return instance;
        }

        private string WriteString(JsonObject node)
        {
            var format = node["format"] is JsonValue formatValue && formatValue.TryGetValue<string>(out var text) ? text : string.Empty;
            var value = format switch
            {
                "date" => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "date-time" => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                "time" => DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                "email" => words.TakeOne().ToLowerInvariant() + "@example.org",
                "uri" or "url" => "https://example.org/" + Uri.EscapeDataString(words.TakeOne().ToLowerInvariant()),
                "uuid" => Guid.NewGuid().ToString(),
                _ => words.Take(WordsPerString)
            };
            var minLength = ReadInt(node, "minLength") ?? 0;
            while (value.Length < minLength)
            {
                value += " " + words.TakeOne();
            }

            if (ReadInt(node, "maxLength") is { } maxLength && value.Length > maxLength)
            {
                value = value[..Math.Max(0, maxLength)].TrimEnd();
            }

            return value;
        }

        private static long SmallInteger(JsonObject node)
        {
            long value = 1;
            if (ReadDouble(node, "minimum") is { } minimum)
            {
                value = Math.Max(value, (long)Math.Ceiling(minimum));
            }

            if (ReadDouble(node, "exclusiveMinimum") is { } exclusiveMinimum)
            {
                value = Math.Max(value, (long)Math.Floor(exclusiveMinimum) + 1);
            }

            if (ReadDouble(node, "maximum") is { } maximum)
            {
                value = Math.Min(value, (long)Math.Floor(maximum));
            }

            if (ReadDouble(node, "exclusiveMaximum") is { } exclusiveMaximum)
            {
                value = Math.Min(value, (long)Math.Ceiling(exclusiveMaximum) - 1);
            }

            return value;
        }

        private static string TypeOf(JsonObject node)
        {
            var type = node["type"];
            if (type is JsonValue single && single.TryGetValue<string>(out var name))
            {
                return name;
            }

            if (type is JsonArray many && many.Count > 0)
            {
                var names = many.Select(item => item?.GetValue<string>()).OfType<string>().ToList();
                return names.FirstOrDefault(item => item != "null") ?? "null";
            }

            if (node.ContainsKey("properties") || node.ContainsKey("required") || node.ContainsKey("additionalProperties"))
            {
                return "object";
            }

            return node.ContainsKey("items") || node.ContainsKey("prefixItems") ? "array" : "string";
        }

        private JsonObject Merge(JsonObject node, JsonArray parts, int depth)
        {
            var merged = new JsonObject { ["type"] = "object" };
            var properties = new JsonObject();
            var required = new JsonArray();
            foreach (var part in parts.Append(node))
            {
                var resolved = part is JsonObject partObject && partObject["$ref"] is JsonValue reference && reference.TryGetValue<string>(out var pointer) ? Resolve(pointer) : part;
                if (resolved is not JsonObject partSchema)
                {
                    continue;
                }

                if (partSchema["type"] is JsonValue partType && partType.TryGetValue<string>(out var typeName) && typeName != "object")
                {
                    // allOf over a non-object type narrows that type; its first such part is used.
                    var copy = partSchema.DeepClone().AsObject();
                    copy.Remove("allOf");
                    return copy;
                }

                if (partSchema["properties"] is JsonObject partProperties)
                {
                    foreach (var (name, property) in partProperties)
                    {
                        properties[name] = property?.DeepClone();
                    }
                }

                if (partSchema["required"] is JsonArray partRequired)
                {
                    foreach (var name in partRequired)
                    {
                        required.Add(name?.DeepClone());
                    }
                }
            }

            merged["properties"] = properties;
            merged["required"] = required;
            return merged;
        }

        private JsonNode? Resolve(string pointer)
        {
            if (!pointer.StartsWith('#'))
            {
                return null;
            }

            JsonNode? current = root;
            foreach (var segment in pointer[1..].Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var key = Uri.UnescapeDataString(segment).Replace("~1", "/").Replace("~0", "~");
                current = current switch
                {
                    JsonObject objectNode => objectNode[key],
                    JsonArray arrayNode when int.TryParse(key, out var index) && index < arrayNode.Count => arrayNode[index],
                    _ => null
                };
            }

            return current;
        }

        private static bool IsNullSchema(JsonNode? schema)
            => schema is JsonObject node && node["type"] is JsonValue type && type.TryGetValue<string>(out var name) && name == "null";

        private static int? ReadInt(JsonObject node, string name)
            => ReadDouble(node, name) is { } value ? (int)Math.Clamp(value, 0, 1000) : null;

        private static double? ReadDouble(JsonObject node, string name)
            => node[name] is JsonValue value && value.TryGetValue<double>(out var number) ? number : null;
    }
}
