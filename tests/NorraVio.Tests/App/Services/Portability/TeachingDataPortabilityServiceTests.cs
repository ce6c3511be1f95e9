using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Services.Privacy;
using Xunit;

namespace NorraVio.Tests.App.Services.Portability;

/// <summary>The teaching data leaves as a password package and comes back only with that password.</summary>
public sealed class TeachingDataPortabilityServiceTests : IDisposable
{
    private readonly TeachingDatabase _source = new();
    private readonly TeachingDatabase _target = new();
    /// <summary>
    /// Each test gets its own package file under a shared temp folder. Dispose removes the file but
    /// leaves the folder.
    /// </summary>
    private readonly string _package = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N") + TeachingDataPackageFormat.FileExtension);

    public void Dispose()
    {
        _source.Dispose();
        _target.Dispose();
        File.Delete(_package);
    }

    [Fact]
    public async Task ExportedPackage_ImportsIntoAnotherDatabase_OnlyWithItsPassword()
    {
        _source.AddClassroom("7b");
        // The export writes into this folder, so it must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(_package)!);
        var exporter = new TeachingDataPortabilityService(_source.Connections);
        // An empty path asks for material of the managed database itself. At import, the package
        // path asks for the package's salt and password version instead. The material carries
        // DatabaseKeyHex and is disposed right after export.
        using (var material = await exporter.CreateSourceMaterialAsync(string.Empty))
        {
            var source = new TeachingDataPackageUnlockMaterial(exporter.ManagedDatabasePath, material.DatabaseKeyHex, material.PersistedPasswordSalt, material.PersistedPasswordVersion);
            Assert.True((await exporter.ExportAsync(new TeachingDataExportRequest(source, _package, "correct horse"))).Success);
        }

        var importer = new TeachingDataPortabilityService(_target.Connections);
        using var unlock = await importer.CreateSourceMaterialAsync(_package);
        // A wrong password comes back as a result code, not an exception, and the same unlock
        // material is reused afterwards.
        var wrong = await importer.UnlockAndPreviewAsync(new(_package, "wrong", unlock.SourcePasswordSalt, unlock.SourcePasswordVersion));
        Assert.Equal(TeachingDataTransferCodes.WrongPassword, wrong.Code);

        var package = new TeachingDataPackageUnlockMaterial(_package, "correct horse", unlock.SourcePasswordSalt, unlock.SourcePasswordVersion);
        Assert.True((await importer.UnlockAndPreviewAsync(package)).CanImport);
        // All three flags are false. The target is empty, so no replacement is needed.
        var result = await importer.ImportAsync(new TeachingDataImportRequest(package, false, false, false));

        Assert.True(result.Success, result.Message);
        Assert.Equal(1, _target.Count("classrooms"));
    }

    [Fact]
    public async Task Import_KeepsExistingTeachingData_UnlessReplacementIsConfirmed()
    {
        _source.AddClassroom("7b");
        _target.AddClassroom("9c");
        Directory.CreateDirectory(Path.GetDirectoryName(_package)!);
        var exporter = new TeachingDataPortabilityService(_source.Connections);
        using var material = await exporter.CreateSourceMaterialAsync(string.Empty);
        await exporter.ExportAsync(new TeachingDataExportRequest(new(exporter.ManagedDatabasePath, string.Empty, material.PersistedPasswordSalt, material.PersistedPasswordVersion), _package, "pw"));
        var importer = new TeachingDataPortabilityService(_target.Connections);
        using var unlock = await importer.CreateSourceMaterialAsync(_package);
        var package = new TeachingDataPackageUnlockMaterial(_package, "pw", unlock.SourcePasswordSalt, unlock.SourcePasswordVersion);

        // Replacement is requested but not confirmed, so the existing 9c classroom blocks the
        // import.
        var refused = await importer.ImportAsync(new TeachingDataImportRequest(package, true, false, false));

        Assert.Equal(TeachingDataTransferCodes.TargetNotEmpty, refused.Code);
        Assert.True((await importer.ImportAsync(new TeachingDataImportRequest(package, true, true, false))).Success);
    }
}
