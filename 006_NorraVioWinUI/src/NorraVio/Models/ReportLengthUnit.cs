/*
 * Unit in which a report length is counted: words or characters.
 */
namespace NorraVio.Models;

public enum ReportLengthUnit
{
    Words,
    Characters
}
