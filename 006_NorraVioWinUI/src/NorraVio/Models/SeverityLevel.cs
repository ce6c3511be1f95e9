/*
 * Declares the SeverityLevel enum type; its default value is zero.
 */
namespace NorraVio.Models;

public enum SeverityLevel
{
}
