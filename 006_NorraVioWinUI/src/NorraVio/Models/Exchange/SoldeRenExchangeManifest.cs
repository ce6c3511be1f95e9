namespace NorraVio.Models.Exchange;

/// <summary>
/// Metadata written beside the Markdown content. AssetSha256 maps each packaged asset name to the
/// lowercase hex SHA-256 of its bytes, so an import can tell a changed asset from the original.
/// </summary>
public sealed class SoldeRenExchangeManifest
{
    public int FormatVersion { get; set; } = 1;
    public string ArtifactType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string TargetGroup { get; set; } = string.Empty;
    public string ReviewState { get; set; } = string.Empty;
    public bool SolutionAvailable { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ModifiedAtUtc { get; set; }
    public Dictionary<string, string> LanguageRoles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> SafeClassroomMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public SoldeRenExchangePrivacyState Privacy { get; set; } = new();
    public List<SoldeRenExchangeSourceDraft> Sources { get; set; } = [];
    public List<SoldeRenExchangeProvenanceEntry> Provenance { get; set; } = [];
    public Dictionary<string, string> AssetSha256 { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
