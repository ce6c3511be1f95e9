/*
 * Sensitivity labels for imported resources; Unknown is value 0 and therefore the default.
 */
namespace NorraVio.WinUI.Models;

public enum ImportedResourceSensitivity
{
    Unknown,
    Normal,
    TeacherMaterial,
    StudentWork,
    ContainsPersonalData,
    Sensitive,
    Confidential
}
