/*
 * Module types; Subject is the only declared value and the default.
 */
namespace NorraVio.Models;

public enum ModuleType
{
    Subject
}
