using Microsoft.UI.Xaml.Controls;
using ProtectedContentAccessService = NorraVio.WinUI.Services.Privacy.ProtectedContentAccessService;
using StudentVaultTransferProgress = NorraVio.WinUI.Services.Privacy.StudentVaultTransferProgress;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Shows only the latest progress message, so each report replaces the previous one rather than
    /// appending. Writes straight to a UI control, so it expects to be called on the UI thread.
    /// </summary>
    private void OnStudentVaultTransferProgress(StudentVaultTransferProgress progress) =>
        StudentVaultTransferStatusText.Text = progress.Message;
}
