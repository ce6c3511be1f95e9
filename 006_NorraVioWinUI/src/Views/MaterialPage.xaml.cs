/*
 * Code-behind for the materials page. It takes its view model and navigation service from
 * App.Services and loads the view model when the page is loaded. Clicks either call the view
 * model, open a material picker dialog and then navigate to the wizard or the review, or build a
 * studio wizard navigation parameter. A second part is a local prompt builder: four builder kinds
 * share one set of input boxes. SelectMaterialBuilder records the current kind and shows only the
 * boxes that kind uses, while generating reads every box with a default fallback and passes the
 * result to MaterialBuilderPromptTemplates.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class MaterialPage : Page
{
    /// <summary>
    /// Resolved once in the constructor and also set as the page's DataContext.
    /// </summary>
    public MaterialHubViewModel ViewModel { get; }
    private ShellNavigationService NavigationService { get; }
    /// <summary>
    /// The builder kind last passed to SelectMaterialBuilder. Generate passes it to the template
    /// generator, and reset reselects it.
    /// </summary>
    private MaterialBuilderKind _selectedBuilderKind;

    public MaterialPage()
    {
        InitializeComponent();
        // GetRequiredService throws if the type is not registered, so construction fails rather
        // than leaving a null view model.
        ViewModel = App.Services.GetRequiredService<MaterialHubViewModel>();
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        DataContext = ViewModel;
        Loaded += MaterialPage_Loaded;
        // Must follow InitializeComponent, because it writes to named builder controls. It sets
        // the worksheet kind as the starting state and the status to "Ready."
        SelectMaterialBuilder(MaterialBuilderKind.WorksheetBuilder);
    }

    private void MaterialPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs on every Loaded event, which in WinUI can fire again when the page re-enters the
        // visual tree.
        ViewModel.Load();
    }

    private async void OpenMaterial_Click(object sender, RoutedEventArgs e)
    {
        // A ContentDialog in WinUI 3 needs a XamlRoot before ShowAsync can show it.
        var dialog = new Controls.MaterialLibraryDialog
        {
            XamlRoot = XamlRoot,
        };
        var result = await dialog.ShowAsync();
        // Primary opens the selected material as is and Secondary opens it as a copy. A closed
        // dialog or a blank selection does nothing.
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(dialog.SelectedMaterialId))
        {
            NavigationService.NavigateToMaterialWizardForMaterial(dialog.SelectedMaterialId);
        }
        else if (result == ContentDialogResult.Secondary && !string.IsNullOrWhiteSpace(dialog.SelectedMaterialId))
        {
            NavigationService.NavigateToMaterialWizardForMaterial(dialog.SelectedMaterialId, openAsCopy: true);
        }
    }

    private void ImportMaterial_Click(object sender, RoutedEventArgs e) => ViewModel.ImportPlaceholder();

    private void ScanMaterial_Click(object sender, RoutedEventArgs e) => ViewModel.ScanPlaceholder();

    private void EditMaterialsContext_Click(object sender, RoutedEventArgs e)
    {
        // Only the IsOpen flag of the resolved context manager is set; no navigation happens.
        var cm = App.Services.GetRequiredService<ContextManagerViewModel>();
        cm.IsOpen = true;
    }

    private async void ReviewMaterial_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Controls.MaterialLibraryDialog
        {
            XamlRoot = XamlRoot,
        };
        var result = await dialog.ShowAsync();
        // Unlike OpenMaterial_Click, both dialog buttons lead to the same review navigation.
        if ((result == ContentDialogResult.Primary || result == ContentDialogResult.Secondary) &&
            !string.IsNullOrWhiteSpace(dialog.SelectedMaterialId))
        {
            NavigationService.NavigateToTeachingMaterialReviewForMaterial(dialog.SelectedMaterialId);
        }
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e) => ViewModel.ClearFilters();

    private void MaterialCategory_Click(object sender, RoutedEventArgs e)
    {
        // The category name comes from the button's Tag string. A sender without a string Tag
        // leaves the filter unchanged.
        if (sender is FrameworkElement element && element.Tag is string categoryId)
        {
            ViewModel.SelectedCategoryFilter = categoryId;
        }
    }

    private async void WizardGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Cards with CanOpen false are ignored. Image tool cards are handled in place and never
        // navigate.
        if (e.ClickedItem is MaterialsStudioWizardCardViewModel wizard && wizard.CanOpen)
        {
            if (await TryRunStudioImageToolAsync(wizard))
            {
                return;
            }

            NavigationService.NavigateToMaterialWizard(CreateStudioNavigationParameter(wizard));
        }
    }

    private async void StudioWizardOpen_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as WizardGrid_ItemClick, but the card comes from the button's Tag.
        if (sender is Button { Tag: MaterialsStudioWizardCardViewModel wizard } && wizard.CanOpen)
        {
            if (await TryRunStudioImageToolAsync(wizard))
            {
                return;
            }

            NavigationService.NavigateToMaterialWizard(CreateStudioNavigationParameter(wizard));
        }
    }

    /// <summary>
    /// Returns true when the card is a context image tool and its action has run, which tells
    /// callers to skip navigation. An id of "describe-image" in any case runs the description; any
    /// other accepted id runs the transcription.
    /// </summary>
    private async Task<bool> TryRunStudioImageToolAsync(MaterialsStudioWizardCardViewModel wizard)
    {
        if (!MaterialHubViewModel.IsContextImageTool(wizard.Id))
        {
            return false;
        }

        var cm = App.Services.GetRequiredService<ContextManagerViewModel>();
        // The context manager is opened before the image call is awaited.
        cm.IsOpen = true;

        if (string.Equals(wizard.Id, "describe-image", StringComparison.OrdinalIgnoreCase))
        {
            await cm.DescribeSelectedTeacherImageAsync();
        }
        else
        {
            await cm.TranscribeTextFromSelectedTeacherImageAsync();
        }

        return true;
    }

    /// <summary>
    /// Maps a studio card to navigation ids. For example, a card with Id "Matching" always gets
    /// route "matching" and skeleton "matching-v0", whatever its LiveWizardId. A card with Id
    /// "quiz" and a blank LiveWizardId gets route "quiz".
    /// </summary>
    private static MaterialWizardNavigationParameter CreateStudioNavigationParameter(MaterialsStudioWizardCardViewModel wizard)
    {
        var runnableWizardId = string.Equals(wizard.Id, "matching", StringComparison.OrdinalIgnoreCase)
            ? "matching"
            : (string.IsNullOrWhiteSpace(wizard.LiveWizardId) ? wizard.Id : wizard.LiveWizardId);
        var intendedSkeletonId = string.Equals(wizard.Id, "matching", StringComparison.OrdinalIgnoreCase)
            ? "matching-v0"
            : wizard.IntendedSkeletonId;
        // Each typed id whose TryCreate fails becomes null instead of throwing, while the raw
        // strings are still passed along.
        return new MaterialWizardNavigationParameter
        {
            CapabilityId = MaterialTypeId.TryCreate(wizard.Id, out var capabilityId)
                ? capabilityId
                : null,
            RouteId = MaterialRouteId.TryCreate(runnableWizardId, out var routeId)
                ? routeId
                : null,
            MicroWizardId = MaterialMicroWizardId.TryCreate(wizard.Id, out var microWizardId)
                ? microWizardId
                : null,
            SkeletonId = MaterialSkeletonId.TryCreate(intendedSkeletonId, out var skeletonId)
                ? skeletonId
                : null,
            WizardId = runnableWizardId,
            LiveWizardId = runnableWizardId,
            RegistryMicroWizardId = wizard.Id,
            IntendedSkeletonId = intendedSkeletonId,
            SkeletonIntentSource = string.IsNullOrWhiteSpace(intendedSkeletonId) ? "DirectLiveWizard" : "RegistryCard",
        };
    }

    private void ClassicMaterialWizard_Click(object sender, RoutedEventArgs e)
    {
        // Always starts the wizard with the fixed id "create-text".
        NavigationService.NavigateToMaterialWizard("create-text");
    }

    private void RecentMaterials_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Recent items open the stored material directly, never as a copy.
        if (e.ClickedItem is MaterialSummary summary &&
            !string.IsNullOrWhiteSpace(summary.Id))
        {
            NavigationService.NavigateToMaterialWizardForMaterial(summary.Id);
        }
    }

    private void WorksheetBuilder_Click(object sender, RoutedEventArgs e) =>
        SelectMaterialBuilder(MaterialBuilderKind.WorksheetBuilder);

    private void DifferentiationBuilder_Click(object sender, RoutedEventArgs e) =>
        SelectMaterialBuilder(MaterialBuilderKind.DifferentiationBuilder);

    private void BoardNoteBuilder_Click(object sender, RoutedEventArgs e) =>
        SelectMaterialBuilder(MaterialBuilderKind.BoardNoteBuilder);

    private void ImagePromptBuilder_Click(object sender, RoutedEventArgs e) =>
        SelectMaterialBuilder(MaterialBuilderKind.ImagePromptBuilder);

    private void GenerateBuilderPrompt_Click(object sender, RoutedEventArgs e)
    {
        // All ten boxes are read whatever their visibility, so a hidden box still contributes its
        // text or its default. Each default matches the value ResetBuilderDefaults writes.
        var input = new MaterialBuilderPromptInput(
            ReadText(BuilderSubjectBox, "English"),
            ReadText(BuilderClassLevelBox, "Year 7 / A2"),
            ReadText(BuilderTopicBox, "Simple past vs. present perfect"),
            ReadText(BuilderLearningGoalBox, "Students can distinguish between completed past actions and experiences connected to the present."),
            ReadComboText(BuilderDifficultyBox, "Normal"),
            ReadText(BuilderLanguageBox, "English"),
            ReadText(BuilderOriginalTaskBox, "Explain when to use the simple past and present perfect, then write five example sentences."),
            ReadText(BuilderLengthBox, "120-180 words"),
            ReadText(BuilderPurposeBox, "Worksheet illustration"),
            ReadText(BuilderStyleBox, "Clean educational illustration"));

        // Replaces any earlier output rather than appending to it.
        BuilderOutputBox.Text = MaterialBuilderPromptTemplates.Generate(_selectedBuilderKind, input);
        BuilderStatusText.Text = "Prompt generated.";
    }

    private void CopyBuilderPrompt_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace output counts as nothing generated.
        if (string.IsNullOrWhiteSpace(BuilderOutputBox.Text))
        {
            BuilderStatusText.Text = "Generate a prompt first.";
            return;
        }

        try
        {
            var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(BuilderOutputBox.Text);
            // Clipboard access can throw, for example when another process holds it; the message
            // goes to the status line instead of escaping the handler.
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            BuilderStatusText.Text = "Prompt copied.";
        }
        catch (Exception ex)
        {
            BuilderStatusText.Text = $"Could not copy prompt: {ex.Message}";
        }
    }

    private void ResetBuilderPrompt_Click(object sender, RoutedEventArgs e)
    {
        // Reselecting after the reset re-applies the visibility and sets "Ready.", and the next
        // line then overwrites that status.
        ResetBuilderDefaults();
        SelectMaterialBuilder(_selectedBuilderKind);
        BuilderStatusText.Text = "Builder reset.";
    }

    private void SelectMaterialBuilder(MaterialBuilderKind kind)
    {
        _selectedBuilderKind = kind;
        // An unknown kind falls back to the worksheet title but gets an empty subtitle.
        BuilderTitleText.Text = kind switch
        {
            MaterialBuilderKind.WorksheetBuilder => "Worksheet Builder",
            MaterialBuilderKind.DifferentiationBuilder => "Differentiation Builder",
            MaterialBuilderKind.BoardNoteBuilder => "Hefteintrag / Board Note Builder",
            MaterialBuilderKind.ImagePromptBuilder => "Image Prompt Builder",
            _ => "Worksheet Builder",
        };
        BuilderSubtitleText.Text = kind switch
        {
            MaterialBuilderKind.WorksheetBuilder => "Create a complete printable worksheet prompt with answer key.",
            MaterialBuilderKind.DifferentiationBuilder => "Turn one task into support, standard, advanced, LRS, and DaZ/DaF versions.",
            MaterialBuilderKind.BoardNoteBuilder => "Generate a concise notebook or board-note prompt for students.",
            MaterialBuilderKind.ImagePromptBuilder => "Create an image-generation prompt suitable for worksheets and slides.",
            _ => string.Empty,
        };
        // Learning goal and difficulty show only for worksheets, original task only for
        // differentiation, length only for board notes, and purpose and style only for image
        // prompts. Subject, class level, topic and language are never hidden here.
        BuilderLearningGoalBox.Visibility = kind == MaterialBuilderKind.WorksheetBuilder ? Visibility.Visible : Visibility.Collapsed;
        BuilderDifficultyPanel.Visibility = kind == MaterialBuilderKind.WorksheetBuilder ? Visibility.Visible : Visibility.Collapsed;
        BuilderOriginalTaskPanel.Visibility = kind == MaterialBuilderKind.DifferentiationBuilder ? Visibility.Visible : Visibility.Collapsed;
        BuilderLengthBox.Visibility = kind == MaterialBuilderKind.BoardNoteBuilder ? Visibility.Visible : Visibility.Collapsed;
        BuilderPurposeBox.Visibility = kind == MaterialBuilderKind.ImagePromptBuilder ? Visibility.Visible : Visibility.Collapsed;
        BuilderStyleBox.Visibility = kind == MaterialBuilderKind.ImagePromptBuilder ? Visibility.Visible : Visibility.Collapsed;
        BuilderStatusText.Text = "Ready.";
    }

    private void ResetBuilderDefaults()
    {
        BuilderSubjectBox.Text = "English";
        BuilderClassLevelBox.Text = "Year 7 / A2";
        BuilderTopicBox.Text = "Simple past vs. present perfect";
        BuilderLearningGoalBox.Text = "Students can distinguish between completed past actions and experiences connected to the present.";
        // Selects the second difficulty item. ReadComboText falls back to "Normal" only when no
        // item with string content is selected.
        BuilderDifficultyBox.SelectedIndex = 1;
        BuilderLanguageBox.Text = "English";
        BuilderOriginalTaskBox.Text = "Explain when to use the simple past and present perfect, then write five example sentences.";
        BuilderLengthBox.Text = "120-180 words";
        BuilderPurposeBox.Text = "Worksheet illustration";
        BuilderStyleBox.Text = "Clean educational illustration";
        // Clearing the output means a copy right after a reset reports "Generate a prompt first."
        BuilderOutputBox.Text = string.Empty;
    }

    /// <summary>
    /// Whitespace-only text yields the fallback; any other text is trimmed, so "  English " becomes
    /// "English".
    /// </summary>
    private static string ReadText(TextBox textBox, string fallback) =>
        string.IsNullOrWhiteSpace(textBox.Text) ? fallback : textBox.Text.Trim();

    /// <summary>
    /// Only a selected ComboBoxItem whose Content is a non-blank string counts. Any other content,
    /// or no selection, yields the fallback.
    /// </summary>
    private static string ReadComboText(ComboBox comboBox, string fallback) =>
        comboBox.SelectedItem is ComboBoxItem item && item.Content is string text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : fallback;
}
