/*
 * Manual, Word, or Excel as the feedback source; Manual is value 0 and the default.
 */
namespace NorraVio.Models;

public enum FeedbackSourceKind
{
    Manual,
    Word,
    Excel
}
