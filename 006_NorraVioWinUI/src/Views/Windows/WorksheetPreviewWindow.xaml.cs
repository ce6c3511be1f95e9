/*
 * Code-behind for a secondary window that previews a worksheet and offers export, copy and print
 * actions. The constructor resolves its view model from the application service provider and binds
 * it to Root. It then fills the export flyout from a command catalog, registers the window with
 * the window registry, sizes it and starts loading the navigation parameter. Each flyout item
 * carries its command id in Tag, and one shared click handler maps that id to a view model call.
 * The remaining named click handlers each forward directly to one view model method.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class WorksheetPreviewWindow : Window
{
    public WorksheetPreviewViewModel ViewModel { get; }

    public WorksheetPreviewWindow(WorksheetPreviewNavigationParameter parameter)
    {
        ViewModel = App.Services.GetRequiredService<WorksheetPreviewViewModel>();
        InitializeComponent();
        // Root exists only after InitializeComponent has loaded the XAML, so the DataContext
        // assignment has to follow it.
        Root.DataContext = ViewModel;
        BuildExportMenu();
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);

        Title = "Worksheet Preview";
        AppWindow.Title = "Worksheet Preview";
        SecondaryWorkWindowSizing.Apply(this, documentHeavy: true);
        // The call is not awaited, so the constructor returns and the window can appear while the
        // view model is still loading.
        ViewModel.InitializeAsync(parameter);
    }

    private void BuildExportMenu()
    {
        var catalog = App.Services.GetRequiredService<WorksheetExportCommandCatalog>();
        // -1 means no item has been added yet, which keeps a separator from appearing before the
        // first group.
        int lastGroup = -1;
        foreach (var command in catalog.GetVisible())
        {
            // A separator goes in only when the group differs from the previous command's group.
            // Groups are not sorted here, so catalog groups 1, 1, 2, 1 produce item, item,
            // separator, item, separator, item.
            if (lastGroup >= 0 && lastGroup != command.Group)
            {
                WorksheetExportFlyout.Items.Add(new MenuFlyoutSeparator());
            }

            // The id placed in Tag is the only thing ExportCommand_Click matches on, so each
            // item's Tag holds a WorksheetExportCommandId value.
            var item = new MenuFlyoutItem
            {
                Text = command.DisplayName,
                Tag = command.Id,
            };
            item.Click += ExportCommand_Click;
            WorksheetExportFlyout.Items.Add(item);
            lastGroup = command.Group;
        }
    }

    private async void ExportCommand_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from senders that are not FrameworkElements, or whose Tag is not a
        // WorksheetExportCommandId, are ignored.
        if (sender is not FrameworkElement { Tag: WorksheetExportCommandId id })
        {
            return;
        }

        // An id without a case below does nothing when clicked.
        switch (id)
        {
            case WorksheetExportCommandId.PreviewStudentAndTeacher:
                await ViewModel.OpenPackagePreviewAsync();
                break;
            case WorksheetExportCommandId.CopyStudent:
                ViewModel.CopyStudentVersionToClipboard();
                break;
            case WorksheetExportCommandId.CopyTeacher:
                ViewModel.CopyTeacherVersionToClipboard();
                break;
            case WorksheetExportCommandId.ExportStudentDocx:
                await ViewModel.ExportStudentVersionDocxAsync();
                break;
            case WorksheetExportCommandId.ExportTeacherDocx:
                await ViewModel.ExportTeacherVersionDocxAsync();
                break;
            case WorksheetExportCommandId.ExportStudentPdf:
                await ViewModel.ExportStudentVersionPdfAsync();
                break;
            case WorksheetExportCommandId.ExportTeacherPdf:
                await ViewModel.ExportTeacherVersionPdfAsync();
                break;
            case WorksheetExportCommandId.PrintStudentPdfBridge:
                await ViewModel.PrintStudentVersionAsync();
                break;
            case WorksheetExportCommandId.PrintTeacherPdfBridge:
                await ViewModel.PrintTeacherVersionAsync();
                break;
        }
    }

    private void BackToEditor_Click(object sender, RoutedEventArgs e)
    {
        // The view model is told first, and then this window closes.
        ViewModel.BackToEditor();
        Close();
    }

    /// <summary>
    /// Each handler from here on forwards one click wired in the XAML to a single view model
    /// method, without going through the catalog ids.
    /// </summary>
    private async void ExportStudentDocx_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.ExportStudentVersionDocxAsync();

    private async void ExportTeacherDocx_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.ExportTeacherVersionDocxAsync();

    private void ExportOdf_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ExportOdfPlaceholder();

    private void ExportClipboard_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ExportClipboard();

    private async void PackagePreview_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.OpenPackagePreviewAsync();

    private async void PrintStudentVersion_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.PrintStudentVersionAsync();

    private async void PrintTeacherVersion_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.PrintTeacherVersionAsync();

    private void CopyStudentVersion_Click(object sender, RoutedEventArgs e) =>
        ViewModel.CopyStudentVersionToClipboard();

    private void CopyTeacherVersion_Click(object sender, RoutedEventArgs e) =>
        ViewModel.CopyTeacherVersionToClipboard();

    private void ExportDocumentation_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ExportDocumentationPlaceholder();
}
