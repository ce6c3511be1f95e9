/*
 * Chooses which material prompt profile builds a given request. The default constructor registers
 * a fixed set of profiles plus those enabled by architecture options, with the legacy profile
 * last. Resolve asks every non-legacy profile whether it can handle the request and returns the
 * single match. The legacy profile is used when profiles are switched off or nothing matches. Two
 * cases throw instead: more than one match, and no match for a request that names a dedicated
 * capability, which must not fall back to legacy.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class MaterialPromptProfileRegistry
{
    /// <summary>
    /// Holds the list as supplied; when the constructor receives an empty list, it holds only the
    /// legacy profile instead.
    /// </summary>
    private readonly IReadOnlyList<IMaterialTaskPromptProfile> _profiles;
    private readonly IMaterialTaskPromptProfile _legacyProfile;

    public MaterialPromptProfileRegistry()
        : this(CreateDefaultProfiles())
    {
    }

    public MaterialPromptProfileRegistry(IReadOnlyList<IMaterialTaskPromptProfile> profiles)
    {
        // Reuses a legacy instance from the supplied list if there is one, so the fallback and the
        // list share the same object; otherwise a fresh instance is created.
        _legacyProfile = profiles.FirstOrDefault(profile => profile is LegacyMaterialPromptProfile)
            ?? new LegacyMaterialPromptProfile();
        _profiles = profiles.Count > 0 ? profiles : [_legacyProfile];
    }

    public IMaterialTaskPromptProfile Resolve(AiTaskRequest request, PromptBuildContext context)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // The option is read on every call, and while it is off the profile list is never
        // consulted.
        if (!AiPromptArchitectureOptions.EnableMaterialPromptProfiles)
        {
            return _legacyProfile;
        }

        // Every non-legacy profile is asked, not just profiles up to the first match, so
        // overlapping CanHandle rules surface as an error.
        var matches = _profiles
            .Where(profile => profile is not LegacyMaterialPromptProfile)
            .Where(profile => profile.CanHandle(request, context))
            .ToList();
        // The exception message lists the Id of each matching profile, separated by commas.
        if (matches.Count > 1)
        {
            throw new InvalidOperationException(
                "Material prompt profile resolution is ambiguous: "
                + string.Join(", ", matches.Select(profile => profile.Id))
                + ".");
        }

        // With no match, a request that demands a dedicated profile has a malformed identity, and
        // returning the legacy profile would hide that.
        if (matches.Count == 0 && RequiresDedicatedProfileContract(request))
        {
            throw new InvalidOperationException(
                "A canonical dedicated material capability has an invalid parent, subtype, skeleton, or feature contract. "
                + "Legacy fallback is not allowed.");
        }

        return matches.Count == 1 ? matches[0] : _legacyProfile;
    }

    /// <summary>
    /// Missing parameters become empty strings, which match none of the names. The questions,
    /// summary and gap-fill checks apply only while their options are on. The creative, visual-arts
    /// and theatrical names always count, whether they appear as the source micro-wizard id or as
    /// the wizard id.
    /// </summary>
    private static bool RequiresDedicatedProfileContract(AiTaskRequest request)
    {
        var sourceMicroWizardId = request.Parameters.TryGetValue(
            "SourceRegistryMicroWizardId",
            out var sourceValue)
            ? sourceValue
            : string.Empty;
        var wizardId = request.Parameters.TryGetValue("WizardId", out var wizardIdValue)
            ? wizardIdValue
            : string.Empty;

        return (AiPromptArchitectureOptions.EnableQuestionsToTextPromptProfile
                && (sourceMicroWizardId == "questions-to-text"
                    || sourceMicroWizardId == "claim-check-against-source"
                    || sourceMicroWizardId == "question-cards"))
            || (AiPromptArchitectureOptions.EnableSummaryPromptContract
                && sourceMicroWizardId == "summary-task")
            || (AiPromptArchitectureOptions.EnableFillInTheGapPromptProfile
                && MaterialTaskSubtypeRegistry.IsCanonicalGapFillRequest(request))
            || sourceMicroWizardId == "creative-task"
            || sourceMicroWizardId == "visual-arts-interpretation"
            || sourceMicroWizardId == "theatrical-interpretation"
            || wizardId == "creative-task"
            || wizardId == "visual-arts-interpretation"
            || wizardId == "theatrical-interpretation";
    }

    /// <summary>
    /// The sparkle, creative, visual-arts and theatrical profiles are always present. The others
    /// depend on options read once, when the list is built. Legacy goes last, and Resolve filters
    /// it out before matching.
    /// </summary>
    private static IReadOnlyList<IMaterialTaskPromptProfile> CreateDefaultProfiles()
    {
        var profiles = new List<IMaterialTaskPromptProfile>
        {
            new SparklePromptProfile(),
            new CreativeTaskPromptProfile(),
            new VisualArtsInterpretationPromptProfile(),
            new TheatricalInterpretationPromptProfile()
        };
        if (AiPromptArchitectureOptions.EnableMultipleChoicePromptProfile)
        {
            profiles.Add(new MultipleChoicePromptProfile());
        }

        if (AiPromptArchitectureOptions.EnableMatchingPromptProfile)
        {
            profiles.Add(new MatchingPromptProfile());
        }

        if (AiPromptArchitectureOptions.EnableFillInTheGapPromptProfile)
        {
            profiles.Add(new FillInTheGapPromptProfile());
        }

        if (AiPromptArchitectureOptions.EnableQuestionsToTextPromptProfile)
        {
            profiles.Add(new QuestionsToTextPromptProfile());
        }

        if (AiPromptArchitectureOptions.EnableSummaryPromptContract)
        {
            profiles.Add(new SummaryTaskPromptProfile());
        }

        if (AiPromptArchitectureOptions.EnableCreateTextPromptProfile)
        {
            profiles.Add(new CreateTextPromptProfile());
        }

        profiles.Add(new LegacyMaterialPromptProfile());

        return profiles;
    }
}
