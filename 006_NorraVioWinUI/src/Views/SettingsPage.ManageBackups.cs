/*
 * Adds settings-page handlers that ask whether to save before opening advanced settings, show a
 * dialog for restoring or deleting recorded backups, and open file and folder pickers. The backup
 * dialog builds one row per entry in the view model's backup inventory. After it closes, the
 * handler reads the descriptor tagged on the selected row and asks for a second confirmation. Only
 * then does it call the restore or delete service resolved from App.Services. Failures of the
 * handled exception kinds become status text through ViewModel.SetStatus, and each picker returns
 * a path or null.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Only two of the three buttons lead on to openSettings: Cancel ends here, Save awaits
    /// SaveAsync and refreshes the pipeline cards first, and Open without saving calls it directly.
    /// </summary>
    private async Task ConfirmSaveBeforeOpeningAdvancedAsync(Func<Task> openSettings)
    {
        var dialog = new ContentDialog
        {
            Title = "Save changes before opening advanced settings?",
            Content = new TextBlock
            {
                Text = "Save current assistant changes before opening the advanced settings window?",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Save and open",
            SecondaryButtonText = "Open without saving",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };

        var choice = await dialog.ShowAsync();

        // None is what ShowAsync returns for the Close button, here labelled Cancel, so nothing is
        // saved and the settings window stays closed.
        if (choice == ContentDialogResult.None)
        {
            return;
        }

        if (choice == ContentDialogResult.Primary)
        {
            // Saving finishes before the cards refresh and before openSettings runs, so the
            // advanced window opens only after the save has completed.
            await ViewModel.SaveAsync();
            ViewModel.RefreshAiPipelineCards();
        }

        await openSettings();
    }

    /// <summary>
    /// An empty inventory shows a plain message and never builds the list dialog, so every later
    /// step can assume at least one row exists.
    /// </summary>
    private async void ManageBackups_Click(
        object sender,
        RoutedEventArgs e)
    {
        var backups = ViewModel.GetBackupInventory();

        if (backups.Count == 0)
        {
            await ShowMessageDialogAsync(
                "Manage Backups",
                "No backups have been recorded yet.");
            return;
        }

        // Single selection matches the dialog's rule that Restore and Delete act on exactly one
        // backup.
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MinHeight = 240
        };

        foreach (var backup in backups)
        {
            var createdUtc = backup.CreatedUtc;

            var type = StorageUxText.BackupType(backup.Type);
            // The school-year column shows a label only for school-year archives; other types, and
            // archives whose label is null, show a dash.
            var archive = backup.Type ==
                          TeachingDatabaseBackupType.SchoolYearArchive
                ? backup.SchoolYearLabel ?? "—"
                : "—";

            var grid = new Grid
            {
                ColumnSpacing = 14
            };

            // One Auto column per cell; the count of five must stay equal to the length of the
            // values array below, or cells land in missing columns.
            for (var i = 0; i < 5; i++)
            {
                grid.ColumnDefinitions.Add(
                    new ColumnDefinition
                    {
                        Width = new GridLength(
                            1,
                            GridUnitType.Auto)
                    });
            }

            // Cell order follows the header text "Created | Type | School year | Size | Status";
            // the time is converted from UTC to local time and formatted with the short "g"
            // pattern.
            var values = new[]
            {
                createdUtc.ToLocalTime().ToString(
                    "g"),
                type,
                archive,
                StorageUxText.FileSize(
                    backup.FileSizeBytes),
                StorageUxText.BackupStatus(backup.BoundaryState)
            };

            for (var i = 0; i < values.Length; i++)
            {
                var text = new TextBlock
                {
                    Text = values[i],
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(
                    text,
                    i);
                grid.Children.Add(text);
            }

            // The descriptor is stored in Tag so that the handler can recover it from the
            // selection after the dialog closes.
            list.Items.Add(new ListViewItem
            {
                Tag = backup,
                Content = grid
            });
        }

        // Preselecting the first row gives Restore and Delete a target even when the user presses
        // them without clicking a row.
        list.SelectedIndex = 0;

        var openButton = new Button
        {
            Content = "Open Folder",
            HorizontalAlignment =
                HorizontalAlignment.Left
        };

        // Each click looks the folder path up again. A missing or inaccessible folder is reported
        // as a status message.
        openButton.Click += async (_, _) =>
        {
            try
            {
                await Launcher.LaunchFolderAsync(
                    await StorageFolder.GetFolderFromPathAsync(
                        ViewModel.GetBackupsFolder()));
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                ViewModel.SetStatus(
                    exception.Message);
            }
        };

        var content = new StackPanel
        {
            Spacing = 10
        };

        content.Children.Add(
            new TextBlock
            {
                Text =
                    "Created | Type | School year | Size | Status",
                FontWeight =
                    Microsoft.UI.Text.FontWeights.SemiBold
            });

        content.Children.Add(
            new TextBlock
            {
                Text =
                    "Only the selected backup is affected. Student Vault data are stored separately.",
                TextWrapping = TextWrapping.Wrap
            });

        content.Children.Add(list);
        content.Children.Add(openButton);

        var dialog = new ContentDialog
        {
            Title = "Manage Backups",
            Content = content,
            PrimaryButtonText = "Restore Backup",
            SecondaryButtonText = "Delete",
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();

        // Selection is checked after the dialog closes, whatever button was pressed; with no
        // selected row, or a Tag of another type, nothing further happens.
        if (list.SelectedItem is not ListViewItem {
                Tag: TeachingDatabaseBackupDescriptor
                selected
            })
            return;

        try
        {
            if (result == ContentDialogResult.Primary)
            {
                // A backup whose BoundaryState is LegacyRequiresMigration gets a warning title and
                // migration text instead of the normal summary. Cancel is the default button, so
                // pressing Enter does not restore.
                var restoreDialog = new ContentDialog
                {
                    Title = selected.BoundaryState ==
                            TeachingDatabaseBackupBoundaryState
                                .LegacyRequiresMigration
                        ? "Older backup detected"
                        : "Restore this backup?",
                    Content = new TextBlock
                    {
                        Text = selected.BoundaryState ==
                               TeachingDatabaseBackupBoundaryState
                                   .LegacyRequiresMigration
                            ? "NorraVio needs to update this backup to the current secure data format before it can be restored."
                            : $"NorraVio will replace the current teaching database with the selected backup. A safety copy of the current database will be created first.\n\nBackup date: {selected.CreatedUtc.ToLocalTime():g}\nBackup type: {StorageUxText.BackupType(selected.Type)}",
                        TextWrapping = TextWrapping.Wrap
                    },
                    PrimaryButtonText = "Restore Backup",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };

                if (await restoreDialog.ShowAsync() ==
                    ContentDialogResult.Primary)
                {
                    // Restoring needs the default teaching data profile; a null profile throws
                    // InvalidOperationException, which the catch below turns into status text.
                    var profile = App.Services
                        .GetRequiredService<
                            ITeachingDataProfileService>()
                        .GetDefaultProfile()
                        ?? throw new InvalidOperationException(
                            "No active teaching database profile is available.");

                    // Restore runs synchronously inside this handler, and the success status is
                    // set only if it returns without throwing.
                    App.Services
                        .GetRequiredService<
                            ITeachingDatabaseBackupService>()
                        .Restore(selected, profile);

                    ViewModel.SetStatus(
                        "Backup restored successfully.");
                }
            }
            else if (result == ContentDialogResult.Secondary)
            {
                // School-year archives get their own title, wording and button label, naming the
                // school year or falling back to "this school year".
                var isArchive = selected.Type ==
                                TeachingDatabaseBackupType
                                    .SchoolYearArchive;

                var deleteDialog = new ContentDialog
                {
                    Title =
                        StorageUxText.DeletionTitle(
                            selected.Type),
                    Content = new TextBlock
                    {
                        Text = isArchive
                            ? $"Delete the permanent archive for {selected.SchoolYearLabel ?? "this school year"}? This cannot be undone through NorraVio."
                            : "The selected backup will be removed. Your active teaching database and Student Vault will not be changed.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    PrimaryButtonText = isArchive
                        ? "Delete archive"
                        : "Delete Backup",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot
                };

                if (await deleteDialog.ShowAsync() ==
                    ContentDialogResult.Primary)
                {
                    // Deletion goes through ICloudBackupService, while restore uses
                    // ITeachingDatabaseBackupService.
                    App.Services
                        .GetRequiredService<
                            ICloudBackupService>()
                        .DeleteBackup(selected);

                    ViewModel.SetStatus(
                        "The selected backup was deleted. The active database and Student Vault were not changed.");
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is InvalidDataException ||
            exception is InvalidOperationException)
        {
            // Only IO, access, invalid-data and invalid-operation exceptions are caught here; any
            // other exception leaves this async void handler.
            ViewModel.SetStatus(
                exception.Message);
        }
    }

    /// <summary>
    /// Each extension is added to the picker's file type filter, and the method returns null when
    /// InitializePicker reports false.
    /// </summary>
    private static async Task<string?> PickFileAsync(
        params string[] extensions)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        foreach (var extension in extensions)
        {
            picker.FileTypeFilter.Add(extension);
        }

        if (!InitializePicker(picker))
        {
            return null;
        }

        var file = await picker.PickSingleFileAsync();
        // The null-conditional gives null when no file was chosen.
        return file?.Path;
    }

    private static async Task<string?> PickFolderAsync()
    {
        var folder = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // The single "*" entry lets the picker list files of every type while the user browses for
        // a folder.
        folder.FileTypeFilter.Add("*");

        if (!InitializePicker(folder))
        {
            return null;
        }

        // A cancelled pick yields null, which becomes a null path.
        var selected = await folder.PickSingleFolderAsync();
        return selected?.Path;
    }

    /// <summary>
    /// Works like the parameterless overload, except that the owner window is passed on to
    /// InitializePicker.
    /// </summary>
    private static async Task<string?> PickFolderAsync(Microsoft.UI.Xaml.Window owner)
    {
        var folder = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        folder.FileTypeFilter.Add("*");

        if (!InitializePicker(folder, owner))
        {
            return null;
        }

        var selected = await folder.PickSingleFolderAsync();
        return selected?.Path;
    }
}
