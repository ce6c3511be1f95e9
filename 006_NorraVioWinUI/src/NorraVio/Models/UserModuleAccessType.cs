/*
 * Module access types; Included is the only declared value and the default.
 */
namespace NorraVio.Models;

public enum UserModuleAccessType
{
    Included
}
