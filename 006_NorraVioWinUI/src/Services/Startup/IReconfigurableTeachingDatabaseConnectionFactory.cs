/*
 * Declares a factory hook that switches its connections to a new database path.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IReconfigurableTeachingDatabaseConnectionFactory
{
    void Reconfigure(string databasePath);
}
