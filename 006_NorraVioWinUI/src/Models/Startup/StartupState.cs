/*
 * Defines the startup step kinds, how far the main shell may be used, and the fallbacks offered
 * when startup cannot finish normally.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum StartupStepKind
{
    BootstrapRecovery,
    TeachingDataCreateOrImport,
    TeachingDataRecovery,
    WelcomeAndEditionSelection,
    EntitlementAttention,
    AiProfileSetup,
    ValidateManualAiSetup,
    RestoreManagedAiDeferred,
    TeacherPersonalization,
    ResumeInterruptedOperation,
    ApplicationUpdateAttention,
    Completion,
}

public enum MainShellAccess
{
    /// <summary>
    /// Blocked is 0, so an unset MainShellAccess reads as Blocked.
    /// </summary>
    Blocked,
    ReadOnlyDataAccess,
    AllowedWithLimitedFeatures,
    Allowed,
}

public enum StartupFallback
{
    ContinueWithFree,
    ContinueWithoutEldeNor,
    OpenAnotherTeachingDatabase,
    ExportTeachingData,
    ExportStudentVault,
    Retry,
    CreateSupportPackage,
}
