namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Existing teaching data is replaced only when both AllowReplacingExistingData and
/// ReplaceExistingData are true.
/// </summary>
public sealed record TeachingDataImportRequest(
    TeachingDataPackageUnlockMaterial Package,
    bool AllowReplacingExistingData,
    bool ReplaceExistingData,
    bool IncludeAttachments);
