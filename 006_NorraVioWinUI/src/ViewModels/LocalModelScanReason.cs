/*
 * Enumerates what triggers a local model scan. Triggers include opening settings, changing the
 * model folder, returning from the setup assistant, advanced settings or installation manager, a
 * successful folder creation, or a manual diagnostics refresh.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.Storage.Pickers;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.ViewModels;

public enum LocalModelScanReason
{
    SettingsOpened,
    ModelFolderChanged,
    ReturnedFromSetupAssistant,
    ReturnedFromAdvancedSettings,
    ReturnedFromInstallationManager,
    FolderCreationSucceeded,
    ManualDiagnosticsRefresh
}
