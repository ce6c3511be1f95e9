namespace NorraVio.WinUI.Services;

public enum QuickTeachingContextCompletionStage
{
    GeneralActivation,
    RollbackFailed,
    ExistingTargetUpdated
}
