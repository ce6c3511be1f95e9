/*
 * Immutable display model for one wizard card. The constructor stores the given values, removes
 * duplicates from the category and input-type lists, and ranks the status into StatusSort for
 * ordering. ActionHintVisibility lets the view hide an empty hint without a converter.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class MaterialsStudioWizardCardViewModel
{
    public MaterialsStudioWizardCardViewModel(
        string id,
        string liveWizardId,
        string intendedSkeletonId,
        string name,
        string description,
        string toolType,
        string status,
        string category,
        string iconPath,
        string badgeSummary,
        bool canOpen,
        string actionText,
        string actionHint,
        string searchIndexText,
        DidacticCategory primaryCategoryValue,
        int primaryCategorySort,
        int sortOrder,
        IReadOnlyList<DidacticCategory> didacticCategories,
        IReadOnlyList<MaterialInputType> materialInputTypes,
        bool isRecommendedForFirstWave)
    {
        Id = id;
        LiveWizardId = liveWizardId;
        IntendedSkeletonId = intendedSkeletonId;
        Name = name;
        Description = description;
        ToolType = toolType;
        Status = status;
        Category = category;
        IconPath = iconPath;
        BadgeSummary = badgeSummary;
        CanOpen = canOpen;
        ActionText = actionText;
        ActionHint = actionHint;
        SearchIndexText = searchIndexText;
        PrimaryCategoryValue = primaryCategoryValue;
        PrimaryCategorySort = primaryCategorySort;
        SortOrder = sortOrder;
        // Distinct keeps the first occurrence of each value in order, and ToArray copies the
        // result, so later changes to the caller's lists do not reach the card.
        DidacticCategories = didacticCategories.Distinct().ToArray();
        MaterialInputTypes = materialInputTypes.Distinct().ToArray();
        IsRecommendedForFirstWave = isRecommendedForFirstWave;
        // Ranks known statuses from Production (0) to Compatibility (3). The match is exact and
        // case-sensitive, so any other value, such as "beta" or null, ranks 4 and sorts last.
        StatusSort = status switch
        {
            "Production" => 0,
            "Beta" => 1,
            "Experimental" => 2,
            "Compatibility" => 3,
            _ => 4
        };
    }

    public string Id { get; }

    public string LiveWizardId { get; }

    public string IntendedSkeletonId { get; }

    public string Name { get; }

    public string Description { get; }

    public string ToolType { get; }

    public string Status { get; }

    public string Category { get; }

    public string IconPath { get; }

    public string BadgeSummary { get; }

    public bool CanOpen { get; }

    public string ActionText { get; }

    public string ActionHint { get; }

    public string SearchIndexText { get; }

    public DidacticCategory PrimaryCategoryValue { get; }

    public int PrimaryCategorySort { get; }

    public int SortOrder { get; }

    public IReadOnlyList<DidacticCategory> DidacticCategories { get; }

    public IReadOnlyList<MaterialInputType> MaterialInputTypes { get; }

    public bool IsRecommendedForFirstWave { get; }

    public int StatusSort { get; }

    /// <summary>
    /// Collapses the hint when it is null, empty or whitespace, and shows it otherwise.
    /// </summary>
    public Visibility ActionHintVisibility =>
        string.IsNullOrWhiteSpace(ActionHint) ? Visibility.Collapsed : Visibility.Visible;
}
