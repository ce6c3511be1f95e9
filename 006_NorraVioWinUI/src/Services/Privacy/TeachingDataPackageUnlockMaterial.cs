namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Path is the managed database for an export and the package for an import; Secret is the
/// database key or the package password; the salt and version select the password derivation.
/// </summary>
public sealed record TeachingDataPackageUnlockMaterial(
    string Path,
    string Secret,
    byte[] PasswordSalt,
    int PasswordVersion);
