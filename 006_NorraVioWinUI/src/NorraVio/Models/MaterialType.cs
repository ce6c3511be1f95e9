/*
 * Kinds of material; Text is the default zero value.
 */
namespace NorraVio.Models;

public enum MaterialType
{
    Text,
    StudentResource,
    ReadingText,
    ListeningText,
    Dialogue,
    Imported,
    Generated,
    Image
}
