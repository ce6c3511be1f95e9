namespace NorraVio.WinUI.Services.Import;

/// <summary>A Wikipedia edition the import may query; only editions in the catalog are accepted.</summary>
public sealed class WikipediaLanguage
{
    public static IReadOnlyList<WikipediaLanguage> Catalog { get; } =
    [
        new("en", "English"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("ru", "Русский")
    ];

    public WikipediaLanguage(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
    public string Host => Code + ".wikipedia.org";

    public override string ToString() => DisplayName;
}
