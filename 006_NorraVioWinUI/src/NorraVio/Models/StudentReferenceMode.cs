/*
 * How a student is referred to; PreferredFirstNameOrDisplayName is the default.
 */
namespace NorraVio.Models;

public enum StudentReferenceMode
{
    PreferredFirstNameOrDisplayName,
    NameOnly,
    PronounSet
}
