/*
 * Runs the Student Vault transfer flows on the settings page. Export checks that the transfer is
 * unlocked, asks the export service whether export is possible, has the user pick a `.taivault`
 * target and a password, then exports while progress messages update the status text. A failed
 * export removes only a zero-length file left at the picked path. Import is confirmed through a
 * dialog whose answers come back as a tuple, or null when the user backs out. Navigating here with
 * the export target defers the export until the page has loaded.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorraVio.WinUI.ViewModels;
using global::Windows.Storage;
using global::Windows.Storage.Pickers;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Text;

namespace NorraVio.WinUI.Views
{
    public sealed partial class SettingsPage : Page
    {
        private async Task<(bool ExportedCurrent, bool TransferReviewed, bool IntentConfirmed)?> PromptStudentVaultImportAsync(StudentVaultImportPreviewResult preview)
        {
            // The export and replace checkboxes appear only when the destination status does not
            // start with "Empty" (case-insensitive), so an empty destination needs no
            // confirmation.
            var exportCheck = new CheckBox
            {
                Content = "I exported and verified the current Vault first.",
                Visibility = preview.DestinationStatus.StartsWith("Empty", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible
            };
            var replaceCheck = new CheckBox
            {
                Content = "I understand this replaces current protected data; v1 does not merge Vaults.",
                Visibility = exportCheck.Visibility
            };
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(new TextBlock
            {
                Text = $"Package date: {preview.PackageDateUtc:u}\nVault: {preview.Summary?.LogicalVaultShortId}\nRecords: {preview.Summary?.RecordCount}\nBinding: {preview.BindingStatus}\nDestination: {preview.DestinationStatus}\nRequired action: {preview.RequiredAction}",
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(exportCheck);
            content.Children.Add(replaceCheck);
            var result = await new ContentDialog
            {
                Title = "Review Student Vault import", Content = content,
                PrimaryButtonText = "Import and rekey", CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot
            }.ShowAsync();
            // The default button is Close, so Enter or dismissing the dialog cancels and returns
            // null.
            if (result != ContentDialogResult.Primary) return null;
            // Both boxes are enforced only when visible; if either is unchecked, the user is told
            // why and the import is abandoned.
            if (exportCheck.Visibility == Visibility.Visible && (exportCheck.IsChecked != true || replaceCheck.IsChecked != true))
            {
                await ShowVaultTransferMessageAsync("Confirmation required", "Export and verify the current Vault first, then confirm replacement.");
                return null;
            }
            // ExportedCurrent is true only when the confirmations were shown and passed.
            // TransferReviewed is true only for the DivergentVault code. IntentConfirmed is true
            // for an empty destination or a checked export box. For example, an empty destination
            // with another code yields (false, false, true).
            return (exportCheck.Visibility == Visibility.Visible, preview.Code == "StudentVaultTransfer.DivergentVault", exportCheck.Visibility != Visibility.Visible || exportCheck.IsChecked == true);
        }

        private async void ExportStudentVaultAsync()
        {
            // Each early return before the try ends the flow without changing the status text,
            // except a refused inspection.
            if (!await EnsureVaultTransferUnlockedAsync("Export Student Vault")) return;
            var inspection = await App.Services.GetRequiredService<IStudentVaultTransferExportService>().InspectAsync(System.Threading.CancellationToken.None);
            // A refused export shows the service's reason in a dialog and also leaves it in the
            // status line.
            if (!inspection.CanExport)
            {
                await ShowVaultTransferMessageAsync("Student Vault cannot be exported", inspection.Message);
                RefreshStudentVaultTransferStatus(inspection.Message);
                return;
            }

            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "student-vault-backup"
            };
            picker.FileTypeChoices.Add("Encrypted Student Vault", new List<string> { ".taivault" });
            if (!InitializePicker(picker)) return;
            var file = await picker.PickSaveFileAsync();
            // A null file or password means the user cancelled, so nothing is written or reported.
            if (file is null) return;

            var password = await PromptTransferPasswordAsync("Create transfer password", confirmationRequired: true);
            if (password is null) return;

            try
            {
                StudentVaultTransferStatusText.Text = "Exporting and verifying encrypted Student Vault...";
                // Progress created here posts each report back to the UI context, so later
                // messages overwrite earlier ones in the status text.
                var result = await App.Services.GetRequiredService<IStudentVaultTransferExportService>()
                    .ExportAsync(new StudentVaultExportRequest(file.Path, password.Value.Password, password.Value.Password), new Progress<StudentVaultTransferProgress>(value => StudentVaultTransferStatusText.Text = value.Message), System.Threading.CancellationToken.None);
                // Both a failed result and an exception clean up, but only a zero-length file is
                // removed, so a partly written export stays.
                if (!result.Success) DeleteEmptyExportPlaceholder(file.Path);
                await ShowVaultTransferMessageAsync(result.Success ? "Student Vault exported" : "Export did not complete", result.Message);
                RefreshStudentVaultTransferStatus(result.Message);
                ViewModel.RefreshStudentVaultReminder();
            }
            catch (Exception ex)
            {
                DeleteEmptyExportPlaceholder(file.Path);
                await ShowVaultTransferMessageAsync("Export did not complete", ex.Message);
                RefreshStudentVaultTransferStatus(ex.Message);
            }
            finally { password = null; }
        }

        /// <summary>
        /// Navigating here with StudentVaultExport starts the export once the page is loaded, since
        /// the unlock dialog and the picker need its XamlRoot.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Any other navigation parameter leaves the page idle.
            if (e.Parameter is not SettingsNavigationTarget.StudentVaultExport) return;
            void StartExport(object sender, RoutedEventArgs args)
            {
                // The handler detaches itself first so the export starts once per navigation, not
                // on every later Loaded event.
                Loaded -= StartExport;
                ExportStudentVaultAsync();
            }

            Loaded += StartExport;
        }

        private void RefreshStudentVaultTransferStatus(string message) => StudentVaultTransferStatusText.Text = message;

        /// <summary>
        /// The save picker may leave an empty file behind; only such an empty file is removed.
        /// </summary>
        private static void DeleteEmptyExportPlaceholder(string path)
        {
            // Only IO and access errors are swallowed; any other exception still reaches the
            // caller.
            try
            {
                var file = new FileInfo(path);
                // A file that is missing or has content is left untouched.
                if (file.Exists && file.Length == 0) file.Delete();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private async void LocalModelTechnicalSettings_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext must be a local model card; otherwise the click does
            // nothing.
            if ((sender as FrameworkElement)?.DataContext is not LocalModelSettingsCardViewModel card) return;
            await OpenTechnicalSettingsAsync(card.Kind);
        }
    }
}
