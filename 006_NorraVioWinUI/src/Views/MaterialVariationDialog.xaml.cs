/*
 * Builds a material variation request from the dialog's inputs: the constructor fills the kind
 * picker from a fixed option list, and clicking the primary button replaces Request with values
 * read from the controls.
 */
using Microsoft.UI.Xaml.Controls;
using NorraVio.Models;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Dialog that collects a <see cref="MaterialVariationRequest"/> for a variation
/// of the current material.
/// </summary>
public sealed partial class MaterialVariationDialog : ContentDialog
{
    /// <summary>
    /// Starts as a default instance, so Request is never null even if the primary button is never
    /// clicked.
    /// </summary>
    public MaterialVariationRequest Request { get; private set; } = new();

    public MaterialVariationDialog()
    {
        InitializeComponent();
        VariationKindComboBox.ItemsSource = MaterialVariationKindLabels.Options;
        // Index 0 preselects the first option, so a kind is chosen unless the option list is
        // empty.
        VariationKindComboBox.SelectedIndex = 0;
    }

    private void ContentDialog_PrimaryButtonClick(
        ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        var selected = VariationKindComboBox.SelectedItem as MaterialVariationKindOption;
        // A missing selection falls back to "Easier", instructions are trimmed, and indeterminate
        // (null) checkboxes count as false.
        Request = new MaterialVariationRequest
        {
            VariationKind = selected?.Kind ?? "Easier",
            Instructions = InstructionsTextBox.Text?.Trim() ?? string.Empty,
            IncludeStudentPage = IncludeStudentPageCheckBox.IsChecked ?? false,
            IncludeSolution = IncludeSolutionCheckBox.IsChecked ?? false,
            IncludeTeacherNotes = IncludeTeacherNotesCheckBox.IsChecked ?? false,
            IncludeDidacticRemarks = IncludeDidacticRemarksCheckBox.IsChecked ?? false,
            PreserveLearningObjective = PreserveObjectiveCheckBox.IsChecked ?? false,
            PreserveVocabularyItems = PreserveVocabularyCheckBox.IsChecked ?? false,
        };
    }
}
