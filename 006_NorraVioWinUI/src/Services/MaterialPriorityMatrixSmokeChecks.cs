/*
 * Checks the priority capability matrix for consistency and throws at the first broken rule, so a
 * caller gets either one summary line or an InvalidOperationException. Run loads every plan once,
 * then checks counts and numbering, ID uniqueness and validity, the slot 2 Gap Fill subtypes,
 * required contract text, parent-generator rules, maturity limits, links into a new wizard
 * registry, and alias rules. Because the checks run in a fixed order, the exception message names
 * only the earliest failure.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class MaterialPriorityMatrixSmokeChecks
{
    public static IReadOnlyList<string> Run()
    {
        var all = MaterialPriorityCapabilityMatrix.GetAll();
        Require(all.Count == 31, $"Expected 31 priority slots, got {all.Count}.");
        // Sorting and comparing to 1..31 rejects both gaps and repeats: numbers 1–30 plus a second
        // 5 sort to a sequence with two 5s and no 31, so the match fails.
        Require(all.Select(plan => plan.PriorityNumber).Order().SequenceEqual(Enumerable.Range(1, 31)), "Priority numbers must be exactly 1–31.");
        // Case is ignored, so two IDs that differ only in letter case count as a collision.
        Require(all.Select(plan => plan.CanonicalId.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() == all.Count, "Priority canonical IDs collide.");
        Require(all.All(plan => MaterialTypeId.TryCreate(plan.CanonicalId.Value, out _)), "A priority canonical ID is invalid.");
        Require(
            all.Single(plan => plan.PriorityNumber == 2)
                .TaskSubtypes.Select(id => id.Value)
                .Order()
                .SequenceEqual([
                    "gap-fill-grammar-focus",
                    "gap-fill-with-word-bank",
                    "gap-fill-without-word-bank",
                ]),
            "All three typed Gap Fill modes must be present in priority slot 2.");
        Require(all.All(plan => !string.IsNullOrWhiteSpace(plan.PromptProfileFamily)
            && !string.IsNullOrWhiteSpace(plan.PlannedSkeletonId)
            && !string.IsNullOrWhiteSpace(plan.OutputContract)
            && !string.IsNullOrWhiteSpace(plan.GuardrailContract)
            && !string.IsNullOrWhiteSpace(plan.RecommendedNextPass)), "Every priority needs its planned contract fields.");
        Require(all.Where(plan => plan.CapabilityKind == MaterialCapabilityKind.MaterialPreset).All(plan => plan.PlannedParentGeneratorId is not null), "Every planned preset requires exactly one parent generator.");
        Require(all.Where(plan => plan.CapabilityKind == MaterialCapabilityKind.MaterialGenerator).All(plan => plan.PlannedParentGeneratorId is null), "A planned generator must not have a parent.");
        Require(!all.Any(plan => plan.PlannedParentGeneratorId?.Value == plan.CanonicalId.Value), "A planned parent cannot reference itself.");
        // A plan whose CurrentState is exactly "Roadmap Only" or "Missing" fails if it targets
        // Production; other states are not limited here.
        Require(!all.Any(plan => plan.CurrentState is "Roadmap Only" or "Missing" && plan.TargetMaturity == MaterialMaturity.Production), "Unimplemented plans cannot be promoted to Production.");

        var registry = new MaterialsStudioWizardRegistry();
        foreach (var plan in all.Where(plan => plan.ExistingRegistryId is not null))
        {
            Require(registry.TryResolve(plan.ExistingRegistryId.Value, out _), $"Priority '{plan.CanonicalId}' references an unknown existing registry ID '{plan.ExistingRegistryId}'.");
        }

        var canonical = all.Select(plan => plan.CanonicalId.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Aliases are flattened across all plans, so a repeat counts as a collision whether it
        // occurs within one plan or across two.
        var aliases = all.SelectMany(plan => plan.AliasIds).ToArray();
        Require(aliases.Distinct(StringComparer.OrdinalIgnoreCase).Count() == aliases.Length, "Priority aliases collide.");
        // The canonical set ignores case, so an alias that matches any plan's canonical ID in
        // another casing is also rejected.
        Require(aliases.All(alias => MaterialTypeId.TryCreate(alias, out _) && !canonical.Contains(alias)), "Priority aliases must be valid and non-canonical.");
        return ["31 priority slots, typed Gap Fill modes, planned contracts, parent references, registry links, and runtime honesty passed."];
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
