using System.Diagnostics.CodeAnalysis;

namespace NorraVio.WinUI.Models;

/// <summary>
/// Read-only metadata extension for <see cref="MaterialRoadmapEntry"/>: copies the
/// 20-material implementation manifest into catalog metadata without changing the
/// bounded material registry, visual state, UI stage count, or enabled behavior.
///
/// Does not participate in wizard selection, availability filtering, retry
/// applicability, warning state, or generation dispatch.
/// </summary>
public sealed record MaterialPriorityPlanDescriptor
{
    /// <summary>Stable priority/order number from 1 to 20.</summary>
    public required int PriorityNumber { get; init; }

    /// <summary>Canonical slug matching <see cref="MaterialTypeId.Value"/>.</summary>
    public required MaterialTypeId CanonicalId { get; init; }

    /// <summary>Human-readable material name from the manifest.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Existing <see cref="MaterialSelectionGroupCatalog"/> id that bridges this
    /// priority entry, or <see langword="null"/> when the entry is above the
    /// existing catalog depth.
    /// </summary>
    public MaterialTypeId? ExistingRegistryId { get; init; }

    /// <summary>Short-name or detail-type aliases mapping to this entry.</summary>
    public IReadOnlyList<string> AliasIds { get; init; } = Array.Empty<string>();

    /// <summary>Logical technical family derived from the four-family manifest taxonomy.</summary>
    public required string TechnicalFamily { get; init; }

    /// <summary>Primary manifest capability kind.</summary>
    public required MaterialCapabilityKind CapabilityKind { get; init; }

    /// <summary>Current implementation state label.</summary>
    public required string CurrentState { get; init; }

    /// <summary>Target maturity level aligned with the phased implementation.</summary>
    public required MaterialMaturity TargetMaturity { get; init; }

    /// <summary>
    /// Planned route/group/parent-generator route. May point to a grouping route
    /// that is not yet bounded by <see cref="MaterialRouteId"/>.
    /// </summary>
    public MaterialTypeId? PlannedParentGeneratorId { get; init; }

    /// <summary>Fixed task-subtype labels from the implementation manifest.</summary>
    public IReadOnlyList<MaterialTaskSubtypeId> TaskSubtypes { get; init; } = Array.Empty<MaterialTaskSubtypeId>();

    /// <summary>Prompt profile family or planned static family.</summary>
    public required string PromptProfileFamily { get; init; }

    /// <summary>Planned future wizard skeleton id (no runtime skeleton today).</summary>
    public required string PlannedSkeletonId { get; init; }

    /// <summary>Short output-contract summary text.</summary>
    public required string OutputContract { get; init; }

    /// <summary>Parser or structure-normaliser contract kind.</summary>
    public required ParsingContractKind Parser { get; init; }

    /// <summary>Static guardrail summary text.</summary>
    public required string GuardrailContract { get; init; }

    /// <summary>Repair/null-repair contract kind.</summary>
    public required RepairContractKind RepairContract { get; init; }

    /// <summary>Output renderer or review-surface descriptor text.</summary>
    public required string Renderer { get; init; }

    /// <summary>Whether external source selection or stale/current/mixed logic is required.</summary>
    public required bool SourceRequired { get; init; }

    /// <summary>Whether vision-capable endpoint readiness is required.</summary>
    public required bool VisionDependency { get; init; }

    /// <summary>Whether image-generation or artwork dependency is required.</summary>
    public required bool ImageGenerationDependency { get; init; }

    /// <summary>Implementation phase from the manifest metadata.</summary>
    public required string ImplementationPhase { get; init; }

    /// <summary>Recommended next pass step text.</summary>
    public required string RecommendedNextPass { get; init; }

    /// <summary>Dependency summary (canonical ids or dependency-class labels).</summary>
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();

    /// <summary>Open-decisions marker or <c>None</c> when no decisions remain.</summary>
    public string OpenDecisions { get; init; } = "None";
}
