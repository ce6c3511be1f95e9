/*
 * Lets the user enter a URL, load a preview through the import workflow, pick a placement and
 * confirm the imported resource. The load handler fills the shared Resource property and enables
 * the primary button only after a successful preview. The primary-button handler keeps the dialog
 * open while Resource is null and otherwise stamps the selected placement onto it.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.Views
{
    public sealed partial class WebsiteImportDialog : ContentDialog
    {
        private readonly IWebSourceImportWorkflow _workflow;

        public ImportedResource? Resource { get; private set; }

        /// <summary>
        /// Falls back to Workspace when nothing is selected or the selection is not an Option.
        /// </summary>
        public ImportedResourcePlacement Placement =>
            (PlacementComboBox.SelectedItem as Option)?.Value
            ?? ImportedResourcePlacement.Workspace;

        public WebsiteImportDialog(
            IWebSourceImportWorkflow workflow,
            ImportedResourcePlacement placement)
        {
            _workflow = workflow;
            InitializeComponent();
            PlacementComboBox.ItemsSource = new[]
            {
                new Option("Workspace", ImportedResourcePlacement.Workspace),
                new Option("Classroom", ImportedResourcePlacement.Classroom),
                new Option("Sequence", ImportedResourcePlacement.Sequence),
                new Option("Lesson", ImportedResourcePlacement.Lesson),
                new Option("Materials", ImportedResourcePlacement.Materials),
                new Option("Evaluation", ImportedResourcePlacement.Evaluation),
            };
            PlacementComboBox.SelectedItem = new Option(string.Empty, placement);
            // Matching is by Value alone, since record equality would also compare Label.
            foreach (Option option in PlacementComboBox.Items.Cast<Option>())
            {
                if (option.Value == placement)
                {
                    PlacementComboBox.SelectedItem = option;
                    break;
                }
            }

            // The primary button stays disabled until a preview loads successfully.
            IsPrimaryButtonEnabled = false;
        }

        private async void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Resource and disabling the primary button first means a failed or pending
            // load cannot be confirmed with an earlier result.
            IsPrimaryButtonEnabled = false;
            StatusTextBlock.Text = "Loading website…";
            Resource = null;

            WebImportResult result = await _workflow.LoadPreviewAsync(UrlTextBox.Text);
            if (!result.Succeeded)
            {
                StatusTextBlock.Text = result.Message;
                PreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }

            Resource = result.Resource;
            // Placement is copied now and again on confirm, because the user may change the combo
            // box after loading.
            Resource.Placement = Placement;
            TitleTextBlock.Text = Resource.Title;
            MetadataTextBlock.Text = $"{Resource.WebPage?.SiteName ?? Resource.WebPage?.CanonicalUri}\nRetrieved {Resource.WebPage?.RetrievedAtUtc.ToLocalTime():g}";
            PreviewTextBox.Text = Resource.ExtractedText;
            // Warnings replace the loading text, so an empty warning list leaves the status blank.
            StatusTextBlock.Text = string.Join(" ", Resource.Warnings);
            PreviewPanel.Visibility = Visibility.Visible;
            IsPrimaryButtonEnabled = true;
        }

        private sealed record Option(string Label, ImportedResourcePlacement Value)
        {
            /// <summary>
            /// Supplies the text the combo box shows for each entry.
            /// </summary>
            public override string ToString() => Label;
        }

        private void AddAsSourceButtonClick(
            ContentDialog sender,
            ContentDialogButtonClickEventArgs args)
        {
            if (Resource is null)
            {
                // Cancelling keeps the dialog open when no preview has been loaded.
                args.Cancel = true;
                return;
            }

            Resource.Placement = Placement;
        }
    }
}
