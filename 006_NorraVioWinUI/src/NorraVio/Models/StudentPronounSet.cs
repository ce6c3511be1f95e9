/*
 * Pronoun set used for a student; Unspecified is the default.
 */
namespace NorraVio.Models;

public enum StudentPronounSet
{
    Unspecified,
    Masculine,
    Feminine,
    Neutral
}
