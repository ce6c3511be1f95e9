/*
 * Mirrors MachineAiComponentState member for member, from 0 to 9, so a cast lands on the
 * same-named value.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum MachineAiState
{
    NotConfigured,
    ConfiguredUnverified,
    Ready,
    Broken,
    RepairAvailable,
    Downloading,
    Installing,
    Disabled,
    UpdateAvailable,
    ValidationInProgress,
}
