namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Password protects the package. Source supplies the database path, salt and password version.
/// </summary>
public sealed record TeachingDataExportRequest(
    TeachingDataPackageUnlockMaterial Source,
    string DestinationPath,
    string Password);
