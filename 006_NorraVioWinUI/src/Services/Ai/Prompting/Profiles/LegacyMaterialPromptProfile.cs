/*
 * A catch-all profile that accepts every request and returns a placeholder spec. Its texts state
 * that the production prompt, output shape, validation and repair are handled elsewhere. The only
 * live setting in it is the localized patch repair flag.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class LegacyMaterialPromptProfile : IMaterialTaskPromptProfile
{
    public string Id => MaterialPromptProfileIds.Legacy.Value;

    /// <summary>
    /// Always returns true, so this profile accepts requests that every other profile rejects.
    /// </summary>
    public bool CanHandle(AiTaskRequest request, PromptBuildContext context)
    {
        return true;
    }

    public MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context)
    {
        // Most contract fields stay at their defaults. Only IDs, descriptions and the two repair
        // flags are set.
        return new MaterialPromptSpec
        {
            SystemPrompt = "Legacy AiPromptBuilder routing remains active.",
            DeveloperPrompt = "This profile is an adapter marker only in Stage 1.",
            Sections =
            [
                new PromptSection(
                    "LEGACY ROUTING",
                    "Stage 1 resolves to the legacy material prompt builder. AiPromptBuilder continues to build the production prompt unless a complete non-legacy profile is explicitly enabled.")
            ],
            OutputContract = new MaterialOutputContract
            {
                Id = "legacy-output-contract",
                Description = "Output shape remains owned by the existing AiPromptBuilder and downstream ingestion."
            },
            ValidationPolicy = new MaterialValidationPolicy
            {
                Id = "legacy-validation-policy",
                Description = "Validation remains owned by the existing guardrail services."
            },
            RepairPolicy = new MaterialRepairPolicy
            {
                Id = "legacy-repair-policy",
                Description =
                    "Repair behavior remains owned by the existing full-output repair flow. Localized PatchRepair remains disabled by default.",
                AllowFullOutputRepair = true,
                AllowLocalizedPatchRepair = AiRepairOptions.EnableLocalizedPatchRepair
            }
        };
    }
}
