using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentDataRedactionResult(
    string FilteredText,
    IReadOnlyDictionary<string, int> CategoryCounts,
    bool ContainsSensitiveSupportData)
{
    /// <summary>
    /// Support and health terms are not replaced, so they never add to this count.
    /// </summary>
    public int DetectedItemCount => CategoryCounts.Values.Sum();
    public bool ContainsStudentData => DetectedItemCount > 0;
}

/// <summary>
/// Replaces direct identifiers in student text with category placeholders. Support and health
/// terms are only detected, not replaced: their presence blocks AI use and export of the text.
/// </summary>
public sealed class StudentDataRedactionService
{
    /// <summary>
    /// Rules run in array order, each on the previous output. Date must precede Phone: "2024-03-12"
    /// also fits the Phone pattern and would otherwise become [PHONE].
    /// </summary>
    private static readonly (string Category, string Placeholder, Regex Pattern)[] Rules =
    [
        ("Email", "[EMAIL]", new Regex(@"\b[\w.+-]+@[\w-]+(\.[\w-]+)+\b", RegexOptions.Compiled)),
        ("Url", "[URL]", new Regex(@"\bhttps?://\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase)),
        ("Date", "[DATE]", new Regex(@"\b(\d{1,2}[./]\d{1,2}[./]\d{2,4}|\d{4}-\d{2}-\d{2})\b", RegexOptions.Compiled)),
        ("Phone", "[PHONE]", new Regex(@"(?<!\w)\+?\d[\d ()/-]{6,}\d(?!\w)", RegexOptions.Compiled))
    ];

    /// <summary>
    /// Only tested, never replaced, and matched against the original text rather than the filtered
    /// one.
    /// </summary>
    private static readonly Regex SensitiveSupportPattern = new(
        @"\b(diagnos\w*|ADHS|ADHD|autis\w*|dyslexi\w*|Legasthenie|Dyskalkulie|dyscalculia|F(ö|oe)rderbedarf|special educational needs|IEP|medication|Medikament\w*|therap\w*)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public StudentDataRedactionResult Redact(string text, string? studentAlias = null)
    {
        var filtered = text ?? string.Empty;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (category, placeholder, pattern) in Rules)
        {
            filtered = Replace(filtered, pattern, category, placeholder, counts);
        }

        if (!string.IsNullOrWhiteSpace(studentAlias))
        {
            // The alias is escaped, so its characters match literally. The lookarounds still work
            // when a name begins or ends with a non-word character, where \b would not.
            filtered = Replace(filtered, new Regex(@"(?<!\w)" + Regex.Escape(studentAlias.Trim()) + @"(?!\w)", RegexOptions.IgnoreCase), "Student", "[STUDENT]", counts);
        }

        return new StudentDataRedactionResult(filtered, counts, SensitiveSupportPattern.IsMatch(text ?? string.Empty));
    }

    private static string Replace(string text, Regex pattern, string category, string placeholder, Dictionary<string, int> counts)
    {
        var found = 0;
        // Only categories with at least one match get a key, so CategoryCounts never holds zeros.
        var result = pattern.Replace(text, _ => { found++; return placeholder; });
        if (found > 0)
        {
            counts[category] = counts.GetValueOrDefault(category) + found;
        }

        return result;
    }
}
