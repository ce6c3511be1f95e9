/*
 * Loads error help entries once, from Assets/Help/errors.json under the app base directory, into a
 * case-insensitive lookup by code. Find then answers each query from that in-memory table without
 * touching the file again.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed class ErrorHelpCatalog : IErrorHelpCatalog
{
    private readonly IReadOnlyDictionary<string, ErrorHelpEntry> _entries;

    public ErrorHelpCatalog()
    {
        try
        {
            var json = File.ReadAllText(Path.Combine(
                AppContext.BaseDirectory, "Assets", "Help", "errors.json"));
            var entries = JsonSerializer.Deserialize<List<ErrorHelpEntry>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<ErrorHelpEntry>();
            // Codes are compared ignoring case, and only the first entry for each code in file
            // order is kept, so "E42" followed by "e42" yields only the "E42" entry.
            _entries = entries.GroupBy(e => e.Code, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure while reading or parsing leaves an empty table, so every later Find
            // returns null.
            _entries = new Dictionary<string, ErrorHelpEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public ErrorHelpEntry? Find(string code) =>
        _entries.TryGetValue(code, out var entry) ? entry : null;
}
