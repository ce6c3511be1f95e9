/*
 * Holds the JSON rules shared by the contracts. RepositoryJson reads and writes with one fixed
 * option set and checks for duplicate members before binding. CanonicalJson rewrites JSON into a
 * compact, key-sorted byte form used for signing and hashing. RepositoryContractSerializer binds a
 * policy or publication and then runs RepositoryContractValidator.Validate on it. CanonicalJson
 * reaches the option set through the internal SharedOptions, so changing those options can change
 * canonical bytes and invalidate existing signatures and canonical digests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using SoldeRen.Repository.Contracts.Models;

namespace SoldeRen.Repository.Contracts.Serialization;

public static class CanonicalJson
{
    public static byte[] SerializeToUtf8Bytes<T>(T value)
    {
        // Serializing to a JsonElement first uses the same shared options as reading, and lets
        // WriteElement reorder the members afterwards.
        var element = JsonSerializer.SerializeToElement(value, RepositoryJson.SharedOptions);
        return WriteCanonical(element);
    }

    public static string Serialize<T>(T value) => Encoding.UTF8.GetString(SerializeToUtf8Bytes(value));

    /// <summary>
    /// Canonicalizes arbitrary JSON bytes without binding them to a contract type; the default
    /// document options reject comments and trailing commas.
    /// </summary>
    public static byte[] Canonicalize(ReadOnlySpan<byte> utf8Json)
    {
        using var document = JsonDocument.Parse(utf8Json.ToArray());
        return WriteCanonical(document.RootElement);
    }

    private static byte[] WriteCanonical(JsonElement element)
    {
        using var buffer = new MemoryStream();
        // The writer must be disposed, which flushes it, before buffer.ToArray() runs; reading the
        // buffer inside the using block could return truncated bytes. JavaScriptEncoder.Default
        // escapes non-ASCII and HTML-sensitive characters, so that escaping is part of the
        // canonical form.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.Default, SkipValidation = false }))
        {
            WriteElement(writer, element);
        }
        return buffer.ToArray();
    }

    private static void WriteElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal order compares UTF-16 code units, so uppercase sorts before lowercase:
                // {"b":1,"Z":2,"a":3} is written as {"Z":2,"a":3,"b":1}.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteElement(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                // Array order is kept as it is; only object members are reordered.
                foreach (var item in element.EnumerateArray())
                    WriteElement(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers keep their original text, so 1, 1.0 and 1e0 stay distinct in canonical
                // output and hash differently.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: true);
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                // Reached only for JsonValueKind.Undefined, such as a default JsonElement.
                throw new JsonException($"Unsupported JSON value kind {element.ValueKind}.");
        }
    }
}

public static class RepositoryContractSerializer
{
    public static SoldeRen.Repository.Contracts.Policies.ModelSelectionPolicyV1 ParseModelSelectionPolicy(ReadOnlySpan<byte> utf8Json) =>
        Parse<SoldeRen.Repository.Contracts.Policies.ModelSelectionPolicyV1>(utf8Json, SoldeRen.Repository.Contracts.Validation.RepositoryContractValidator.Validate);

    public static SoldeRen.Repository.Contracts.Policies.ModelSelectionPolicyV1 ParseModelSelectionPolicy(string json) =>
        ParseModelSelectionPolicy(System.Text.Encoding.UTF8.GetBytes(json ?? throw new ArgumentNullException(nameof(json))));

    public static SoldeRen.Repository.Contracts.Policies.PromptInstructorsPolicyV1 ParsePromptInstructorsPolicy(ReadOnlySpan<byte> utf8Json) =>
        Parse<SoldeRen.Repository.Contracts.Policies.PromptInstructorsPolicyV1>(utf8Json, SoldeRen.Repository.Contracts.Validation.RepositoryContractValidator.Validate);

    public static SoldeRen.Repository.Contracts.Policies.PromptInstructorsPolicyV1 ParsePromptInstructorsPolicy(string json) =>
        ParsePromptInstructorsPolicy(System.Text.Encoding.UTF8.GetBytes(json ?? throw new ArgumentNullException(nameof(json))));

    public static SoldeRen.Repository.Contracts.Publications.PublicationV1 ParsePublication(ReadOnlySpan<byte> utf8Json) =>
        Parse<SoldeRen.Repository.Contracts.Publications.PublicationV1>(utf8Json, SoldeRen.Repository.Contracts.Validation.RepositoryContractValidator.Validate);

    public static SoldeRen.Repository.Contracts.Publications.PublicationV1 ParsePublication(string json) =>
        ParsePublication(System.Text.Encoding.UTF8.GetBytes(json ?? throw new ArgumentNullException(nameof(json))));

    public static byte[] SerializeCanonical<T>(T value) => CanonicalJson.SerializeToUtf8Bytes(value);

    /// <summary>
    /// Binds first and validates second. A shape error surfaces as JsonException, while a rule
    /// breach surfaces as RepositoryContractValidationException carrying all errors at once.
    /// </summary>
    private static T Parse<T>(ReadOnlySpan<byte> utf8Json, Func<T, SoldeRen.Repository.Contracts.Validation.ContractValidationResult> validate)
    {
        var value = RepositoryJson.Deserialize<T>(utf8Json);
        validate(value).ThrowIfInvalid();
        return value;
    }
}

public static class RepositoryJson
{
    internal static JsonSerializerOptions SharedOptions => OptionsInstance;
    /// <summary>
    /// Returns a copy, so callers can adjust it without altering the shared instance that canonical
    /// signing relies on.
    /// </summary>
    public static JsonSerializerOptions CreateSerializerOptions() => new(OptionsInstance);

    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json)
    {
        // The duplicate check runs on its own JsonDocument before binding, so the input is parsed
        // twice.
        RejectDuplicateObjectMembers(utf8Json);
        // For reference types, a top-level JSON null binds to null and is turned into
        // JsonException here.
        return JsonSerializer.Deserialize<T>(utf8Json, OptionsInstance)
            ?? throw new JsonException("Repository JSON deserialized to null for " + typeof(T).Name + ".");
    }

    public static T Deserialize<T>(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return Deserialize<T>(System.Text.Encoding.UTF8.GetBytes(json));
    }

    public static string Serialize<T>(T value, bool indented = false)
    {
        // Copies the options so that indentation never leaks into the shared instance.
        var options = new JsonSerializerOptions(OptionsInstance) { WriteIndented = indented };
        return JsonSerializer.Serialize(value, options);
    }

    private static readonly JsonSerializerOptions OptionsInstance = CreateOptions();

    /// <summary>
    /// Member names are camelCase and matched case-sensitively, unknown members fail binding, and
    /// nulls are left out on write. Enums travel as camelCase strings with integer values refused,
    /// so a 0 in place of an enum name is a JsonException.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() =>
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            WriteIndented = false,
            MaxDepth = 64,
            Converters =
            {
                new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false)
            }
        };

    private static void RejectDuplicateObjectMembers(ReadOnlySpan<byte> utf8Json)
    {
        // A strict parse: comments and trailing commas raise JsonException, and nesting deeper
        // than 64 levels fails here, before the walk.
        using var document = JsonDocument.Parse(utf8Json.ToArray(), new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64
        });
        RejectDuplicateObjectMembers(document.RootElement, "$", 0);
    }


    private static void RejectDuplicateObjectMembers(JsonElement element, string path, int depth)
    {
        // Depth counts the root as 0 and grows by one per object member or array item.
        if (depth > 64) throw new JsonException("Repository JSON exceeds the maximum nesting depth.");
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException($"Duplicate JSON member '{property.Name}' at {path} is forbidden by the repository contract.");
                RejectDuplicateObjectMembers(property.Value, path + "." + property.Name, depth + 1);
            }
            return;
        }
        if (element.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in element.EnumerateArray())
            {
                RejectDuplicateObjectMembers(item, $"{path}[{index}]", depth + 1);
                index++;
            }
        }
    }
}
