namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Describes the encrypted database in a teaching data package. The salt, nonce and tag are
/// Base64; the key comes from the password through PBKDF2-SHA256 with KdfIterations rounds.
/// </summary>
public sealed class TeachingDataPackageManifest
{
    public int FormatVersion { get; set; } = TeachingDataPackageFormat.FormatVersion;
    public DateTimeOffset ExportedUtc { get; set; }
    public int MaximumSchemaVersion { get; set; }
    public int PasswordVersion { get; set; }
    public string PasswordSalt { get; set; } = string.Empty;
    public int KdfIterations { get; set; }
    public string Nonce { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public bool HasAttachments { get; set; }
}
