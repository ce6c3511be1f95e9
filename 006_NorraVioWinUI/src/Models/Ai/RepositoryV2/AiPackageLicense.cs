namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>Redistribution license metadata.</summary>
public sealed record AiPackageLicense(
    string LicenseId,
    string DisplayName,
    string LicenseFile,
    bool RedistributionConfirmed);
