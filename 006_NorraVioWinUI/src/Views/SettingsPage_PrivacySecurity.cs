using Microsoft.UI.Xaml.Controls;
using PasswordStrength = NorraVio.WinUI.Services.Privacy.PasswordStrength;
using ProtectedContentAccessService = NorraVio.WinUI.Services.Privacy.ProtectedContentAccessService;
using SensitiveContentSanitizer = NorraVio.WinUI.Services.Privacy.SensitiveContentSanitizer;
using StudentVaultImportResult = NorraVio.WinUI.Services.Privacy.StudentVaultImportResult;
using StudentVaultTransferProgress = NorraVio.WinUI.Services.Privacy.StudentVaultTransferProgress;
using StudentVaultTransferService = NorraVio.WinUI.Services.Privacy.StudentVaultTransferService;
using StandardFileOperationError = NorraVio.WinUI.Services.IO.FileSystemSafety.StandardFileOperationError;
using StandardFileOperationException = NorraVio.WinUI.Services.IO.FileSystemSafety.StandardFileOperationException;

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
