/*
 * Turns a resolved profile and an already scanned list of installed artifacts into a plan that
 * says, for each component, whether its artifact is skipped, installed, repaired or reused.
 * Components are handled in profile order: unselected optional ones first, then unresolved
 * artifacts, then a match against the inventory. The size totals count only artifacts to install
 * or repair, once per identity. Blocking issues combine the profile's own with any missing
 * required components.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Creates a deterministic, non-mutating plan by reconciling a frozen profile
/// with an already scanned local inventory.
/// </summary>
public sealed class AiProfileInstallationPlanner : IAiProfileInstallationPlanner
{
    public AiExecutionProfileInstallPlan BuildPlan(ResolvedExecutionProfile profile, IReadOnlyList<AiInstalledArtifact> inventory, IReadOnlySet<string>? selectedOptionalComponentIds = null)
    {
        // With no selection given, every optional component is treated as not selected.
        selectedOptionalComponentIds ??= new HashSet<string>(StringComparer.Ordinal);
        var components = new List<AiProfileInstallPlanComponent>();
        var issues = profile.BlockingIssues.ToList();

        foreach (var resolved in profile.Components)
        {
            if (!resolved.Component.Required && !selectedOptionalComponentIds.Contains(resolved.Component.ComponentId))
            {
                // The artifact is kept for display, but this action never adds to the size totals.
                components.Add(new(resolved.Component.ComponentId, resolved.Component.ComponentRole, false, AiProfileInstallActionKind.OptionalArtifactNotSelected, resolved.Artifact, null, "Optional component was not explicitly selected."));
                continue;
            }

            if (resolved.Artifact is null)
            {
                components.Add(new(resolved.Component.ComponentId, resolved.Component.ComponentRole, resolved.Component.Required, AiProfileInstallActionKind.BlockingIssue, null, null, "Artifact could not be resolved."));
                // A missing optional artifact appears in the plan but adds no blocking issue.
                if (resolved.Component.Required) issues.Add("ProfileIncomplete:" + resolved.Component.ComponentId);
                continue;
            }

            // A receipt matches only when both identity and package hash agree, so the same
            // identity with a different hash counts as not installed.
            var existing = inventory.FirstOrDefault(item =>
                item.Receipt.Identity == resolved.Artifact.Identity && string.Equals(item.Receipt.PackageSha256, resolved.Artifact.PackageSha256, StringComparison.Ordinal));
            // No match gives InstallArtifact; a match that is reusable gives ReuseValidArtifact,
            // otherwise RepairArtifact.
            var action = existing is null ? AiProfileInstallActionKind.InstallArtifact : existing.IsReusable ? AiProfileInstallActionKind.ReuseValidArtifact : AiProfileInstallActionKind.RepairArtifact;
            components.Add(new(resolved.Component.ComponentId, resolved.Component.ComponentRole, resolved.Component.Required, action, resolved.Artifact, existing?.Receipt, action == AiProfileInstallActionKind.ReuseValidArtifact ? "Exact valid Generation-2 Artifact is reusable." : action == AiProfileInstallActionKind.RepairArtifact ? "Exact Artifact receipt exists but integrity is invalid." : "Exact Artifact is not installed."));
        }

        // Components that share one artifact identity are counted once, so their sizes are not
        // doubled.
        var artifactsToApply = components
            .Where(x => x.Action is AiProfileInstallActionKind.InstallArtifact or AiProfileInstallActionKind.RepairArtifact)
            .Select(x => x.Artifact!).DistinctBy(x => x.Identity).ToArray();
        return new AiExecutionProfileInstallPlan(
            profile.Profile.Identity,
            profile.Target,
            components,
            artifactsToApply.Sum(x => x.PackageSizeBytes),
            artifactsToApply.Sum(x => x.InstalledSizeBytes),
            issues.Distinct(StringComparer.Ordinal).ToArray());
    }
}
