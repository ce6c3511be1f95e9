namespace NorraVio.WinUI.Services.Import;

/// <summary>Where an imported resource's content is kept, decided by its sensitivity.</summary>
public enum ImportedResourceStorageTarget
{
    StandardTeacherStorage,
    EncryptedStudentStorage,
    SessionOnlyLocal
}
