namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// The file extension of a password-encrypted Student Vault transfer package; the transfer
/// service refuses an export destination with any other extension.
/// </summary>
public static class StudentVaultPackageFormat
{
    public const string FileExtension = ".taivault";
}
