using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Keeps student/personal work on the encrypted student path. Teacher-owned
/// reusable materials may use the standard teacher store.
/// </summary>
public sealed class ImportedResourceStorageRouter : IImportedResourceStorageRouter
{
    public ImportedResourceStorageTarget GetStorageTarget(ImportedResource resource)
    {
        // Any single student or personal-data signal sends the resource to encrypted storage; only
        // material with none of them uses the teacher store.
        if (resource.Type == ImportedResourceType.StudentWork
            || resource.Sensitivity == ImportedResourceSensitivity.StudentWork
            || resource.Sensitivity == ImportedResourceSensitivity.ContainsPersonalData)
        {
            return ImportedResourceStorageTarget.EncryptedStudentStorage;
        }

        return ImportedResourceStorageTarget.StandardTeacherStorage;
    }
}
