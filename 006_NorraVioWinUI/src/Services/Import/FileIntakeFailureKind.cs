/*
 * Reasons a file intake can fail; Missing is the zero, default value.
 */
namespace NorraVio.WinUI.Services.Import;

public enum FileIntakeFailureKind
{
    Missing,
    UnsupportedType,
    TooLarge,
    SignatureMismatch,
    UnsafeArchive,
    ResourceLimit
}
