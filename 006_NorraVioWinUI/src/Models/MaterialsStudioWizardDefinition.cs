using System.Diagnostics.CodeAnalysis;

namespace NorraVio.WinUI.Models;

/// <summary>
/// Strongly-typed descriptor for a Materials Studio wizard / tool type.
/// Idea catalog entries are represented as instances of this class with
/// explicit <see cref="Status"/> markers so the UI can clearly
/// show what is live, prepared, or planned.
/// </summary>
public sealed class MaterialsStudioWizardDefinition
{
    /// <summary>Stable unique identifier (e.g. "lesson-plan", "vocabulary").</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Full display name (e.g. "Lesson-Plan Generator").</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Short, user-facing label (e.g. "Lesson plan"). Used in taskbar/sidebar
    /// where full titles are too long for icon-tag chrome.</summary>
    public string ShortName { get; set; }

    /// <summary>One-line didactic description of what the tool produces.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Coarse tool type used by workflow filtering and future wizard contracts.
    /// This is a planning axis only; it does not implement any additional tool type.
    /// </summary>
    public MaterialsStudioToolType ToolType { get; set; }

    /// <summary>One or more didactic categories (MagicSchool "Subject").</summary>
    public IReadOnlyList<DidacticCategory> DidacticCategories { get; set; } =
        Array.Empty<DidacticCategory>();

    /// <summary>Primary task type slug (MagicSchool "Task Type").</summary>
    public string TaskType { get; set; } = string.Empty;

    /// <summary>Refined task-type slugs (MagicSchool "Detail Task Type").</summary>
    public IReadOnlyList<string> DetailTaskTypes { get; set; } = Array.Empty<string>();

    /// <summary>High-level competence goals (Competence Goal dropdown).</summary>
    public IReadOnlyList<CompetenceGoal> CompetenceGoals { get; set; } =
        Array.Empty<CompetenceGoal>();

    /// <summary>Possible sub-goals (Sub-goals multi-select).</summary>
    public IReadOnlyList<string> CompetenceSubGoals { get; set; } = Array.Empty<string>();

    /// <summary>Optional source-topic and didactic context profiles.</summary>
    public IReadOnlyList<string> SubjectProfiles { get; set; } = Array.Empty<string>();

    /// <summary>Material input types (Material Input dropdown).</summary>
    public IReadOnlyList<MaterialInputType> MaterialInputs { get; set; } =
        Array.Empty<MaterialInputType>();

    /// <summary>Output types (Type dropdown).</summary>
    public IReadOnlyList<MaterialOutputType> OutputTypes { get; set; } =
        Array.Empty<MaterialOutputType>();

    /// <summary>Possible social forms (Social form dropdown).</summary>
    public IReadOnlyList<SocialForm> SocialForms { get; set; } = Array.Empty<SocialForm>();

    /// <summary>Teaching/lesson stages (Lesson stage dropdown).</summary>
    public IReadOnlyList<LessonPhase> LessonPhases { get; set; } = Array.Empty<LessonPhase>();

    /// <summary>Readiness / capability of this Materials Studio entry today.</summary>
    public ProductCapabilityLevel CapabilityLevel { get; set; } = ProductCapabilityLevel.Planned;

    /// <summary>Capability row maturity altitude; defaults to Roadmap for fail-closed catalog entries.</summary>
    public MaterialCapabilityKind CapabilityKind { get; set; } = MaterialCapabilityKind.RoadmapItem;

    /// <summary>Maturity gate that determines UI visibility and runtime approval scope.</summary>
    public MaterialMaturity Maturity { get; set; } = MaterialMaturity.Roadmap;

    /// <summary>
    /// Static defaults for Details values that become known when this row is opened.
    /// Keys match details-panel value ids; values remain ordinary local form content.
    /// </summary>
    public IReadOnlyDictionary<string, string> DefaultPresetValues { get; set; } =
        new Dictionary<string, string>();

    // --- Wireframe / adaptation section keywords -----------------------------
    /// <summary>Cognitive levels (Cognitive level)</summary>
    public IReadOnlyList<string> CognitiveLevels { get; set; } = Array.Empty<string>();

    /// <summary>Difficulty / level controls (Difficulty level, Matching student level)</summary>
    public IReadOnlyList<string> DifficultyControls { get; set; } = Array.Empty<string>();

    /// <summary>Assessment use (Assessment use)</summary>
    public IReadOnlyList<string> AssessmentUse { get; set; } = Array.Empty<string>();

    /// <summary>Differentiation use (Differentiation Use)</summary>
    public IReadOnlyList<string> DifferentiationUse { get; set; } = Array.Empty<string>();

    /// <summary>Technical / creative requirements (Technical requirements, Customization)</summary>
    public IReadOnlyList<string> TechnicalRequirements { get; set; } = Array.Empty<string>();

    /// <summary>Quality guards carried into the generated material</summary>
    public IReadOnlyList<string> QualityGuards { get; set; } = Array.Empty<string>();

    // --- Implementation status -----------------------------------------------
    /// <summary>Shortcut for backend routing integration planning.</summary>
    public string SourceRegistryMicroWizardId { get; set; }

    /// <summary>Intended future backend skeleton id; never wired to a real skeleton yet.</summary>
    public string IntendedSkeletonId { get; set; }

    /// <summary>Short future output expectation summary for planning/debug text.</summary>
    public string OutputExpectationsSummary { get; set; }

    /// <summary>Future default item-count semantics, documented as planning metadata only.</summary>
    public string DefaultItemCountSemantics { get; set; }

    /// <summary>Id of the live wizard that opens for this entry, if any.</summary>
    public string LiveWizardId { get; set; }

    /// <summary>Task type passed to the live wizard instead of <see cref="TaskType"/>, if set.</summary>
    public string LiveWizardTaskTypeOverride { get; set; }

    /// <summary>Subtype passed to the live wizard, if set.</summary>
    public string LiveWizardSubtypeOverride { get; set; }

    /// <summary>How the entry is opened from the catalog.</summary>
    public WizardOpenBehavior OpenBehavior { get; set; }

    /// <summary>Short hint text shown when the entry is opened.</summary>
    public string OpenHint { get; set; }

    /// <summary>Current planning state.</summary>
    public WizardImplementationStatus Status { get; set; }

    /// <summary>
    /// True only for wizards that can currently be used for generation. Keep this false
    /// for all planned entries so the catalog can be rendered incrementally without
    /// overstating feature readiness.
    /// </summary>
    public bool IsLaunchable { get; set; }

    // --- Backend-compatible launch routing -----------------------------------
    /// <summary>Canonical material route chosen for this UI row, if any.</summary>
    public MaterialRouteId? RouteId { get; set; }

    /// <summary>Top-level generator bucket used to bridge UI rows to the backend spine.</summary>
    public MaterialTypeId? ParentGeneratorId { get; set; }

    /// <summary>Explicit micro-wizard bucket within the generator, when known.</summary>
    public MaterialMicroWizardId? MicroWizardId { get; set; }

    /// <summary>Compatibility skeleton selected immediately before the shared generation path.</summary>
    public MaterialSkeletonId? SkeletonId { get; set; }

    /// <summary>
    /// True when a replacement exists and this entry should only be used for legacy
    /// state resolution — not shown in the clean visible catalog by default.
    /// </summary>
    public bool IsLegacy { get; set; }

    /// <summary>
    /// Composite contract consumed by first-wave component bodies. When non-null,
    /// affordance chips are derived from it instead of hand-maintained CSV lists.
    /// </summary>
    public MaterialContractDescriptor? Contract { get; set; }

    /// <summary>
    /// True when the entry has a route and a contract and its maturity lets the runtime use it.
    /// </summary>
    public bool HasApprovedRuntimeMapping =>
        RouteId is not null && Contract is not null && Maturity is not (MaterialMaturity.Planned or MaterialMaturity.Roadmap or MaterialMaturity.Disabled);

    /// <summary>
    /// MaterialTypeId of the renamed/replacement target. When set, the
    /// selection service resolves this legacy row to that catalog entry.
    /// </summary>
    public MaterialTypeId? ReplacementId { get; set; }

    /// <summary>
    /// Human-readable line shown on legacy / preparation warning cards.
    /// </summary>
    public string? DeprecationMessage { get; set; }

    /// <summary>
    /// Stable legacy / preparation ids that should resolve to this definition.
    /// </summary>
    public IReadOnlyList<string> LegacyIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// True when this entry is part of the recommended first-wave package and
    /// should surface in the visible catalog.
    /// </summary>
    public bool IsRecommendedForFirstWave { get; set; }

    /// <summary>
    /// True when this entry is visible in Materials Studio now. False = kept
    /// in the definitions file for traceability but hidden from the visible
    /// catalog (placeholder material, unused activity, legacy catch-all, etc.).
    /// Defaults to true so existing entries stay visible.
    /// </summary>
    public bool IsVisibleInMaterialsStudio { get; set; } = true;

    /// <summary>
    /// Optional keyword tags that help discoverability in card UI / search.
    /// Not an authoritative backend routing terminology.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; set; } = Array.Empty<string>();

    /// <summary>Stable deterministic ordering for grouping and tests.</summary>
    public int SortOrder { get; set; }
}
