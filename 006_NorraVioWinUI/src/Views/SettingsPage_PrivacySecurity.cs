/*
 * Connects the page's privacy controls to the view model. The set and remove buttons pass the
 * password boxes' contents to the view model's async calls, and each returned result goes through
 * one shared display method. Student vault transfer progress updates the status text with each new
 * message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ProtectedContentAccessService = NorraVio.WinUI.Services.Privacy.ProtectedContentAccessService;
using ProtectedContentPasswordChangeResult = NorraVio.WinUI.Services.Privacy.ProtectedContentPasswordChangeResult;
using StudentVaultTransferProgress = NorraVio.WinUI.Services.Privacy.StudentVaultTransferProgress;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Each update overwrites the text, so only the latest message stays visible.
    /// </summary>
    private void OnStudentVaultTransferProgress(StudentVaultTransferProgress progress) =>
        StudentVaultTransferStatusText.Text = progress.Message;

    private async void SetProtectedContentPassword_Click(object sender, RoutedEventArgs e) =>
        ShowProtectedContentPasswordResult(await ViewModel.SetProtectedContentPasswordAsync(
            CurrentProtectedContentPasswordBox.Password,
            NewProtectedContentPasswordBox.Password));

    private async void RemoveProtectedContentPassword_Click(object sender, RoutedEventArgs e) =>
        ShowProtectedContentPasswordResult(await ViewModel.RemoveProtectedContentPasswordAsync(
            CurrentProtectedContentPasswordBox.Password));

    private void ShowProtectedContentPasswordResult(ProtectedContentPasswordChangeResult result)
    {
        // Both boxes are cleared whatever the outcome, so a failed attempt needs the passwords
        // typed again.
        CurrentProtectedContentPasswordBox.Password = string.Empty;
        NewProtectedContentPasswordBox.Password = string.Empty;
        ProtectedContentPasswordStatusText.Text = result.Message;
    }
}
