/*
 * Picks one effective entitlement from a set of evaluated snapshots and folds subject-module
 * add-ons into it. EffectiveEntitlementResolver chooses the highest-precedence snapshot that is
 * Active or LastSuccessfulSnapshot, is not the Free edition and is not a subject module. It passes
 * that base, with every snapshot, to SubjectModuleCompositionService, which unions in the features
 * and module ids of active subject modules whose prerequisites accept the base. With no such base,
 * the result is a Free snapshot, stamped with the provenance of the best non-missing source when
 * there is one.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class SubjectModuleCompositionService
{
    /// <summary>
    /// Returns a copy of the base with widened sets. Features are matched case-insensitively, while
    /// module ids are matched ordinally. The module set starts empty, so the base's own
    /// ActiveSubjectModules are replaced by the union of the accepted modules, not merged with it.
    /// </summary>
    public EntitlementSnapshot Compose(EntitlementSnapshot baseEntitlement, IEnumerable<EntitlementSnapshot> subjectEntitlements)
    {
        var features = new HashSet<string>(baseEntitlement.FeatureSet, StringComparer.OrdinalIgnoreCase);
        var modules = new HashSet<string>(StringComparer.Ordinal);
        string effectiveBase = CanonicalBaseName(baseEntitlement.Edition);
        // A module needs Active status; LastSuccessfulSnapshot is not enough here. An empty
        // prerequisite set accepts any base, otherwise it must contain the canonical name. For
        // example, a LocalPro base gives "Professional", so a module listing only "Professional"
        // is attached.
        foreach (EntitlementSnapshot module in subjectEntitlements.Where(snapshot =>
                     snapshot.Status == EntitlementStatus.Active &&
                     snapshot.EntitlementFamily == nameof(Security.Entitlements.OfflineEntitlementFamily.SubjectModule) &&
                     (snapshot.PrerequisiteBaseEntitlements.Count == 0 || snapshot.PrerequisiteBaseEntitlements.Contains(effectiveBase))))
        {
            features.UnionWith(module.FeatureSet);
            modules.UnionWith(module.ActiveSubjectModules);
        }

        return baseEntitlement with { FeatureSet = features, ActiveSubjectModules = modules };
    }

    /// <summary>
    /// Trial is not listed, so a Trial base falls to "Free" along with any other unlisted edition.
    /// </summary>
    private static string CanonicalBaseName(EntitlementEdition edition) => edition switch
    {
        EntitlementEdition.Beta => "Beta",
        EntitlementEdition.Professional or EntitlementEdition.LocalPro or EntitlementEdition.Cloud => "Professional",
        EntitlementEdition.Developer => "Developer",
        _ => "Free"
    };
}

public sealed class EffectiveEntitlementResolver
{
    private readonly SubjectModuleCompositionService _subjects;
    public EffectiveEntitlementResolver(SubjectModuleCompositionService subjects) => _subjects = subjects;

    public EntitlementSnapshot Resolve(IEnumerable<EntitlementSnapshot> evaluated)
    {
        // Materialized once because the sequence is walked by both queries and again inside
        // Compose.
        EntitlementSnapshot[] snapshots = evaluated.ToArray();
        // OrderByDescending is stable, so among equal ranks the first in input order wins. For
        // example, with Cloud and Professional both at 3, whichever was evaluated first becomes
        // the base.
        EntitlementSnapshot? baseEntitlement = snapshots
            .Where(snapshot => snapshot.Status is EntitlementStatus.Active or EntitlementStatus.LastSuccessfulSnapshot && snapshot.Edition != EntitlementEdition.Free && snapshot.EntitlementFamily != nameof(Security.Entitlements.OfflineEntitlementFamily.SubjectModule))
            .OrderByDescending(snapshot => Precedence(snapshot.Edition))
            .FirstOrDefault();
        if (baseEntitlement is not null)
        {
            return _subjects.Compose(baseEntitlement, snapshots);
        }

        // This accepts any status except Missing, including Invalid and Expired. It drops only
        // snapshots that are both the Free edition and from provider "Free". An Invalid
        // Professional (3) outranks an Expired Beta (2).
        EntitlementSnapshot? fallbackSource = snapshots
            .Where(snapshot => snapshot.Status != EntitlementStatus.Missing && (snapshot.Edition != EntitlementEdition.Free || !string.Equals(snapshot.Provider, "Free", StringComparison.Ordinal)))
            .OrderByDescending(snapshot => Precedence(snapshot.Edition))
            .FirstOrDefault();

        EntitlementSnapshot free = EntitlementSnapshot.Free("Free");
        // Status is forced to Active so the free tier is usable, while the category records why.
        // An Expired source whose category is "Expired" yields "FallbackFrom:Expired:Expired", and
        // a blank category yields "FallbackFrom:Expired".
        return fallbackSource is null ? free : free with
        {
            Provider = "FreeFallback:" + fallbackSource.Provider,
            EntitlementFamily = fallbackSource.EntitlementFamily,
            CampaignOrProgramId = fallbackSource.CampaignOrProgramId,
            Status = EntitlementStatus.Active,
            SafeFailureCategory = string.IsNullOrWhiteSpace(fallbackSource.SafeFailureCategory) ? $"FallbackFrom:{fallbackSource.Status}" : $"FallbackFrom:{fallbackSource.Status}:{fallbackSource.SafeFailureCategory}",
            ValidUntil = fallbackSource.ValidUntil,
            IssuerKeyFingerprint = fallbackSource.IssuerKeyFingerprint
        };
    }

    /// <summary>
    /// Free and any edition not listed rank lowest at 1.
    /// </summary>
    private static int Precedence(EntitlementEdition edition) => edition switch
    {
        EntitlementEdition.Developer => 4,
        EntitlementEdition.Professional or EntitlementEdition.LocalPro or EntitlementEdition.Cloud => 3,
        EntitlementEdition.Trial or EntitlementEdition.Beta => 2,
        _ => 1
    };
}
