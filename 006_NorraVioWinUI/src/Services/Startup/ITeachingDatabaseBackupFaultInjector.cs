/*
 * Declares a hook called at named backup checkpoints with the path involved.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface ITeachingDatabaseBackupFaultInjector
{
    void OnCheckpoint(string checkpoint, string path);
}
