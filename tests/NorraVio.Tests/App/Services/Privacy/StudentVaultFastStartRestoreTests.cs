using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Services.Privacy;
using Xunit;

namespace NorraVio.Tests.App.Services.Privacy;

/// <summary>
/// Student Vault fast start: on another computer the teaching package is imported first, the app restarts and
/// the startup prompt restores the Student Vault package.
/// </summary>
public sealed class StudentVaultFastStartRestoreTests : IDisposable
{
    private const string Password = "correct horse battery";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norravio-tests", Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Without a started vault (<paramref name="vaultFileExisted"/> false) no vault file exists when the package is restored.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task VaultPackage_RestoredAfterTheTeachingPackage_MakesTheStudentsReadable(bool vaultFileExisted)
    {
        Directory.CreateDirectory(_folder);
        var teachingPackage = Path.Combine(_folder, "teaching" + TeachingDataPackageFormat.FileExtension);
        var vaultPackage = Path.Combine(_folder, "students.taivault");
        string classroomId;
        // Both packages are written and the source scope is closed before the target scope is
        // created, as on a second computer.
        using (var source = new AppServices())
        {
            classroomId = TeachingRows.AddClassroomWithLesson(source).ClassroomId;
            var students = source.Get<StudentProfileRepository>();
            students.Insert(new StudentProfile { ClassroomId = classroomId, DisplayName = "Ada" });
            students.Insert(new StudentProfile { ClassroomId = classroomId, DisplayName = "Ben" });
            var vaultExport = await source.Get<IStudentVaultTransferExportService>().ExportAsync(new(vaultPackage, Password, Password, 250_000), null, default);
            Assert.True(vaultExport.Success, vaultExport.Message);
            var teaching = source.Get<ITeachingDataPortabilityService>();
            using var material = await teaching.CreateSourceMaterialAsync(string.Empty);
            Assert.True((await teaching.ExportAsync(new(new(teaching.ManagedDatabasePath, material.DatabaseKeyHex, material.PersistedPasswordSalt, material.PersistedPasswordVersion), teachingPackage, Password))).Success);
        }

        using var target = new AppServices();
        // With the flag set, the target binds a vault at startup, so a vault file already exists
        // when the package is restored.
        if (vaultFileExisted) Assert.True(target.Get<IStudentVaultTransferService>().EnsureStartupBinding().Success);
        var portability = target.Get<ITeachingDataPortabilityService>();
        using (var unlock = await portability.CreateSourceMaterialAsync(teachingPackage))
            Assert.True((await portability.ImportAsync(new(new(teachingPackage, Password, unlock.SourcePasswordSalt, unlock.SourcePasswordVersion), false, false, false))).Success);
        // Before the restore the binding must read "Missing or mismatched". That is the state in
        // which the startup prompt offers the vault package.
        target.Restart();
        Assert.Equal("Missing or mismatched", target.Get<IStudentVaultTransferService>().GetStatus().TeachingBinding);

        var restore = await target.Get<IStudentVaultTransferImportService>().ImportAsync(new(new(vaultPackage, Password)), null, default);

        Assert.True(restore.Success, restore.Code + ": " + restore.Message);
        // The names come back in insertion order.
        Assert.Equal(["Ada", "Ben"], target.Get<StudentProfileRepository>().GetByClassroomId(classroomId).Select(student => student.DisplayName));
    }

    /// <summary>The package trailer, about 130 bytes, is sized to end 50 bytes into the second 1 MiB chunk.</summary>
    [Fact]
    public async Task VaultPackage_WhoseTrailerCrossesAChunkBoundary_ExportsAndVerifies()
    {
        const int chunkSize = 1024 * 1024;
        Directory.CreateDirectory(_folder);
        using var source = new AppServices();
        var students = source.Get<StudentProfileRepository>();
        var student = new StudentProfile { ClassroomId = TeachingRows.AddClassroomWithLesson(source).ClassroomId, DisplayName = "Ada", Notes = "x" };
        students.Insert(student);
        var export = source.Get<IStudentVaultTransferExportService>();
        var probe = Path.Combine(_folder, "probe.taivault");
        Assert.True((await export.ExportAsync(new(probe, Password, Password, 250_000), null, default)).Success);
        // Sizes Notes so the next payload lands just past one chunk. With a probe payload of 2,000
        // bytes, the notes become 1 + 1,048,576 + 50 − 2,000 = 1,046,627 characters. The +1 makes
        // up for the single "x" already counted in the probe.
        student.Notes = new string('x', 1 + chunkSize + 50 - (int)PayloadLength(probe));
        students.Update(student);

        var package = Path.Combine(_folder, "students.taivault");
        var result = await export.ExportAsync(new(package, Password, Password, 250_000), null, default);

        Assert.True(result.Success, result.Code + ": " + result.Message);
        // A remainder between 1 and 100 means the payload crossed into the second chunk by a small
        // amount. The range leaves some slack around the targeted 50.
        Assert.InRange(PayloadLength(package) % chunkSize, 1, 100);
    }

    /// <summary>Sums the plaintext lengths of the package's chunks: magic, version and header, then per chunk index, final flag, length, nonce, ciphertext and tag.</summary>
    private static long PayloadLength(string package)
    {
        using var reader = new BinaryReader(File.OpenRead(package));
        // Skips the 12-byte prefix, then reads the header length as an Int32 and skips the header.
        reader.ReadBytes(12);
        reader.ReadBytes(reader.ReadInt32());
        long total = 0;
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            // Five bytes of chunk index and final flag come before the Int32 plaintext length.
            reader.ReadBytes(5);
            var length = reader.ReadInt32();
            total += length;
            // Skips the 12-byte nonce, a ciphertext as long as the plaintext, and the 16-byte tag.
            // A truncated file ends the loop with an EndOfStreamException from ReadInt32.
            reader.BaseStream.Seek(12 + length + 16, SeekOrigin.Current);
        }
        return total;
    }
}
