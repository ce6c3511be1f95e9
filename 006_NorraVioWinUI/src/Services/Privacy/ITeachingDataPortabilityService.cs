namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Exports the teaching database as a password-protected package and imports such a package in
/// place of the managed database.
/// </summary>
public interface ITeachingDataPortabilityService
{
    string ManagedDatabasePath { get; }

    /// <summary>
    /// With an empty source, creates fresh export material; with a package path, reads the
    /// package's password salt and version.
    /// </summary>
    Task<TeachingDataSourceMaterial> CreateSourceMaterialAsync(string source, CancellationToken cancellationToken = default);

    Task<TeachingDataPortabilityResult> ExportAsync(TeachingDataExportRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default);

    Task<TeachingDataImportPreviewResult> UnlockAndPreviewAsync(TeachingDataPackageUnlockMaterial material, CancellationToken cancellationToken = default);

    Task<TeachingDataPortabilityResult> ImportAsync(TeachingDataImportRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
