/*
 * Renders the capability registry as a Markdown report: a heading, a sentence with inventoried and
 * backing counts, a totals line per maturity, then one table row per definition. Build reads the
 * definitions once and passes each row's fifteen cell values to AppendRow, which runs each through
 * Escape. Join merges the route and live wizard into a single cell.
 */
using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class MaterialCapabilityInventoryMarkdown
{
    public static string Build(IMaterialCapabilityRegistry registry)
    {
        var definitions = registry.GetAll();
        var runtimeDefinitionCount = MaterialCapabilityBackingDefinitions.Create().Count;
        // Inventoried entries are the registry total minus the backing generators, e.g. 60
        // definitions with 5 backing generators gives 55.
        var inventoryDefinitionCount = definitions.Count - runtimeDefinitionCount;
        var builder = new StringBuilder();

        builder.AppendLine("# Material Capability Inventory v1");
        builder.AppendLine();
        builder.AppendLine($"Generated from the canonical `IMaterialCapabilityRegistry`. This snapshot contains all {inventoryDefinitionCount} inventoried entries plus {runtimeDefinitionCount} registered backing generators required for preset parents and dedicated creative-product routes.");
        builder.AppendLine();
        builder.AppendLine($"Totals: **{definitions.Count} definitions**, **{definitions.Count(item => item.Maturity == MaterialMaturity.Production)} Production**, **{definitions.Count(item => item.Maturity == MaterialMaturity.Beta)} Beta**, **{definitions.Count(item => item.Maturity == MaterialMaturity.Experimental)} Experimental**, **{definitions.Count(item => item.Maturity == MaterialMaturity.Compatibility)} Compatibility**, **{definitions.Count(item => item.Maturity == MaterialMaturity.Roadmap)} Roadmap**, **{definitions.Count(item => item.Maturity == MaterialMaturity.Disabled)} Disabled**.");
        builder.AppendLine();
        builder.AppendLine("| ID | Display name | Previous status | Source | Route / live wizard | Micro-wizard | Skeleton | Prompt profile | Validator | Parser | Repair / fallback | Kind | Maturity | Visible | Launchable |");
        // The last two columns, Visible and Launchable, are right-aligned, and every row must
        // supply exactly fifteen cells to match this header.
        builder.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|---:|---:|");

        // SortOrder decides the order; ties fall back to an ordinal, case-sensitive comparison of
        // Id, so the row order does not depend on the registry's own order.
        foreach (var item in definitions.OrderBy(item => item.SortOrder).ThenBy(item => item.Id, StringComparer.Ordinal))
        {
            var contract = item.Contract;
            // Source is picked by the description prefix 'Internal backing generator'. The prompt
            // cell shows the profile id, or the prompt contract kind when no profile is set. A
            // null contract leaves its five cells blank.
            AppendRow(
                builder,
                item.Id,
                item.Name,
                item.Status.ToString(),
                item.Description.StartsWith("Internal backing generator", StringComparison.Ordinal) ? "Technical backing" : "Materials Studio registry",
                Join(item.RouteId?.Value, item.LiveWizardId),
                item.MicroWizardId?.Value,
                item.SkeletonId?.Value,
                contract?.PromptProfileId?.Value ?? contract?.PromptContract.ToString(),
                contract?.ValidatorId,
                contract?.ParsingContract.ToString(),
                contract is null ? null : $"{contract.RepairContract}/{contract.GuardrailFailureBehavior}",
                item.CapabilityKind.ToString(),
                item.Maturity.ToString(),
                item.IsVisibleInMaterialsStudio ? "yes" : "no",
                item.IsLaunchable ? "yes" : "no");
        }

        builder.AppendLine();
        builder.AppendLine("The registry smoke test asserts the row count and maturity split, so entries cannot disappear silently.");
        return builder.ToString();
    }

    private static string Join(string? route, string? liveWizard)
    {
        // Equal values, ignoring case, show once, e.g. 'matching' and 'Matching' give 'matching';
        // when both are null this returns null, which Escape renders as a dash.
        if (string.Equals(route, liveWizard, StringComparison.OrdinalIgnoreCase))
        {
            return route!;
        }

        // Otherwise blank parts are dropped, so 'route-a' with no live wizard gives just
        // 'route-a'.
        return string.Join(" / ", new[] { route, liveWizard }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static void AppendRow(StringBuilder builder, params string?[] values)
    {
        builder.Append('|');
        foreach (var value in values)
        {
            builder.Append(' ').Append(Escape(value)).Append(" |");
        }

        builder.AppendLine();
    }

    /// <summary>
    /// Blank cells become an em dash; pipes are escaped and line breaks flattened so that one value
    /// can never split the table row or add columns.
    /// </summary>
    private static string Escape(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? "—"
            : value.Trim()
                .Replace("|", "\\|", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
}
