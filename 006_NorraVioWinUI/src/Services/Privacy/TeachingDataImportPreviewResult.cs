namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// CanImport is false for a blocked package and also when only the confirmation about existing
/// data (TargetNotEmpty) is missing; CanRequestReplacement tells the two apart.
/// </summary>
public sealed record TeachingDataImportPreviewResult(
    bool CanImport,
    string Code,
    string Message,
    TeachingDataPackageManifest? Manifest,
    bool HasAttachments,
    bool CanRequestReplacement);
