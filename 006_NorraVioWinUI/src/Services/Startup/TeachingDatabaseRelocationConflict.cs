/*
 * Enumerates what a relocation destination may already contain, or None.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum TeachingDatabaseRelocationConflict
{
    None,
    DestinationContainsSameDatabase,
    DestinationContainsDifferentDatabase,
    DestinationContainsInvalidFile
}
