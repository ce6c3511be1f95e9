/*
 * Describes product capabilities and decides, from maturity level and exposure, whether one may be
 * started, how its level is labelled and whether it needs a warning. The record's computed
 * properties delegate to the static policy, which also maps a wizard implementation status to a
 * level.
 */
namespace NorraVio.WinUI.Models;

public sealed record ProductCapabilityDefinition(
    ProductCapabilityId Id,
    string DisplayName,
    ProductCapabilityKind Kind,
    ProductCapabilityExposure Exposure,
    ProductCapabilityLevel Level,
    string Prerequisites,
    string Limitation)
{
    public string LevelLabel => ProductCapabilityPolicy.GetLabel(Level);
    public bool CanStart => ProductCapabilityPolicy.CanStart(Level, Exposure);
    public bool RequiresWarning => Level is ProductCapabilityLevel.Preview or ProductCapabilityLevel.Experimental;
}

public static class ProductCapabilityPolicy
{
    /// <summary>
    /// Relies on enum order: any level declared at or before StableBetaCandidate counts as
    /// startable.
    /// </summary>
    public static bool CanStart(ProductCapabilityLevel level) => level <= ProductCapabilityLevel.StableBetaCandidate;

    public static bool CanStart(ProductCapabilityLevel level, ProductCapabilityExposure exposure) =>
        exposure == ProductCapabilityExposure.Visible && CanStart(level);

    public static string GetLabel(ProductCapabilityLevel level) => level switch
    {
        ProductCapabilityLevel.StableBetaCandidate => "Stable Beta Candidate",
        ProductCapabilityLevel.DiagnosticOnly => "Diagnostic Only",
        _ => level.ToString(),
    };

    /// <summary>
    /// Statuses not listed fall back to Planned.
    /// </summary>
    public static ProductCapabilityLevel FromWizardStatus(WizardImplementationStatus status) => status switch
    {
        WizardImplementationStatus.Stable => ProductCapabilityLevel.StableBetaCandidate,
        WizardImplementationStatus.Prototype => ProductCapabilityLevel.Preview,
        WizardImplementationStatus.Legacy => ProductCapabilityLevel.Experimental,
        _ => ProductCapabilityLevel.Planned,
    };
}
