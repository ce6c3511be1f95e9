namespace NorraVio.WinUI.Services.Privacy;

public static class TeachingDataPackageFormat
{
    public const string FileExtension = ".taiteaching";
    /// <summary>
    /// ReadManifest rejects any other version, so raising this makes older packages unreadable.
    /// </summary>
    public const int FormatVersion = 1;
    public const string ManifestEntry = "manifest.json";
    public const string DatabaseEntry = "teaching.db.enc";
}
