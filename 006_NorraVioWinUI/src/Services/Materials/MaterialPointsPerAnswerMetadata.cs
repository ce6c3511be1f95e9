/*
 * Reads and writes an optional pointsPerAnswer integer, limited to 1–100, inside a metadata JSON
 * object while keeping its other keys.
 */
using System.Text.Json.Nodes;

namespace NorraVio.WinUI.Services.Materials;

public static class MaterialPointsPerAnswerMetadata
{
    private const string Key = "pointsPerAnswer";

    public static int? Read(string? metadataJson)
    {
        try
        {
            var node = JsonNode.Parse(metadataJson ?? "{}")?[Key];
            var value = node?.GetValue<int>();
            // Invalid JSON, a non-integer value or a number outside 1–100 all read as null.
            return value is >= 1 and <= 100 ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string? Write(string? metadataJson, int? value)
    {
        JsonObject root;
        try
        {
            // Unparsable text or a non-object root is replaced by an empty object, which drops its
            // earlier content.
            root = JsonNode.Parse(metadataJson ?? "{}") as JsonObject ?? new JsonObject();
        }
        catch (Exception)
        {
            root = new JsonObject();
        }

        if (value is >= 1 and <= 100)
        {
            root[Key] = value.Value;
        }
        else
        {
            root.Remove(Key);
        }

        // Returns null instead of "{}" once no keys remain.
        return root.Count == 0 ? null : root.ToJsonString();
    }
}
