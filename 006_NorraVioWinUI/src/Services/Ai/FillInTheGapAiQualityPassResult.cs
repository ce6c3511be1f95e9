using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed class FillInTheGapAiQualityPassResult
{
    public bool Enabled { get; set; }

    public bool Ran { get; set; }

    public bool Parsed { get; set; }

    public bool Canceled { get; set; }

    public bool Failed { get; set; }

    public bool NeedsRepair { get; set; }

    public string TargetLanguage { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public string StudentPage { get; set; } = string.Empty;

    public string Solution { get; set; } = string.Empty;

    public bool ChangedStudentPage { get; set; }

    public bool ChangedSolution { get; set; }

    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> DisplayedWarnings { get; set; } = Array.Empty<string>();

    public int WarningsSuppressedCount { get; set; }

    public bool PairwiseCheckRequired { get; set; }

    public bool RepairOnlyMode { get; set; }

    public bool StructuredItemPlanningRequired { get; set; }

    public bool StructuredItemPlanningRan { get; set; }

    public IReadOnlyList<FillInTheGapPlannedItem> PlannedItems { get; set; } = Array.Empty<FillInTheGapPlannedItem>();

    public int PlannedItemCount { get; set; }

    public int InvalidPlannedItemCount { get; set; }

    public int PromptTokenEstimate { get; set; }

    public int CompletionTokenEstimate { get; set; }

    public string PromptPreview { get; set; } = string.Empty;
}
