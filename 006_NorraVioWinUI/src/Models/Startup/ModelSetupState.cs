/*
 * Lists model setup states, telling manual and managed configurations apart, numbered 0 to 7.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum ModelSetupState
{
    NotConfigured,
    ManualConfigurationDetected,
    ManagedConfigurationDetected,
    Downloading,
    Installing,
    Ready,
    RepairAvailable,
    UpdateAvailable,
}
