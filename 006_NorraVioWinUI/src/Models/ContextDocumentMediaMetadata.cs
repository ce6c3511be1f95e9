/*
 * Reads and rewrites a documentMediaPending flag inside a JSON metadata string, treating null
 * metadata as an empty object; IsPending answers false when reading throws a JsonException or
 * InvalidOperationException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraVio.WinUI.Models;

public static class ContextDocumentMediaMetadata
{
    public static bool IsPending(string? metadata)
    {
        try
        {
            return JsonNode.Parse(metadata ?? "{}")?["documentMediaPending"]?.GetValue<bool>() ?? false;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    public static string SetPending(string? metadata, bool pending)
    {
        JsonObject root;
        try
        {
            // Valid JSON that is not an object, such as an array or null, is dropped for a fresh
            // object.
            root = JsonNode.Parse(metadata ?? "{}") as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            // Text that is not JSON is kept as a string under legacyMetadata.
            root = new JsonObject { ["legacyMetadata"] = metadata };
        }

        root["documentMediaPending"] = pending;
        return root.ToJsonString();
    }
}
