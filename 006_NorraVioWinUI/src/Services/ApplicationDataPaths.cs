namespace NorraVio.WinUI.Services;

/// <summary>
/// Fixed folder layout under the application data root. Every path is resolved through GetPath, so
/// renaming a segment moves where existing data is looked for.
/// </summary>
public static class ApplicationDataPaths
{
    public static string RootDirectory => NorraVio.Application.Storage.ApplicationDataRoot.DirectoryPath;
    public static string GetPath(params string[] segments) => NorraVio.Application.Storage.ApplicationDataRoot.GetPath(segments);
    public static string ApplicationDirectory => GetPath("Application");
    public static string BootstrapStorePath => GetPath("Application", "application_state.sqlite");
    public static string LogsDirectory => GetPath("Logs");
    public static string TeachingDataDirectory => GetPath("TeachingData");
    public static string DefaultTeachingDatabasePath => GetPath("TeachingData", "solderenassistant.db");
    public static string StudentDataDirectory => GetPath("StudentData");
    public static string DefaultStudentVaultPath => GetPath("StudentData", "student_data_vault.sqlite");
    public static string RuntimeDirectory => GetPath("Runtime");
    /// <summary>
    /// Dictation files live under StudentData, next to the student vault, not under the teaching
    /// data folder.
    /// </summary>
    public static string DictationDirectory => GetPath("StudentData", "Dictation");
    public static string ModelsDirectory => GetPath("Models");
    /// <summary>
    /// Both backups and the PDF page cache are nested one level down, under Backups and Cache.
    /// </summary>
    public static string BackupsDirectory => GetPath("Backups", "Database");
    public static string CacheDirectory => GetPath("Cache");
    public static string RepositoryDirectory => GetPath("Repository");
    public static string PreviewCacheDirectory => GetPath("PreviewCache", "Documents");
    public static string SupportDirectory => GetPath("Support");
    public static string ProvenanceDirectory => GetPath("Provenance");
    public static string WorksheetSourcesDirectory => GetPath("WorksheetSources");
    public static string ImportedWikimediaDirectory => GetPath("ImportedResources", "WikimediaCommons");
    public static string SignoffDirectory => GetPath("Signoff");
    public static string DraftRecoveryDirectory => GetPath("DraftRecovery");
    public static string AudioConversionDirectory => GetPath("AudioConversion");
    public static string AudioProcessCacheDirectory => GetPath("AudioProcess");
    public static string ScanImportDirectory => GetPath("ScanImport");
    public static string ImageCropDirectory => GetPath("ImageCrop");
    public static string PdfRasterCacheDirectory => GetPath("Cache", "PdfPages");
}
