/*
 * Verifies the material capability registry against a fixed inventory. Each public entry point
 * builds a fresh MaterialsStudioWizardRegistry and stops at the first broken expectation, because
 * Require throws InvalidOperationException. A caller therefore gets either a one-line success
 * message list or an exception. RunRegistry checks counts, ID uniqueness and validity, the
 * maturity split and the Production policy, then hands the Beta, alias and parent checks to
 * private helpers. The remaining entry points check skeleton IDs, guardrail contracts and
 * compatibility routes, or forward to manual test suites in the Ai namespaces and collect their
 * messages.
 */
using NorraVio.WinUI.Models;

using System.Linq;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Smoke checks für die ID-zentrierte Fähigkeitsregistry.
/// </summary>
public static class MaterialCapabilityContractSmokeChecks
{
    /// <summary>
    /// Registry size without the backing generators; RunRegistry adds the 8 backing generators, so
    /// the expected total is 307 + 8 = 315.
    /// </summary>
    private const int InventoriedDefinitionCount = 307;

    /// <summary>
    /// Exact set of IDs expected from MaterialCapabilityBackingDefinitions.Create(). Both sides are
    /// sorted before comparison, so declaration order is irrelevant, but adding, removing or
    /// renaming any ID fails the check.
    /// </summary>
    private static readonly string[] BackingGeneratorIds =
    [
        "create-text",
        "questions-to-text",
        "differentiation-builder",
        "text-comprehension-generator",
        "listening-comprehension-generator",
        "creative-task",
        "visual-arts-interpretation",
        "theatrical-interpretation"
    ];

    /// <summary>
    /// The 22 preset IDs that must each be Experimental. The membership check is one-directional,
    /// so an extra Experimental preset is caught only by the count of 22 checked alongside it.
    /// </summary>
    private static readonly string[] ExperimentalPresetIds =
    [
        "true-false-not-in-text",
        "multiple-choice-test",
        "short-answer-questions",
        "open-questions",
        "who-says-what",
        "sequence-put-in-order",
        "note-taking-table",
        "form-insertion",
        "text-type-task",
        "source-profile",
        "cause-effect-chain",
        "timeline",
        "comparison-table",
        "thesis-evidence-explanation",
        "explanation",
        "notebook-entry",
        "board-plan",
        "graduated-hints",
        "three-level-version",
        "claim-check-against-source",
        "question-cards",
        "summary-task"
    ];

    public static IReadOnlyList<string> RunRegistry()
    {
        var registry = new MaterialsStudioWizardRegistry();
        var all = registry.GetAll();
        // Sorting both sequences lets SequenceEqual act as an order-independent comparison; a
        // duplicated ID would still make the lengths differ.
        var expectedBackingGenerators = Enumerable.Order(BackingGeneratorIds).ToArray();
        var actualBackingGenerators = MaterialCapabilityBackingDefinitions.Create().Select(item => item.Id).Order().ToArray();
        var backingInventoryMatches = actualBackingGenerators.SequenceEqual(expectedBackingGenerators);
        Require(backingInventoryMatches, $"Backing generator inventory changed. Expected: {string.Join(", ", expectedBackingGenerators)}; actual: {string.Join(", ", actualBackingGenerators)}.");
        const int backingGeneratorCount = 8;
        Require(all.Count == InventoriedDefinitionCount + backingGeneratorCount,
            $"Expected {InventoriedDefinitionCount} inventoried entries plus {backingGeneratorCount} backing generators ({InventoriedDefinitionCount + backingGeneratorCount} total), got {all.Count}.");
        // Uniqueness is case-insensitive, so "Matching" and "matching" would count as a duplicate.
        Require(all.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == all.Count,
            "Canonical IDs are not unique.");
        Require(all.All(item => MaterialTypeId.TryCreate(item.Id, out var _)),
            "A canonical ID is not normalized/valid.");
        // The count of 272 is fixed; moving any entry into or out of the roadmap taxonomy requires
        // changing this number.
        Require(registry.GetRoadmapTaxonomy().Count == 272,
            "Roadmap taxonomy must retain the 272 still-planned entries after three priority presets moved to Experimental.");
        Require(registry.GetRoadmapTaxonomy().All(item => !item.IsLaunchable && !item.IsVisibleInMaterialsStudio),
            "Roadmap entries must be hidden and non-launchable.");
        Require(registry.GetRuntimeCapabilities().All(item => item.Maturity is not MaterialMaturity.Roadmap and not MaterialMaturity.Disabled),
            "Runtime projection leaked Roadmap/Disabled entries.");
        // Every maturity check below works on this snapshot of GetAll(), not on the runtime
        // projection.
        var experimental = all.Where(item => item.Maturity == MaterialMaturity.Experimental).ToArray();
        const int expectedExperimentalCount = 23; // 22 presets + Questions as the one experimental generator.
        Require(experimental.Length == expectedExperimentalCount,
            $"Expected 22 Experimental presets plus the Questions experimental generator, got {experimental.Length}.");
        Require(experimental.Count(item => item.CapabilityKind == MaterialCapabilityKind.MaterialPreset) == 22,
            "Expected 22 Experimental presets.");
        // Single throws its own InvalidOperationException if there are zero or several
        // Experimental generators, so that case surfaces without this message.
        Require(experimental.Single(item => item.CapabilityKind == MaterialCapabilityKind.MaterialGenerator).Id == "questions-to-text",
            "Questions must be the only Experimental generator.");
        // Together with the count of 22 presets, this pins the Experimental presets to exactly the
        // listed IDs, since questions-to-text is not among them.
        Require(ExperimentalPresetIds.All(id => experimental.Any(item => item.Id == id)),
            "The Experimental preset inventory changed unexpectedly.");
        var compatibility = registry.GetCompatibilityCapabilities();
        Require(compatibility.Count == 4, $"Expected 4 Compatibility routes, got {compatibility.Count}.");
        // Of the 4 routes, exactly 2 must be visible and the other 2 hidden.
        Require(compatibility.Count(item => item.IsVisibleInMaterialsStudio) == 2,
            "Exactly two Compatibility routes should be visible.");

        var production = all.Where(item => item.Maturity == MaterialMaturity.Production).ToArray();
        // The sorted IDs must equal exactly ["matching", "multiple-choice"]; promoting any other
        // entry to Production fails here.
        Require(production.Select(item => item.Id).Order().SequenceEqual(["matching", "multiple-choice"]),
            "Only Matching and Multiple Choice may currently be Production.");
        foreach (var definition in production)
        {
            // Each Production entry is validated against the whole registry, and all failure
            // messages are joined into one exception.
            var failures = MaterialProductionPolicy.Validate(definition, registry);
            Require(failures.Count == 0,
                $"Production contract for '{definition.Id}' failed: {string.Join("; ", failures)}");
        }

        // Each listed ID must resolve and be Beta; the message names the first ID that fails.
        AssertBeta(registry, "fill-in-the-gap", "crossword-maker", "board-note", "create-solution");
        AssertAliasConsistency(registry);
        AssertParentConsistency(registry);
        return ["Canonical inventory, maturity, aliases, parents, runtime split, and Production Policy passed."];
    }

    public static IReadOnlyList<string> RunSkeletonResolution()
    {
        var registry = new MaterialsStudioWizardRegistry();
        // Each call pairs a capability ID with the exact skeleton ID expected on both its
        // definition and its contract.
        AssertSkeleton(registry, "multiple-choice", "multiple-choice-v0");
        AssertSkeleton(registry, "matching", "matching-v0");
        AssertSkeleton(registry, "fill-in-the-gap", "gap-fill-cloze-v0");
        AssertSkeleton(registry, "multiple-choice-test", "multiple-choice-test-plain-v0");
        AssertSkeleton(registry, "sequence-put-in-order", "sequencing-v0");
        AssertSkeleton(registry, "comparison-table", "comparison-table-v0");
        // An ID containing an underscore must be rejected by TryCreate.
        Require(!MaterialSkeletonId.TryCreate("unknown_skeleton", out _),
            "Malformed skeleton ID was accepted.");

        return ["Production, Beta, and Experimental skeleton references passed."];
    }

    public static IReadOnlyList<string> RunGuardrailContracts()
    {
        var registry = new MaterialsStudioWizardRegistry();
        // Only launchable entries are checked; roadmap entries are non-launchable and therefore
        // skipped.
        foreach (var definition in registry.GetAll().Where(item => item.IsLaunchable))
        {
            Require(definition.Contract is not null, $"Launchable capability '{definition.Id}' has no contract.");
            // Reached only after the null check above has passed, because Require throws first, so
            // Contract is not dereferenced when it is null.
            Require(!string.IsNullOrWhiteSpace(definition.Contract.ValidatorId), $"Launchable capability '{definition.Id}' has no validator contract.");
            Require(definition.Contract.GuardrailFailureBehavior != GuardrailFailureBehavior.NotApplicable, $"Launchable capability '{definition.Id}' has no explicit guardrail behavior.");
            if (definition.Maturity == MaterialMaturity.Experimental)
            {
                // Experimental entries are limited to three recovery behaviors; any other value
                // fails.
                Require(definition.Contract.GuardrailFailureBehavior is GuardrailFailureBehavior.RegenerateOnce or GuardrailFailureBehavior.SafeRetry or GuardrailFailureBehavior.FallbackToSimpler,
                    $"Experimental preset '{definition.Id}' has unexpected guardrail behavior.");
            }
        }
        return ["Validator, severity behavior, and repair/fallback mappings passed."];
    }

    public static IReadOnlyList<string> RunCompatibility()
    {
        var registry = new MaterialsStudioWizardRegistry();
        string[] compatibilityIds = ["text-comprehension", "listening-comprehension", "alter-text", "worksheet-builder"];
        foreach (var id in compatibilityIds)
        {
            Require(registry.TryResolve(new MaterialTypeId(id), out var resolution), $"Compatibility ID '{id}' is not registered.");
            Require(resolution.Definition.Maturity == MaterialMaturity.Compatibility, $"'{id}' is not Compatibility.");
            // The pattern binds route only when RouteId is a MaterialRouteId, so a missing route
            // fails before TryResolveRoute is called.
            Require(resolution.Definition.RouteId is MaterialRouteId route && registry.TryResolveRoute(route, out _), $"Compatibility route '{id}' is not resolvable.");
        }

        var catalog = new MaterialWizardCatalogService(registry);
        // An unknown ID must come back as null from the catalog rather than falling back to some
        // other wizard.
        Require(catalog.GetWizardById("unknown-material") is null,
            "Legacy projection silently resolved an unknown ID.");
        return ["Four Compatibility routes remain explicit and unknown legacy routes stay unknown."];
    }

    public static IReadOnlyList<string> RunGuardrailImplementations()
    {
        var results = new List<string>();
        // Contract checks run first, so a contract failure aborts before any guardrail suite runs.
        results.AddRange(RunGuardrailContracts());
        results.AddRange(NorraVio.WinUI.Services.Ai.Validation.MultipleChoiceGuardrailManualTests.RunAll());
        results.AddRange(NorraVio.WinUI.Services.Ai.Validation.WhoSaysWhatGuardrailManualTests.RunAll());
        results.AddRange(NorraVio.WinUI.Services.Ai.Validation.GraduatedHintsGuardrailManualTests.RunAll());
        results.AddRange(NorraVio.WinUI.Services.Ai.Validation.FillInTheGapGuardrailManualTests.RunAll());
        return results.AsReadOnly();
    }

    public static IReadOnlyList<string> RunIngestion() =>
        NorraVio.WinUI.Services.Ai.AiOutputIngestionManualTests.RunAll();

    public static IReadOnlyList<string> RunRepair() =>
        NorraVio.WinUI.Services.Ai.FillInTheGapStructuredDraftManualTests.RunAll();

    /// <summary>
    /// The params form lets callers list any number of IDs in one call.
    /// </summary>
    private static void AssertBeta(IMaterialCapabilityRegistry registry, params string[] ids)
    {
        foreach (var id in ids)
        {
            Require(registry.TryResolve(new MaterialTypeId(id), out var resolution)
                    && resolution.Definition.Maturity == MaterialMaturity.Beta,
                $"'{id}' must remain Beta.");
        }
    }
    private static void AssertSkeleton(IMaterialCapabilityRegistry registry, string capabilityId, string expectedSkeletonId)
    {
        Require(registry.TryResolve(new MaterialTypeId(capabilityId), out var resolution),
            $"Capability '{capabilityId}' is missing.");
        Require(string.Equals(resolution.Definition.SkeletonId?.Value, expectedSkeletonId, StringComparison.Ordinal),
            $"Capability '{capabilityId}' expected skeleton '{expectedSkeletonId ?? "<none>"}', got '{resolution.Definition.SkeletonId?.Value ?? "<none>"}'.");
        // The contract's skeleton must match the definition's own SkeletonId.
        Require(resolution.Definition.Contract?.SkeletonId == resolution.Definition.SkeletonId,
            $"Contract skeleton mismatch for '{capabilityId}'.");
    }
    private static void AssertAliasConsistency(IMaterialCapabilityRegistry registry)
    {
        // A case-insensitive set means an alias that differs from a canonical ID only in letter
        // case still counts as a collision.
        var canonicalIds = registry.GetAll().Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var aliases = registry.GetAliases();
        // Duplicate legacy IDs are detected case-insensitively, by comparing the distinct count
        // with the total count.
        Require(aliases.Select(item => item.LegacyId).Distinct(StringComparer.OrdinalIgnoreCase).Count() == aliases.Count,
            "Duplicate alias detected.");
        foreach (var alias in aliases)
        {
            Require(!canonicalIds.Contains(alias.LegacyId),
                $"Alias '{alias.LegacyId}' collides with a canonical ID.");
            // Every alias target must resolve and must not be a roadmap or disabled entry.
            Require(registry.TryResolve(alias.CanonicalId, out var target), $"Alias target '{alias.CanonicalId}' is missing.");
            Require(target.Definition.Maturity is not MaterialMaturity.Roadmap and not MaterialMaturity.Disabled,
                $"Alias '{alias.LegacyId}' targets a non-runtime entry.");
            // Resolving the legacy ID must report UsedAlias, which shows it matched through the
            // alias table rather than as a canonical ID.
            Require(registry.TryResolve(new MaterialTypeId(alias.LegacyId), out var result) && result.UsedAlias,
                $"Alias '{alias.LegacyId}' is not resolved through the central alias registry.");
        }
    }

    private static void AssertParentConsistency(IMaterialCapabilityRegistry registry)
    {
        foreach (var preset in registry.GetAll().Where(item => item.CapabilityKind == MaterialCapabilityKind.MaterialPreset))
        {
            // Throws directly instead of calling Require because parent must be bound for the
            // checks below. This covers both a missing ParentGeneratorId and one that does not
            // resolve.
            if (preset.ParentGeneratorId is not MaterialTypeId parentId || !registry.TryResolve(parentId, out var parent))
            {
                throw new InvalidOperationException($"Preset '{preset.Id}' has an unknown parent.");
            }
            Require(parent.Definition.CapabilityKind == MaterialCapabilityKind.MaterialGenerator,
                $"Preset '{preset.Id}' parent is not a generator.");
            Require(parent.Definition.Maturity is not MaterialMaturity.Roadmap and not MaterialMaturity.Disabled,
                $"Preset '{preset.Id}' points to an unavailable parent.");
            // The parent must itself have no parent, so hierarchies stay one level deep (preset to
            // generator), which also excludes cycles.
            Require(parent.Definition.ParentGeneratorId is null,
                $"Parent cycle detected for '{preset.Id}'.");
        }
    }

    /// <summary>
    /// Central assertion helper; every failed check surfaces as InvalidOperationException carrying
    /// its message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
