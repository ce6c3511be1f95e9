/*
 * Detects sensitive content for support snapshots. ContainsSensitiveNameOrValue keeps only the
 * letters and digits of a text, lowercased, and looks for any listed term as a substring.
 * ValidateJson walks a JSON document and reports each matching property name, matching string
 * value or overlong string, with its path.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Startup;

public static class SupportSnapshotPrivacyGuard
{
    private static readonly string[] SensitiveTerms =
    [
        "password", "secret", "token", "apikey", "privatekey", "licensecode", "authorization",
        "cookie", "prompt", "transcript", "studentname", "studentwork", "teachingcontent",
        "recoverypayload", "entitlementdocument", "devicebindingmaterial", "vmk", "pek", "dpapi", "transferpassword"
    ];

    public static IReadOnlyList<string> ValidateJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        var failures = new List<string>();
        Walk(document.RootElement, "$", failures);
        return failures;
    }

    public static bool ContainsSensitiveNameOrValue(string value)
    {
        // Dropping separators lets "API_Key" or "private-key" match. Substring matching also flags
        // longer words that contain a term, such as "tokenizer".
        var normalized = new string(value.Where(ch => char.IsLetterOrDigit(ch)).Select(char.ToLowerInvariant).ToArray());
        return SensitiveTerms.Any(normalized.Contains);
    }

    private static void Walk(JsonElement element, string path, List<string> failures)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    if (ContainsSensitiveNameOrValue(property.Name)) failures.Add($"SensitiveField:{path}.{property.Name}");
                    Walk(property.Value, $"{path}.{property.Name}", failures);
                }
                break;
            case JsonValueKind.Array:
                var index = 0;
                // Array elements get zero-based indexes in the path, for example $.items[2].
                foreach (var child in element.EnumerateArray()) Walk(child, $"{path}[{index++}]", failures);
                break;
            case JsonValueKind.String:
                var value = element.GetString() ?? string.Empty;
                // A string over 4096 characters is reported and still checked for terms. Numbers,
                // booleans and nulls are not checked.
                if (value.Length > 4096) failures.Add($"ValueTooLong:{path}");
                if (ContainsSensitiveNameOrValue(value)) failures.Add($"SensitiveValue:{path}");
                break;
        }
    }
}
