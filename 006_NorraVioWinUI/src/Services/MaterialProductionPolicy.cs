/*
 * Checks a wizard definition against the Production rules and returns the message of every rule it
 * fails rather than stopping at the first, so a caller can show all gaps at once.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class MaterialProductionPolicy
{
    /// <summary>
    /// Returns every unmet rule for a Production entry; an empty list means the entry passes.
    /// </summary>
    public static IReadOnlyList<string> Validate(MaterialsStudioWizardDefinition definition, IMaterialsStudioWizardRegistry registry)
    {
        var failures = new List<string>();
        Require(definition.Maturity == MaterialMaturity.Production, "Maturity must be Production.", failures);
        Require(definition.CapabilityKind == MaterialCapabilityKind.MaterialGenerator, "A Production entry must be a material generator.", failures);
        Require(definition.RouteId is not null, "A runtime route is required.", failures);
        Require(definition.SkeletonId is not null, "A skeleton is required.", failures);
        Require(registry.FindById(definition.Id) is not null, "The entry must resolve through the registry.", failures);
        var contract = definition.Contract;
        Require(contract is not null, "A contract descriptor is required.", failures);
        // The contract-level checks run only when a contract exists, so a missing contract yields
        // the single "contract descriptor is required" message instead of one message per contract
        // field.
        if (contract is not null)
        {
            Require(contract.PromptContract == PromptContractKind.MaterialSkeleton, "The prompt contract must be MaterialSkeleton.", failures);
            Require(contract.PromptProfileId is not null, "A dedicated prompt profile is required.", failures);
            // A validator ID fails if it is blank or equals the generic draft guardrail name; any
            // other non-blank ID passes.
            Require(!string.IsNullOrWhiteSpace(contract.ValidatorId) && contract.ValidatorId != "GenericMaterialDraftQualityGuardrail", "A dedicated validator is required.", failures);
            Require(contract.HasRoutingTests && contract.HasPromptTests && contract.HasValidationTests, "Routing, prompt and validation tests are required.", failures);
        }

        return failures;
    }

    /// <summary>
    /// Appends the message instead of throwing, which is why Validate can collect several failures
    /// in one pass.
    /// </summary>
    private static void Require(bool condition, string message, ICollection<string> failures)
    {
        if (!condition)
        {
            failures.Add(message);
        }
    }

}
