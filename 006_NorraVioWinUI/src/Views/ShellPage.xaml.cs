/*
 * Adds shell menu commands for the Teaching Data and Student Vault packages, update checks, the
 * licence change and the installation manager, and keeps one Generate/Stop command in step with
 * the generation sources it observes. Each import or export command runs in a fixed order: pass
 * the protected-content unlock gate, pick a file, ask for the package password, then preview and
 * confirm (imports) or retry the password (export), call the portability service, and end with a
 * one-button message dialog. Generation sources are registered as busy/stop pairs in
 * _generationControls; any property change on a source re-evaluates the button label on the UI
 * dispatcher. The static helpers build editable combo boxes and two-column form rows for dialogs
 * that are built in code.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using LocalInference.RuntimeSelection.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using System.Linq;
using System.ComponentModel;
using NorraVio.Application.Storage;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Import;
using Windows.Storage.Pickers;
using NorraVio.WinUI.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Persistent main window – contains the Frame used for page navigation.
/// </summary>
public sealed partial class ShellPage : Page
{
    private const string ContextItemIdDragFormat = "NorraVio.ContextItemId";
    private const string MaterialSourcesDropTargetTag = "MaterialSourcesDropTarget";
    bool _isUpdatingNavigationSelection;
    string? _activeContextDragItemId;
    global::Windows.Foundation.Point _activeContextDragAnchor;
    bool _startupVaultReminderShown;
    bool _startupStarted;
    private const double ContextPanelDockThreshold = 1280d;
    private const double ContextPanelDockedWidth = 340d;
    private const double ContextPanelOverlayMinWidth = 280d;

    public ShellViewModel ViewModel { get; }

    public ContextManagerViewModel ContextManager { get; }

    public HelpBotViewModel HelpBot { get; }

    ShellNavigationService NavigationService { get; }

    FileIntakeService FileIntakeService { get; }

    IResourceImportService ResourceImportService { get; }

    IWebSourceImportWorkflow WebSourceImportWorkflow { get; }

    IWikipediaArticleService WikipediaArticleService { get; }

    IImportedActivityMaterialProjectionService ImportedActivityMaterialProjectionService { get; }

    StartupFileIntakeService StartupFileIntakeService { get; }

    ContextItemDragService ContextItemDragService { get; }

    NavigationItemDefinitionService NavigationItemDefinitionService { get; }

    ActiveTeachingContextService ActiveTeachingContextService { get; }

    /// <summary>
    /// Exposes only the Task of _startupReady, so callers can await startup readiness.
    /// </summary>
    internal Task StartupReady => _startupReady.Task;

    /// <summary>
    /// Registers a busy/stop pair and recomputes the button on every PropertyChanged of the source.
    /// The update is queued on the page's DispatcherQueue because PropertyChanged can be raised off
    /// the UI thread, and the label, automation name and tooltip must be set on it.
    /// </summary>
    void ObserveGeneration(INotifyPropertyChanged source, Func<bool> busy, Action stop)
    {
        _generationControls.Add((busy, stop));
        source.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateGenerateControl);
    }

    /// <summary>
    /// The button reads "Stop" while at least one registered source reports busy. For example, with
    /// two sources where only the second is busy, Any returns true and the label becomes "Stop".
    /// With no registered sources it stays "Generate".
    /// </summary>
    void UpdateGenerateControl()
    {
        bool active = _generationControls.Any(control => control.IsBusy());
        GenerateCommandLabel.Text = active ? "Stop" : "Generate";
        AutomationProperties.SetName(GenerateCommandButton, active ? "Stop generation" : "Generate");
        ToolTipService.SetToolTip(GenerateCommandButton, active
            ? "Stop the running inference"
            : "Generate; Alt+Down opens generation options");
    }

    /// <summary>
    /// Builds an editable, text-searchable combo box that stretches horizontally, so the user can
    /// pick an existing name or type a new one.
    /// </summary>
    static ComboBox EditableCombo(string header)
        => new()
        {
            Header = header,
            IsEditable = true,
            IsTextSearchEnabled = true,
            PlaceholderText = "Select existing or type a new name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

    /// <summary>
    /// Each level takes two grid rows: the label spans both columns on the given row, and the two
    /// controls sit on the next row. The secondary control goes in column 1 and the primary keeps
    /// its column (0 unless already set). Callers therefore pass rows 0, 2, 4… and the grid must
    /// define those rows. Row 2, for example, puts the label on row 2 with an 8-pixel top margin
    /// and the controls on row 3.
    /// </summary>
    static void AddLevel(Grid form, int row, string label, FrameworkElement primary, FrameworkElement secondary)
    {
        var title = new TextBlock { Text = label, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 0) };
        Grid.SetRow(title, row);
        Grid.SetColumnSpan(title, 2);
        form.Children.Add(title);
        Grid.SetRow(primary, row + 1);
        Grid.SetRow(secondary, row + 1);
        Grid.SetColumn(secondary, 1);
        form.Children.Add(primary);
        form.Children.Add(secondary);
    }

    async void QuickTeachingContext_Click(object sender, RoutedEventArgs e)
    {
        // Closes the flyout first, so the context prompt is not shown while the flyout is still
        // open.
        QuickContextFlyout.Hide();
        await PromptForActiveContextIfNeededAsync(false);
    }

    private void OpenInstallationManagerMenu_Click(object sender, RoutedEventArgs e)
    {
        NorraVio.WinUI.Views.Windows.AiInstallationManagerWindowHost.Show();
    }

    private void ChangeLicenseMenu_Click(object sender, RoutedEventArgs e)
    {
        // During the public beta the licence cannot be changed, so the command does nothing.
        if (NorraVio.WinUI.Services.Startup.PublicBetaPolicy.Current.IsPublicBeta)
            return;
        // Opens onboarding as a standalone licence change. Its route plan asks only for the
        // entitlement step and keeps the main shell accessible while the window is open.
        var window = new NorraVio.WinUI.Views.Windows.StartupOnboardingWindow(
            new NorraVio.WinUI.Models.Startup.StartupRoutePlan
            {
                RequiredSteps = [NorraVio.WinUI.Models.Startup.StartupStepKind.EntitlementAttention],
                MainShellAccess = NorraVio.WinUI.Models.Startup.MainShellAccess.Allowed
            },
            standaloneLicenseChange: true);
        window.Activate();
    }

    private async void CheckForUpdatesMenu_Click(object sender, RoutedEventArgs e)
    {
        // The manifest URL comes from an environment variable and is passed to the checker as is,
        // even when the variable is unset.
        var manifestUrl = Environment.GetEnvironmentVariable("SOLDEREN_MANIFEST_URL");
        var service = new ManifestUpdateCheckService(manifestUrl);
        var result = await service.CheckAsync();
        // A null result means no manifest could be read for the channel. This case is reported on
        // its own, separate from "no update".
        if (result is null)
        {
            await DialogService.ShowConfirmationAsync(XamlRoot, "Check for updates", "The update manifest is not available on the selected channel.", "Close", null);
            return;
        }
        if (result.Value.IsUpdateAvailable)
        {
            var entry = result.Value.ManifestEntry;
            // The installer opens only if the user picks the primary button. The update itself is
            // manual.
            var Confirmed = await DialogService.ShowConfirmationAsync(XamlRoot, $"Update to {entry.Version} ({entry.Channel})", "This build is available. Install manually now.", "Open installer", "Close");
            if (Confirmed)
                result.Value.OpenInstaller();
        }
        else
            await DialogService.ShowConfirmationAsync(XamlRoot, "Check for updates", "This installation is already using the newest published build for its channel.", "Close", null);
    }

    private async void ExportNorraVioDatabaseMenu_Click(object sender, RoutedEventArgs e)
    {
        // Every later step of the export is skipped unless protected content is unlocked first.
        if (!await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>().EnsureUnlockedAsync(XamlRoot, "Export Teaching Data"))
            return;

        try
        {
            var service = App.Services.GetRequiredService<ITeachingDataPortabilityService>();
            string managedDatabasePath = service.ManagedDatabasePath;
            var savePicker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                CommitButtonText = "Export Teaching Data",
                DefaultFileExtension = TeachingDataPackageFormat.FileExtension,
            };
            // The save dialog offers the package extension and .zip, matching the filters
            // PickTeachingDataPackageAsync accepts on import.
            savePicker.FileTypeChoices.Add("SoldeRen teaching data", [".taiteaching", ".zip"]);
            savePicker.SuggestedFileName = NorraVio.WinUI.Services.Privacy.TeachingDataPackageInspector.SuggestedFileName();
            InitializePickerWithCurrentWindow(savePicker);
            var identifyDestination = savePicker.PickSaveFileAsync();
            var destination = (await identifyDestination)?.Path;
            // A cancelled save picker yields no path, and the export ends before any unlock
            // material is created.
            if (destination is null)
                return;
            // Provides the database key and the persisted password salt and version for the
            // managed database. The using declaration disposes it when the handler exits on any
            // path.
            using var unlock = await service.CreateSourceMaterialAsync(
                string.Empty,
                CancellationToken.None);
            // The first prompt needs the password typed twice and shows the safety warning,
            // because a lost export password makes the package unreadable.
            var savePassword = PromptTeachingDataPasswordAsync(confirm: true, exportSafetyWarning: true);
            string? password = await savePassword;
            if (password is null)
                return;

            // Up to three export attempts. Attempts 0 and 1 may re-prompt after a wrong or missing
            // password. A failure on attempt 2, or any failure that is not a password error, ends
            // with the "blocked" message.
            const int maximumPasswordAttempts = 3;
            for (int attempt = 0; attempt < maximumPasswordAttempts; attempt++)
            {
                // The request is rebuilt on each pass so that it carries the password entered most
                // recently.
                var request = new TeachingDataExportRequest(new TeachingDataPackageUnlockMaterial(managedDatabasePath, unlock.DatabaseKeyHex, unlock.PersistedPasswordSalt, unlock.PersistedPasswordVersion), destination, password);
                var exportResult = await service.ExportAsync(request, progress: null, CancellationToken.None);
                if (exportResult.Success)
                {
                    await ShowTeachingDataMessageAsync("Teaching Data exported", exportResult.Message);
                    return;
                }
                else if (!IsRecoverableTransferCode(exportResult.Code) || attempt == maximumPasswordAttempts - 1)
                {
                    await ShowTeachingDataMessageAsync("Teaching Data export blocked", exportResult.Message);
                    return;
                }
                else
                {
                    // Retry prompts skip the repeat box and the safety warning but explain that
                    // the earlier password failed. Cancelling here ends the export silently.
                    password = await PromptTeachingDataPasswordAsync(confirm: false, retry: true);
                    if (password is null)
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (TeachingDataTransferException exception)
        {
            await ShowTeachingDataMessageAsync("Teaching Data export blocked", exception.Message);
        }
    }

    /// <summary>
    /// Only a password problem is worth another attempt; every other export failure ends the
    /// export.
    /// </summary>
    private static bool IsRecoverableTransferCode(string code)
        => code is TeachingDataTransferCodes.PasswordRequired or TeachingDataTransferCodes.WrongPassword;

    /// <summary>
    /// Used as the validator for the typed acknowledgement. The comparison is ordinal, so "replace"
    /// does not match "REPLACE".
    /// </summary>
    private static bool TwoParametersEqual(string typed, string expected)
        => string.Equals(typed, expected, StringComparison.Ordinal);

    private void ExportStudentVaultMenu_Click(object sender, RoutedEventArgs e)
        => NavigateToStudentDataPortability("Student Vault export could not be opened.");

    private async void ImportNorraVioDatabaseMenu_Click(object sender, RoutedEventArgs e)
    {
        // Import runs unlock gate, file pick, password, unlock material from the package, preview,
        // confirmation, and then import. Cancelling at any step returns without changing data.
        if (!await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>().EnsureUnlockedAsync(XamlRoot, "Import Teaching Data"))
            return;

        string? source = await PickTeachingDataPackageAsync();
        if (source is null)
            return;

        string? password = await PromptTeachingDataPasswordAsync(confirm: false);
        if (password is null)
            return;

        try
        {
            var service = App.Services.GetRequiredService<ITeachingDataPortabilityService>();
            // Reads the package's own password salt and version, which are then combined with the
            // typed password to unlock it.
            using var unlock = await service.CreateSourceMaterialAsync(source, CancellationToken.None);
            var material = new TeachingDataPackageUnlockMaterial(source, password, unlock.SourcePasswordSalt, unlock.SourcePasswordVersion);
            TeachingDataImportPreviewResult preview = await service.UnlockAndPreviewAsync(material, CancellationToken.None);
            // A preview that cannot import still goes on to confirmation when the target is not
            // empty or the package has attachments, since the dialog offers choices for those
            // cases. Any other code stops here. For example, CanImport false with TargetNotEmpty
            // opens the dialog, while CanImport false with WrongPassword shows "blocked".
            if (!preview.CanImport && preview.Code is not TeachingDataTransferCodes.TargetNotEmpty and not TeachingDataTransferCodes.HasAttachment)
            {
                await ShowTeachingDataMessageAsync("Teaching Data import blocked", preview.Message);
                return;
            }

            // A null result means the user closed the dialog or abandoned the replacement
            // confirmation.
            var options = await ConfirmTeachingDataImportAsync(preview);
            if (options is null)
                return;

            var result = await service.ImportAsync(
                new TeachingDataImportRequest(material, options.Value.AllowReplacingExistingData, options.Value.ReplaceExistingData, options.Value.IncludeAttachments),
                progress: null,
                CancellationToken.None);
            await ShowTeachingDataMessageAsync(result.Success ? "Teaching Data imported" : "Import did not complete", result.Message);
        }
        catch (TeachingDataTransferException exception)
        {
            await ShowTeachingDataMessageAsync("Teaching Data import blocked", exception.Message);
        }
        catch
        {
            await ShowTeachingDataMessageAsync("Teaching Data import blocked", "The package could not be opened. No local Teaching Data was changed.");
        }
    }

    private async void ImportStudentVaultMenu_Click(object sender, RoutedEventArgs e)
        => await ImportStudentVaultAsync();

    /// <summary>
    /// Follows the same flow as Teaching Data import. Here the codes that still lead to
    /// confirmation are the non-empty target and a divergent vault.
    /// </summary>
    async System.Threading.Tasks.Task ImportStudentVaultAsync()
    {
        if (!await App.Services.GetRequiredService<ProtectedContentUnlockDialogService>().EnsureUnlockedAsync(XamlRoot, "Import Student Vault"))
            return;
        string? source = await PickStudentVaultPackageAsync();
        if (source is null)
            return;
        string? password = await PromptStudentVaultPasswordAsync();
        if (password is null)
            return;
        try
        {
            var service = App.Services.GetRequiredService<IStudentVaultTransferImportService>();
            var material = new StudentVaultPackageUnlockMaterial(source, password);
            var preview = await service.UnlockAndPreviewAsync(material, System.Threading.CancellationToken.None);
            if (!preview.CanImport && preview.Code is not "StudentVaultTransfer.TargetNotEmpty" and not "StudentVaultTransfer.DivergentVault")
            {
                await ShowStudentVaultMessageAsync("Student Vault import blocked", preview.Message);
                return;
            }
            var options = await ConfirmStudentVaultImportAsync(preview);
            if (options is null)
                return;
            // The three flags come from the Student Vault confirmation dialog and are passed to
            // the request in that order.
            var result = await service.ImportAsync(new StudentVaultImportRequest(material, options.Value.ReplacesExistingData, options.Value.IsDivergentVault, options.Value.ExportedFirst), progress: null, System.Threading.CancellationToken.None);
            await ShowStudentVaultMessageAsync(result.Success ? "Student Vault imported" : "Import did not complete", result.Message);
        }
        catch (StudentVaultTransferException exception)
        {
            await ShowStudentVaultMessageAsync("Student Vault import blocked", exception.Message);
        }
        catch
        {
            await ShowStudentVaultMessageAsync("Student Vault import blocked", "The package could not be opened. No local Student Vault data was changed.");
        }
    }

    /// <summary>
    /// Returns the chosen file's path, or null when the picker is cancelled. Only the Student Vault
    /// package extension is offered.
    /// </summary>
    async System.Threading.Tasks.Task<string?> PickStudentVaultPackageAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(StudentVaultPackageFormat.FileExtension);
        InitializePickerWithCurrentWindow(picker);
        return await picker.PickSingleFileAsync() is global::Windows.Storage.StorageFile file ? file.Path : null;
    }

    /// <summary>
    /// Accepts the package extension and .zip, so archives saved under either choice in the export
    /// dialog can be reopened.
    /// </summary>
    async System.Threading.Tasks.Task<string?> PickTeachingDataPackageAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(TeachingDataPackageFormat.FileExtension);
        picker.FileTypeFilter.Add(".zip");
        InitializePickerWithCurrentWindow(picker);
        return await picker.PickSingleFileAsync() is global::Windows.Storage.StorageFile file ? file.Path : null;
    }

    /// <summary>
    /// Returns null when cancelled. With confirm the password is typed twice and the dialog stays
    /// open until both match; an empty password is never returned.
    /// </summary>
    async System.Threading.Tasks.Task<string?> PromptTeachingDataPasswordAsync(bool confirm, bool exportSafetyWarning = false, bool retry = false)
    {
        var password = new PasswordBox { Header = "Package password", PasswordRevealMode = PasswordRevealMode.Peek };
        var repeat = new PasswordBox { Header = "Repeat password", PasswordRevealMode = PasswordRevealMode.Peek };
        var validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 12 };
        // Retry and warning texts appear above the password boxes, in that order.
        if (retry)
            panel.Children.Add(new TextBlock { Text = "The package could not be written with that password. Enter it again.", TextWrapping = TextWrapping.Wrap });
        if (exportSafetyWarning)
            panel.Children.Add(new TextBlock { Text = "Keep this password safe. The exported Teaching Data cannot be opened without it.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(password);
        // The repeat box is added only in confirm mode, so the mismatch check below only matters
        // in that mode.
        if (confirm)
            panel.Children.Add(repeat);
        panel.Children.Add(validation);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Teaching Data package password",
            Content = panel,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // Setting args.Cancel keeps the dialog open and shows the reason. An empty password gives
        // "Enter a password.", and in confirm mode "abc" against "abd" gives "The passwords do not
        // match."
        dialog.PrimaryButtonClick += (_, args) =>
        {
            string? problem = string.IsNullOrEmpty(password.Password) ? "Enter a password."
                : confirm && password.Password != repeat.Password ? "The passwords do not match."
                : null;
            if (problem is null)
                return;
            validation.Text = problem;
            validation.Visibility = Visibility.Visible;
            args.Cancel = true;
        };
        // Close/Cancel and Escape both give a non-primary result and return null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? password.Password : null;
    }

    /// <summary>
    /// A picker in a desktop WinUI app needs its owner window's handle; without a current window it
    /// is shown uninitialised.
    /// </summary>
    static void InitializePickerWithCurrentWindow(object picker)
    {
        // When no current window exists, the picker is left uninitialised.
        if (App.CurrentWindow is not null)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentWindow));
    }

    /// <summary>
    /// Returns the typed text exactly as entered, without the emptiness or repeat checks of the
    /// Teaching Data prompt. Returns null unless the dialog ends with the primary result.
    /// </summary>
    async System.Threading.Tasks.Task<string?> PromptStudentVaultPasswordAsync()
    {
        var password = new PasswordBox
        {
            PasswordRevealMode = PasswordRevealMode.Peek,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Package password", TextWrapping = TextWrapping.Wrap, });
        panel.Children.Add(password);
        if (await DialogService.ShowContentAsync(XamlRoot, "Teaching Data package password", panel, "Continue") is not ContentDialogResult.Primary)
            return null;
        return password.Password;
    }

    /// <summary>
    /// Returns null when nothing should be imported. Otherwise it returns (allow writing into the
    /// target, replace existing data, include attachments).
    /// </summary>
    async System.Threading.Tasks.Task<(bool AllowReplacingExistingData, bool ReplaceExistingData, bool IncludeAttachments)?> ConfirmTeachingDataImportAsync(TeachingDataImportPreviewResult preview)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = preview.Message, TextWrapping = TextWrapping.Wrap, });
        // With no manifest, the null-conditional accesses leave the values blank rather than
        // failing.
        stack.Children.Add(new TextBlock
        {
            Text = $"Format {preview.Manifest?.FormatVersion}, exported {preview.Manifest?.ExportedUtc:u}, schema {preview.Manifest?.MaximumSchemaVersion}",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        // The safe-import choice starts checked and is enabled only when the preview allows a
        // normal import.
        var replace = new CheckBox
        {
            Content = "Allow safe import into this empty/new Teaching Data location",
            IsChecked = preview.CanImport,
            IsEnabled = preview.CanImport,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // Attachments can be selected only when the package has them and a normal import is
        // allowed. On a replacement path with CanImport false, this choice therefore stays false.
        var attachments = new CheckBox
        {
            Content = preview.HasAttachments ? "Also add imported attachment files where Windows permits it" : "No attachment files are in this package",
            IsChecked = false,
            IsEnabled = preview.HasAttachments && preview.CanImport,
            Margin = new Thickness(0, 8, 0, 0),
        };
        stack.Children.Add(replace);
        stack.Children.Add(attachments);
        var replaceExistingData = new CheckBox
        {
            Content = "Replace existing Teaching Data with this package after a second confirmation",
            IsChecked = false,
            IsEnabled = preview.CanRequestReplacement,
            Margin = new Thickness(0, 8, 0, 0),
        };
        stack.Children.Add(replaceExistingData);

        var result = await DialogService.ShowContentAsync(XamlRoot, "Import Teaching Data", stack, preview.CanImport || preview.CanRequestReplacement ? "Import" : "Close");
        // When the package can neither be imported nor replace the existing data, the dialog only
        // offers "Close". A primary result then returns nothing, so the checkboxes are ignored.
        if (result is not ContentDialogResult.Primary || !(preview.CanImport || preview.CanRequestReplacement))
            return null;
        // Replacement needs two further steps: a destructive confirmation, then typing the exact
        // phrase. Failing either returns null.
        if (replaceExistingData.IsChecked == true)
        {
            var confirm = await DialogService.ShowConfirmationAsync(
                XamlRoot,
                "Replace Teaching Data",
                "A verified backup of your current Teaching Data will be created first. The selected package will replace the current Teaching Data.",
                "Replace Teaching Data",
                isPrimaryDestructive: true);
            if (!confirm)
                return null;
            string phrase = "REPLACE";
            // Rechecked after the prompt with the same ordinal comparison, so a null or differing
            // answer cancels the replacement.
            string? acknowledgement = await StartupTextPromptService.AskAsync(XamlRoot, "Type the acknowledgement", $"Type {phrase} exactly to proceed.", phrase, null, TwoParametersEqual);
            if (!string.Equals(acknowledgement, phrase, StringComparison.Ordinal))
                return null;
            // For example, a checked replacement box, a confirmed dialog and "REPLACE" typed give
            // (true, true, false) when the attachments box is unchecked.
            return (true, ReplaceExistingData: true, attachments.IsChecked == true);
        }
        // A normal import passes the safe-import box as is. If the user unchecks it,
        // AllowReplacingExistingData is false even though the import goes ahead.
        return (replace.IsChecked == true, ReplaceExistingData: false, attachments.IsChecked == true);
    }

    /// <summary>
    /// Shows a single "Close" button; the result is not used.
    /// </summary>
    async System.Threading.Tasks.Task ShowStudentVaultMessageAsync(string title, string message)
    {
        await DialogService.ShowConfirmationAsync(XamlRoot, title, message, "Close", null);
    }

    /// <summary>
    /// Shows a single "Close" button in the same way as the Student Vault messages.
    /// </summary>
    async System.Threading.Tasks.Task ShowTeachingDataMessageAsync(string title, string message)
    {
        await DialogService.ShowConfirmationAsync(XamlRoot, title, message, "Close", null);
    }

    void NavigateToStudentDataPortability(string unavailableMessage)
    {
        if (!NavigationService.NavigateToStudentVaultExport())
            App.Services.GetRequiredService<IAppStatusMessageService>().ShowWarning(unavailableMessage);
    }

    private void AppStatusAction_Click(object sender, RoutedEventArgs e)
    {
        // Runs whatever action the status service has attached to its current message.
        App.Services.GetRequiredService<IAppStatusMessageService>().InvokeCurrentAction();
    }
}
