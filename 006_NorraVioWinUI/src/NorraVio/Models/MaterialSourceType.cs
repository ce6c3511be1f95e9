/*
 * Where a material came from; Manual is the zero default.
 */
namespace NorraVio.Models;

public enum MaterialSourceType
{
    Manual,
    Upload,
    UploadedFile
}
