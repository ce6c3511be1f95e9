/*
 * Holds one titled group of wizard cards. CountText reads "N item(s)" when every card is present,
 * or "Showing 3 of 10" when fewer cards than totalCount are passed.
 */
using System.Collections.Generic;

namespace NorraVio.WinUI.ViewModels;

public sealed class MaterialsStudioCategoryGroupViewModel
{
    public MaterialsStudioCategoryGroupViewModel(
        string title,
        int totalCount,
        IReadOnlyList<MaterialsStudioWizardCardViewModel> cards)
    {
        Title = title;
        Cards = cards;
        CountText = cards.Count == totalCount
            ? $"{totalCount} item(s)"
            : $"Showing {cards.Count} of {totalCount}";
    }

    public string Title { get; }

    public string CountText { get; }

    public IReadOnlyList<MaterialsStudioWizardCardViewModel> Cards { get; }
}
