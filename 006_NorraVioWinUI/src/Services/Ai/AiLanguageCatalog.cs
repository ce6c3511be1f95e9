/*
 * Maps free-form language text to canonical English language names from a fixed table, and finds
 * explicit output-language directives in prose. Every comparison goes through Normalize, which
 * strips accents, lowercases, turns punctuation into spaces and collapses whitespace, so
 * "Français" and "FRANCAIS" both become "francais". ResolveDisplayName tries the table first, then
 * a .NET culture lookup, and otherwise returns the text as given. GetAliases builds on
 * ResolveDisplayName. DetectExplicitOutputLanguage scans the table in array order for a marker
 * word followed directly by a language name or alias.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Language display names and intent lexicon.
/// </summary>
public static class AiLanguageCatalog
{
    /// <summary>
    /// Name is what every lookup returns. Aliases hold codes and alternate spellings, written
    /// lowercase and without accents so they equal their own Normalize output.
    /// </summary>
    private sealed record LanguageDefinition(string Name, params string[] Aliases);

    /// <summary>
    /// Order matters because both lookups return the first entry that matches. "Chinese
    /// (Traditional)" must stay ahead of "Chinese". Otherwise detection on "write in chinese
    /// traditional" would hit the bounded phrase " in chinese " and return plain Chinese.
    /// </summary>
    private static readonly LanguageDefinition[] Languages =
    [
        L("Chinese (Traditional)", "zh-hant", "zh-tw", "traditional chinese", "traditionelles chinesisch"),
        L("Chinese (Simplified)", "zh-hans", "zh-cn", "simplified chinese", "vereinfachtes chinesisch"),
        L("German", "de", "de-de", "german", "deutsch"),
        L("English", "en", "en-us", "en-gb", "english", "englisch"),
        L("French", "fr", "fr-fr", "french", "francais", "franzoesisch", "franzosisch"),
        L("Spanish", "es", "es-es", "spanish", "espanol", "spanisch"),
        L("Italian", "it", "it-it", "italian", "italiano", "italienisch"),
        L("Portuguese", "pt", "pt-br", "pt-pt", "portuguese", "portugues", "portugiesisch"),
        L("Dutch", "nl", "nl-nl", "dutch", "nederlands", "niederlaendisch", "niederlandisch"),
        L("Ancient Greek", "grc", "ancient greek", "altgriechisch", "classical greek"),
        L("Greek", "el", "el-gr", "greek", "griechisch", "ellinika"),
        L("Chinese", "zh", "chinese", "mandarin", "chinesisch"),
        L("Japanese", "ja", "japanese", "japanisch"),
        L("Korean", "ko", "korean", "koreanisch"),
        L("Arabic", "ar", "arabic", "arabisch"),
        L("Hebrew", "he", "iw", "hebrew", "hebraeisch", "hebraisch"),
        L("Persian", "fa", "persian", "farsi", "persisch"),
        L("Hindi", "hi", "hindi"),
        L("Bengali", "bn", "bengali", "bangla", "bengalisch"),
        L("Urdu", "ur", "urdu"),
        L("Turkish", "tr", "turkish", "tuerkisch", "turkisch"),
        L("Russian", "ru", "russian", "russisch"),
        L("Ukrainian", "uk", "ukrainian", "ukrainisch"),
        L("Polish", "pl", "polish", "polnisch"),
        L("Czech", "cs", "czech", "tschechisch"),
        L("Slovak", "sk", "slovak", "slowakisch"),
        L("Hungarian", "hu", "hungarian", "ungarisch"),
        L("Romanian", "ro", "romanian", "rumaenisch", "rumanisch"),
        L("Bulgarian", "bg", "bulgarian", "bulgarisch"),
        L("Croatian", "hr", "croatian", "kroatisch"),
        L("Serbian", "sr", "serbian", "serbisch"),
        L("Slovenian", "sl", "slovenian", "slowenisch"),
        L("Swedish", "sv", "swedish", "schwedisch"),
        L("Norwegian", "no", "nb", "nn", "norwegian", "norwegisch"),
        L("Danish", "da", "danish", "daenisch", "danisch"),
        L("Finnish", "fi", "finnish", "finnisch"),
        L("Estonian", "et", "estonian", "estnisch"),
        L("Latvian", "lv", "latvian", "lettisch"),
        L("Lithuanian", "lt", "lithuanian", "litauisch"),
        L("Icelandic", "is", "icelandic", "islaendisch", "islandisch"),
        L("Irish", "ga", "irish", "irisch"),
        L("Albanian", "sq", "albanian", "albanisch"),
        L("Bosnian", "bs", "bosnian", "bosnisch"),
        L("Macedonian", "mk", "macedonian", "mazedonisch"),
        L("Indonesian", "id", "indonesian", "bahasa indonesia", "indonesisch"),
        L("Malay", "ms", "malay", "bahasa melayu", "malaiisch"),
        L("Vietnamese", "vi", "vietnamese", "vietnamesisch"),
        L("Thai", "th", "thai", "thailaendisch", "thailandisch"),
        L("Filipino", "fil", "tl", "filipino", "tagalog"),
        L("Swahili", "sw", "swahili", "kiswahili"),
        L("Tamil", "ta", "tamil"),
        L("Telugu", "te", "telugu"),
        L("Kannada", "kn", "kannada"),
        L("Malayalam", "ml", "malayalam"),
        L("Marathi", "mr", "marathi"),
        L("Gujarati", "gu", "gujarati"),
        L("Punjabi", "pa", "punjabi", "panjabi"),
        L("Nepali", "ne", "nepali"),
        L("Sinhala", "si", "sinhala", "singhalesisch"),
        L("Armenian", "hy", "armenian", "armenisch"),
        L("Georgian", "ka", "georgian", "georgisch"),
        L("Azerbaijani", "az", "azerbaijani", "aserbaidschanisch"),
        L("Kazakh", "kk", "kazakh", "kasachisch"),
        L("Uzbek", "uz", "uzbek", "usbekisch"),
        L("Mongolian", "mn", "mongolian", "mongolisch"),
        L("Catalan", "ca", "catalan", "katalanisch"),
        L("Basque", "eu", "basque", "baskisch"),
        L("Galician", "gl", "galician", "galicisch"),
        L("Welsh", "cy", "welsh", "walisisch"),
        L("Latin", "la", "latin", "latein", "lateinisch")
    ];

    /// <summary>
    /// These words must come directly before a language for DetectExplicitOutputLanguage to accept
    /// it. They are normalized at match time. Short words such as "en" let a plain phrase like "en
    /// español" count as a directive.
    /// </summary>
    private static readonly string[] ExplicitMarkers =
    [
        "output language", "ausgabesprache", "language", "sprache", "write in", "respond in", "answer in",
        "explain in", "verfasse auf", "schreibe auf", "erstelle auf", "antworte auf", "erklaere auf",
        "redige en", "ecris en", "dans", "auf", "in", "en"
    ];

    /// <summary>
    /// Empty input yields the fallback, or an empty string if the fallback is null. A table name or
    /// alias yields its canonical name, e.g. "zh-TW" gives "Chinese (Traditional)". A code-like
    /// value yields the culture's EnglishName. Anything else comes back trimmed but otherwise as
    /// typed.
    /// </summary>
    public static string ResolveDisplayName(string? value, string fallback = "German")
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback ?? string.Empty;
        var trimmed = value.Trim();

        var known = TryResolveKnownLanguageName(trimmed);
        if (!string.IsNullOrWhiteSpace(known)) return known;

        var normalized = Normalize(trimmed);
        // Only tokens of letters, digits and hyphens that are 2 to 12 characters long after
        // normalization reach the culture lookup. "pt_BR" normalizes to "pt br", which contains a
        // space, so it is returned unchanged.
        if (normalized.Length is >= 2 and <= 12 && normalized.All(character => char.IsLetterOrDigit(character) || character == '-'))
        {
            try
            {
                var culture = CultureInfo.GetCultureInfo(trimmed);
                if (!culture.Equals(CultureInfo.InvariantCulture) && !string.IsNullOrWhiteSpace(culture.EnglishName))
                {
                    return culture.EnglishName;
                }
            }
            catch (CultureNotFoundException)
            {
                // Keep the teacher's explicit text when it is not a known BCP-47 code.
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Detects an explicit final output-language directive such as "in French" or "auf Griechisch".
    /// It intentionally does not infer a language from source-text detection or the user interface.
    /// </summary>
    public static string? DetectExplicitOutputLanguage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The padding lets a directive at the very start or end of the text meet ContainsBounded's
        // need for a leading space. Example: "Output language: French" becomes " output language
        // french ", which contains " language french " and yields "French".
        var normalized = " " + Normalize(value) + " ";

        foreach (var language in Languages)
        {
            // The canonical name is added to the candidates. Candidates of two characters or fewer
            // are dropped, so codes like "de" or "en" never count. "auf Französisch" still matches
            // through "franzosisch" once the umlaut is stripped.
            foreach (var alias in language.Aliases.Prepend(language.Name).Where(item => item.Length > 2).OrderByDescending(item => item.Length))
            {
                var normalizedAlias = Normalize(alias);
                // The marker and the alias must be adjacent after normalization. "in French"
                // matches, but "in plain French" does not.
                if (ExplicitMarkers.Any(marker => ContainsBounded(normalized, Normalize(marker) + " " + normalizedAlias)))
                {
                    return language.Name;
                }
            }
        }

        return null;
    }

    public static IReadOnlyList<string> GetAliases(string? language)
    {
        var canonical = ResolveDisplayName(language, string.Empty);
        var known = Languages.FirstOrDefault(item => item.Name.Equals(canonical, StringComparison.OrdinalIgnoreCase));
        // A known language yields all its aliases plus its name, normalized and deduplicated.
        // "Deutsch" gives de, de-de, german, deutsch. A name from the culture lookup counts only
        // if it equals a table name exactly. Otherwise the list holds just the normalized input,
        // or is empty for blank input.
        if (known is not null) return known.Aliases.Select(Normalize).Append(Normalize(known.Name)).Distinct(StringComparer.Ordinal).ToArray();
        return string.IsNullOrWhiteSpace(language) ? [] : [Normalize(language)];
    }

    /// <summary>
    /// The match is exact on the whole normalized value: "Français" finds French, but "French
    /// please" finds nothing. The first matching table entry wins.
    /// </summary>
    public static string? TryResolveKnownLanguageName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = Normalize(value);

        foreach (var language in Languages)
        {
            if (language is null || string.IsNullOrWhiteSpace(language.Name)) continue;

            if (Normalize(language.Name) == normalized ||
                (language.Aliases?.Any(alias => Normalize(alias) == normalized) ?? false))
            {
                return language.Name;
            }
        }

        return null;
    }

    public static IReadOnlyList<string> GetKnownLanguageNames()
    {
        return Languages.Select(language => language.Name).ToArray();
    }

    /// <summary>
    /// FormD splits an accented letter into a base letter and a combining mark, so the mark can be
    /// dropped: "Türkisch" becomes "turkisch". Trace for "Chinese (Traditional)": the parentheses
    /// become spaces, giving "chinese  traditional ", and CollapseSpaces returns "chinese
    /// traditional".
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsLetterOrDigit(character) || character == '-' ? char.ToLowerInvariant(character) : ' ');
        }

        return CollapseSpaces(builder.ToString().Normalize(NormalizationForm.FormC));
    }

    /// <summary>
    /// Leading spaces are dropped because pendingSpace is set only once something has been written.
    /// A run of spaces becomes one space. Trailing spaces vanish because a pending space is written
    /// only before the next character.
    /// </summary>
    private static string CollapseSpaces(string value)
    {
        var builder = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var character in value)
        {
            if (character == ' ') { pendingSpace = builder.Length > 0; continue; }
            if (pendingSpace) builder.Append(' ');
            builder.Append(character);
            pendingSpace = false;
        }
        return builder.ToString();
    }

    /// <summary>
    /// The phrase must follow a space and be followed by a space, comma, period, semicolon or
    /// colon. So " in french " does not match inside " in frenchy ".
    /// </summary>
    private static bool ContainsBounded(string haystack, string phrase)
    {
        var padded = " " + phrase + " ";
        return haystack.Contains(padded, StringComparison.Ordinal)
            || haystack.Contains(padded.TrimEnd() + ",", StringComparison.Ordinal)
            || haystack.Contains(padded.TrimEnd() + ".", StringComparison.Ordinal)
            || haystack.Contains(padded.TrimEnd() + ";", StringComparison.Ordinal)
            || haystack.Contains(padded.TrimEnd() + ":", StringComparison.Ordinal);
    }

    private static LanguageDefinition L(string name, params string[] aliases) => new(name, aliases);
}
