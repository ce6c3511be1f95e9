/*
 * Declares moving a profile's database to a storage scope or custom directory, with an optional
 * callback invoked per TeachingDatabaseRelocationCheckpoint.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ITeachingDatabaseRelocationService
{
    TeachingDatabaseRelocationResult Relocate(
        DataProfileDescriptor profile,
        TeachingDatabaseStorageScope destinationScope,
        string? customDirectory = null,
        Action<TeachingDatabaseRelocationCheckpoint>? checkpoint = null);
}
