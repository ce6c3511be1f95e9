/*
 * Answers country, region, school type and subject lookups from a read-only SQLite catalog. Every
 * public method runs a parameterized query through Query and gets back the first column of each
 * row as strings. Country input may be a code or an English name and is resolved through
 * GetCountryCode; region input is resolved through GetRegionCode. As a result, one public call can
 * open several connections. Lookups that find nothing return "", which the type and subject
 * queries treat as "no region restriction".
 */
using Microsoft.Data.Sqlite;

namespace NorraVio.WinUI.Services;

/// <summary>Delivers local catalog-backed suggestions.</summary>
public sealed class InstitutionSuggestionService
{
    private readonly string _databasePath;

    /// <summary>
    /// The default catalog is read from the Assets/World folder under the application base
    /// directory.
    /// </summary>
    public InstitutionSuggestionService()
        : this(Path.Combine(AppContext.BaseDirectory, "Assets", "World", "tai_global_education.sqlite")) { }

    public InstitutionSuggestionService(string databasePath) => _databasePath = Path.GetFullPath(databasePath);

    private IReadOnlyList<string> Query(string sql, params (string Name, string? Value)[] parameters)
    {
        // Each query opens a fresh read-only connection. Pooling is off, so the file is released
        // when the connection is disposed.
        var builder = new SqliteConnectionStringBuilder { DataSource = _databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open(); using var command = connection.CreateCommand(); command.CommandText = sql;
        // A null value is bound as SQL NULL, and a NULL never matches an equality test, so a null
        // country resolves to "".
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? (object)DBNull.Value);
        // Only column 0 is read, so every query selects the wanted value first.
        using var reader = command.ExecuteReader(); var values = new List<string>(); while (reader.Read()) values.Add(reader.GetString(0)); return values;
    }

    public IReadOnlyList<string> GetCountries() => Query("SELECT country_name_en FROM country_catalog ORDER BY country_name_en COLLATE NOCASE;");

    /// <summary>
    /// Matches the trimmed input against either the code or the English name, ignoring case, and
    /// returns "" when no row matches.
    /// </summary>
    public string GetCountryCode(string country) => Query("SELECT country_code FROM country_catalog\nWHERE country_code = $country COLLATE NOCASE OR country_name_en = $country COLLATE NOCASE LIMIT 1;", ("$country", country?.Trim())).FirstOrDefault() ?? "";

    public string GetCountryName(string country) => Query("SELECT country_name_en FROM country_catalog\nWHERE country_code = $country COLLATE NOCASE OR country_name_en = $country COLLATE NOCASE LIMIT 1;", ("$country", country?.Trim())).FirstOrDefault() ?? "";

    /// <summary>
    /// Lists only geography rows that have a subdivision code, for the resolved country code.
    /// </summary>
    public IReadOnlyList<string> GetAuthoritiesForCountry(string country) => Query("SELECT DISTINCT local_name FROM geography\nWHERE country_code = $country AND subdivision_code IS NOT NULL ORDER BY local_name COLLATE NOCASE;", ("$country", GetCountryCode(country)));

    public string GetRegionCode(string country, string region) => Query("SELECT subdivision_code FROM geography WHERE country_code = $country AND subdivision_code IS NOT NULL\nAND (local_name = $region COLLATE NOCASE OR subdivision_code = $region COLLATE NOCASE) LIMIT 1;", ("$country", GetCountryCode(country)), ("$region", region?.Trim())).FirstOrDefault() ?? "";

    /// <summary>
    /// The authority name is first mapped to a region code. An empty code returns every type for
    /// the country. Otherwise it returns types with no subdivision plus those of that region.
    /// </summary>
    public IReadOnlyList<string> GetInstitutionTypes(string country, string authority) => Query("SELECT DISTINCT local_name FROM school_types WHERE country_code = $country\nAND (subdivision_code IS NULL OR $region = '' OR subdivision_code = $region)\nORDER BY local_name COLLATE NOCASE;", ("$country", GetCountryCode(country)), ("$region", GetRegionCode(country, authority)));

    /// <summary>
    /// The LEFT JOIN keeps subjects with no school type. A blank type, or a subject without a type
    /// id, passes the type filter.
    /// </summary>
    public IReadOnlyList<string> GetSubjectSuggestions(string country, string authority, string schoolType) => Query("SELECT DISTINCT s.local_name FROM subjects s LEFT JOIN school_types t ON t.school_type_id = s.school_type_id\nWHERE s.country_code = $country AND (s.subdivision_code IS NULL OR $region = '' OR s.subdivision_code = $region)\nAND (s.school_type_id IS NULL OR $type = '' OR t.local_name = $type COLLATE NOCASE)\nORDER BY s.local_name COLLATE NOCASE;", ("$country", GetCountryCode(country)), ("$region", GetRegionCode(country, authority)), ("$type", schoolType?.Trim() ?? ""));

    /// <summary>
    /// A blank region counts as valid; otherwise it must resolve to a code.
    /// </summary>
    public bool IsValidRegion(string country, string region) => string.IsNullOrWhiteSpace(region) || GetRegionCode(country, region).Length > 0;
    /// <summary>
    /// A blank type counts as valid; otherwise it must appear, ignoring case, among the types
    /// listed for that country and region.
    /// </summary>
    public bool IsValidSchoolType(string country, string region, string type) => string.IsNullOrWhiteSpace(type) || GetInstitutionTypes(country, region).Contains(type.Trim(), StringComparer.OrdinalIgnoreCase);
}
