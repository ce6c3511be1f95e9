/*
 * Worksheet modes; Practice is the only declared value and the default.
 */
namespace NorraVio.Models;

public enum WorksheetMode
{
    Practice
}
