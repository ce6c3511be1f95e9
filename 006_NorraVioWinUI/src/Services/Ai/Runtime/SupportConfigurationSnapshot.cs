namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// The support configuration written to Support\solderen-support-config.json: each section is a
/// plain name/value map, so the JSON keeps the names the builder chose.
/// </summary>
public sealed class SupportConfigurationSnapshot
{
    public int SchemaVersion { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Dictionary<string, object?> App { get; set; } = new();
    public Dictionary<string, object?> Startup { get; set; } = new();
    public Dictionary<string, object?> Paths { get; set; } = new();
    public Dictionary<string, object?> EldeNor { get; set; } = new();
    public Dictionary<string, object?> ModelLibrary { get; set; } = new();
    public Dictionary<string, object?> StandardAssets { get; set; } = new();
    public Dictionary<string, object?> Hardware { get; set; } = new();
    public Dictionary<string, object?> InstallationManager { get; set; } = new();
    public Dictionary<string, object?> CapabilityMatrix { get; set; } = new();
    public Dictionary<string, object?> PrivacyAndSafety { get; set; } = new();
    public Dictionary<string, object?> Diagnostics { get; set; } = new();
}
