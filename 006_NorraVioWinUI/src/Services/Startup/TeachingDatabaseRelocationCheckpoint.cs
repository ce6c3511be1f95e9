/*
 * Names, in declared order, the relocation stages at which the relocation checkpoint callback can
 * be invoked.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum TeachingDatabaseRelocationCheckpoint
{
    AfterBackup,
    AfterDestinationCopy,
    AfterDestinationValidation,
    AfterSourceQuiesce,
    AfterDestinationActivation,
    AfterProfileUpdate
}
