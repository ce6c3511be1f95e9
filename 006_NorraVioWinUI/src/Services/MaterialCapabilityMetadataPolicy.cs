/*
 * Apply is the entry point; every other member is a private helper it calls. It fills route,
 * skeleton, parent, kind, maturity and contract in that order, because each later step reads
 * fields the earlier ones set: kind depends on parent and route, maturity on kind, and the
 * contract on kind and skeleton. Lookup tables keyed by definition id or display name supply most
 * defaults. Candidates go through the TryCreate methods of the id types, so a value that fails
 * yields null instead of throwing.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Derives complete runtime metadata for older Studio definitions.
/// Explicit values supplied by a definition always win over these inferred defaults.
/// </summary>
internal static class MaterialCapabilityMetadataPolicy
{
    /// <summary>
    /// Matched against the display Name, not the Id; these names get Production maturity whatever
    /// their kind.
    /// </summary>
    private static readonly HashSet<string> ProductionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Multiple Choice",
        "Matching"
    };

    /// <summary>
    /// Built once, when the type is first used, from the same backing definitions the inventory
    /// counts; Apply uses it to keep backing generators from receiving a parent.
    /// </summary>
    private static readonly HashSet<string> BackingGeneratorIds =
        MaterialCapabilityBackingDefinitions.Create().Select(definition => definition.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A name in this set makes ResolveKind return UtilityTool before any status or parent check.
    /// </summary>
    private static readonly HashSet<string> UtilityNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Describe Image",
        "Transcribe Text from Image",
        "Image Prompt"
    };

    /// <summary>
    /// Fills only what the definition left unset: route, skeleton and parent stay when given, and a
    /// kind or maturity other than the RoadmapItem/Roadmap defaults counts as explicit.
    /// </summary>
    public static void Apply(MaterialsStudioWizardDefinition definition)
    {
        // Route and skeleton are filled first because ResolveKind reads RouteId and the contract
        // builders copy SkeletonId.
        definition.RouteId ??= ResolveRoute(definition);
        definition.SkeletonId ??= ResolveSkeleton(definition);
        // A generator gets no parent: neither its own live wizard nor, for a backing generator,
        // the route it serves counts as one.
        if (definition.ParentGeneratorId is null && !BackingGeneratorIds.Contains(definition.Id) && ResolveParentGenerator(definition) is { } parent
            && !string.Equals(parent.Value, definition.Id, StringComparison.OrdinalIgnoreCase))
        {
            definition.ParentGeneratorId = parent;
        }
        // Kind is resolved after the parent is filled, so a parent set just above can make
        // ResolveKind return a preset or a roadmap item.
        if (definition.CapabilityKind == MaterialCapabilityKind.RoadmapItem)
        {
            definition.CapabilityKind = ResolveKind(definition);
        }

        // Runs after kind because ResolveMaturity switches on the kind resolved just above.
        if (definition.Maturity == MaterialMaturity.Roadmap)
        {
            definition.Maturity = ResolveMaturity(definition);
        }

        // A RoadmapItem, or any kind not listed here, keeps a null contract; a contract already on
        // the definition is left as it is.
        definition.Contract ??= definition.CapabilityKind switch
        {
            MaterialCapabilityKind.UtilityTool or MaterialCapabilityKind.MaterialGenerator => BuildRuntimeContract(definition),
            MaterialCapabilityKind.MaterialPreset => BuildPresetContract(definition),
            MaterialCapabilityKind.CompatibilityRoute => BuildLegacyContract(definition),
            _ => null
        };
        // Roadmap entries are listed for planning only and never launched; an entry with a route,
        // a contract and a released maturity can be launched. Experimental entries stay closed
        // because their contracts do not yet carry the retry-only guardrail behaviour they need.
        if (definition.CapabilityKind == MaterialCapabilityKind.RoadmapItem)
        {
            definition.IsLaunchable = false;
            definition.IsVisibleInMaterialsStudio = false;
        }
        else if (definition.HasApprovedRuntimeMapping && definition.Maturity != MaterialMaturity.Experimental)
        {
            // This branch only sets true; a non-roadmap entry that fails the test keeps whatever
            // IsLaunchable and visibility it already had.
            definition.IsLaunchable = true;
        }
    }

    /// <summary>
    /// Checks run in order: utility name, planned roadmap item, preset, compatibility route, then
    /// generator. E.g. a Planned 'summary-task' (parent 'create-text') is a RoadmapItem but a
    /// MaterialPreset once Stable; a legacy definition with a route and no foreign parent is a
    /// CompatibilityRoute.
    /// </summary>
    private static MaterialCapabilityKind ResolveKind(MaterialsStudioWizardDefinition definition)
    {
        if (UtilityNames.Contains(definition.Name))
        {
            return MaterialCapabilityKind.UtilityTool;
        }

        // A definition that points at another generator is a preset of it, even when it also
        // keeps legacy ids; one that is its own parent generator, or has none, is a generator.
        var isPreset = definition.ParentGeneratorId is { } parent && !string.Equals(parent.Value, definition.Id, StringComparison.OrdinalIgnoreCase);
        // A Planned entry still becomes a compatibility route when it is legacy, has a route and
        // is not a preset; every other Planned entry is a roadmap item.
        if (definition.Status == WizardImplementationStatus.Planned && (isPreset || !definition.IsLegacy || definition.RouteId is null))
        {
            return MaterialCapabilityKind.RoadmapItem;
        }

        if (isPreset)
        {
            return MaterialCapabilityKind.MaterialPreset;
        }

        return definition.IsLegacy && definition.RouteId is not null
            ? MaterialCapabilityKind.CompatibilityRoute
            : MaterialCapabilityKind.MaterialGenerator;
    }

    /// <summary>
    /// Production names win first, even when the kind is a roadmap item; after that only Stable
    /// status earns Beta for generators, presets and utilities, and every other status gives
    /// Experimental.
    /// </summary>
    private static MaterialMaturity ResolveMaturity(MaterialsStudioWizardDefinition definition)
    {
        if (ProductionNames.Contains(definition.Name))
        {
            return MaterialMaturity.Production;
        }

        return definition.CapabilityKind switch
        {
            MaterialCapabilityKind.RoadmapItem => MaterialMaturity.Roadmap,
            MaterialCapabilityKind.CompatibilityRoute => MaterialMaturity.Compatibility,
            _ => definition.Status == WizardImplementationStatus.Stable ? MaterialMaturity.Beta : MaterialMaturity.Experimental
        };
    }

    /// <summary>
    /// Only the first non-blank candidate is tried: a LiveWizardId that fails
    /// MaterialRouteId.TryCreate yields null instead of falling back to the definition's own id,
    /// which serves as the route only for the four ids listed.
    /// </summary>
    private static MaterialRouteId? ResolveRoute(MaterialsStudioWizardDefinition definition)
    {
        var candidate = FirstNonEmpty(
            definition.LiveWizardId,
            definition.Id is "describe-image" or "transcribe-text-from-image" ? definition.Id : null,
            definition.Id is "alter-text" or "worksheet-builder" ? definition.Id : null);
        return MaterialRouteId.TryCreate(candidate, out var route) ? route : null;
    }

    /// <summary>
    /// An explicit IntendedSkeletonId beats the table; an id found in neither gets no skeleton, so
    /// a preset contract for it falls back to the generic validator.
    /// </summary>
    private static MaterialSkeletonId? ResolveSkeleton(MaterialsStudioWizardDefinition definition)
    {
        var candidate = FirstNonEmpty(
            definition.IntendedSkeletonId,
            definition.Id switch
            {
                "multiple-choice" => "multiple-choice-v0",
                "multiple-choice-test" => "multiple-choice-test-plain-v0",
                "fill-in-the-gap" => "gap-fill-cloze-v0",
                "matching" => "matching-v0",
                "true-false-not-in-text" => "true-false-not-in-text-v0",
                "short-answer-questions" => "short-answer-questions-v0",
                "open-questions" => "open-questions-v0",
                "who-says-what" => "who-says-what-v0",
                "sequence-put-in-order" => "sequencing-v0",
                "note-taking-table" => "note-taking-table-v0",
                "questions-to-text" => "questions-to-text-v1",
                "claim-check-against-source" => "claim-check-v0",
                "question-cards" => "question-cards-v0",
                "summary-task" => "summary-task-v0",
                _ => null
            });
        return MaterialSkeletonId.TryCreate(candidate, out var skeleton) ? skeleton : null;
    }

    private static MaterialTypeId? ResolveParentGenerator(MaterialsStudioWizardDefinition definition)
    {
        // Listed ids map to a fixed parent, e.g. 'timeline' to 'text-comprehension-generator'; any
        // other id falls back to its live wizard, which Apply discards when it equals the
        // definition's own id.
        var parent = definition.Id switch
        {
            "multiple-choice-test" => "multiple-choice",
            "form-insertion" => "fill-in-the-gap",
            "open-questions" or "question-cards" or "short-answer-questions" or "claim-check-against-source" => "questions-to-text",
            "summary-task" => "create-text",
            "who-says-what" or "sequence-put-in-order" or "note-taking-table" => "listening-comprehension-generator",
            "source-profile" or "true-false-not-in-text" or "cause-effect-chain" or "timeline" or "comparison-table" or "thesis-evidence-explanation" => "text-comprehension-generator",
            "notebook-entry" or "explanation" or "board-plan" => "board-note",
            "graduated-hints" or "three-level-version" => "differentiation-builder",
            "text-type-task" => "create-text",
            _ => definition.LiveWizardId
        };
        return MaterialTypeId.TryCreate(parent, out var result) ? result : null;
    }

    /// <summary>
    /// Utility tools share one fixed contract that rejects on guardrail failure. Among generators,
    /// only four ids get skeleton prompts, a prompt profile, a dedicated validator, and prompt and
    /// validation tests; the rest use the legacy builder, the generic validator and generic repair.
    /// Only 'fill-in-the-gap' parses a JSON gap plan, and it and 'questions-to-text' skip repair.
    /// </summary>
    private static MaterialContractDescriptor BuildRuntimeContract(MaterialsStudioWizardDefinition definition)
    {
        if (definition.CapabilityKind == MaterialCapabilityKind.UtilityTool)
        {
            return new()
            {
                PromptContract = PromptContractKind.UtilityPipeline,
                OutputContractId = "utility-result-v1",
                ParsingContract = ParsingContractKind.UtilityResult,
                ValidatorId = "UtilityResultContract",
                RepairContract = RepairContractKind.None,
                GuardrailFailureBehavior = GuardrailFailureBehavior.Reject,
                HasRoutingTests = true,
                HasPromptTests = true,
                HasValidationTests = true
            };
        }

        var multipleChoice = definition.Id == "multiple-choice";
        var matching = definition.Id == "matching";
        var fillInTheGap = definition.Id == "fill-in-the-gap";
        var questionsToText = definition.Id == "questions-to-text";
        return new()
        {
            PromptContract = multipleChoice || matching || fillInTheGap || questionsToText ? PromptContractKind.MaterialSkeleton : PromptContractKind.LegacyBuilder,
            PromptProfileId = multipleChoice ? MaterialPromptProfileIds.MultipleChoice
                : matching ? MaterialPromptProfileIds.Matching
                : fillInTheGap ? MaterialPromptProfileIds.FillInTheGap
                : questionsToText ? MaterialPromptProfileIds.QuestionsToText
                : null,
            SkeletonId = definition.SkeletonId,
            OutputContractId = fillInTheGap ? "gap-plan-json-v1" : "sectioned-material-text-v1",
            ParsingContract = fillInTheGap ? ParsingContractKind.GapPlanJson : ParsingContractKind.SectionText,
            ValidatorId = multipleChoice ? "MultipleChoiceOutputQualityGuardrail"
                : matching ? "MatchingOutputQualityGuardrail"
                : fillInTheGap ? "FillInTheGapOutputQualityGuardrail"
                : questionsToText ? "QuestionsToTextOutputQualityGuardrail"
                : "GenericMaterialDraftQualityGuardrail",
            RepairContract = fillInTheGap || questionsToText ? RepairContractKind.None : RepairContractKind.GenericRepair,
            GuardrailFailureBehavior = GuardrailFailureBehavior.Repair,
            HasRoutingTests = true,
            HasPromptTests = multipleChoice || matching || fillInTheGap || questionsToText,
            HasValidationTests = multipleChoice || matching || fillInTheGap || questionsToText
        };
    }

    /// <summary>
    /// The flag named questionsToText covers 'claim-check-against-source' and 'question-cards',
    /// which reuse that profile. Those two, 'summary-task' and 'open-questions' get no repair and
    /// reject on failure; 'who-says-what' gets local-stage repair with hybrid handling; every other
    /// preset gets generic repair. A preset with none of the listed ids and no skeleton gets the
    /// legacy builder, section-text parsing and the generic validator; only 'form-insertion' parses
    /// a gap plan.
    /// </summary>
    private static MaterialContractDescriptor BuildPresetContract(MaterialsStudioWizardDefinition definition)
    {
        var questionsToText = definition.Id is "claim-check-against-source" or "question-cards";
        var summaryTask = definition.Id == "summary-task";
        return new()
        {
            PromptContract = questionsToText ? PromptContractKind.MaterialSkeleton : summaryTask ? PromptContractKind.Hybrid : PromptContractKind.LegacyBuilder,
            PromptProfileId = questionsToText ? MaterialPromptProfileIds.QuestionsToText
                : summaryTask ? new MaterialPromptProfileId("summary-task-json-prompt-profile-v1")
                : null,
            SkeletonId = definition.SkeletonId,
            OutputContractId = definition.Id == "form-insertion" ? "gap-plan-json-v1" : "sectioned-material-text-v1",
            ParsingContract = definition.Id == "form-insertion" ? ParsingContractKind.GapPlanJson : ParsingContractKind.SectionText,
            ValidatorId = definition.Id switch
            {
                "claim-check-against-source" => "ClaimCheckOutputQualityGuardrail",
                "question-cards" => "QuestionCardsOutputQualityGuardrail",
                "summary-task" => "SummaryTaskOutputQualityGuardrail",
                _ when definition.SkeletonId.HasValue => "SkeletonOutputQualityGuardrail",
                _ => "GenericMaterialDraftQualityGuardrail"
            },
            RepairContract = questionsToText || summaryTask || definition.Id == "open-questions" ? RepairContractKind.None : definition.Id == "who-says-what" ? RepairContractKind.LocalStage : RepairContractKind.GenericRepair,
            GuardrailFailureBehavior = questionsToText || summaryTask || definition.Id == "open-questions" ? GuardrailFailureBehavior.Reject : definition.Id == "who-says-what" ? GuardrailFailureBehavior.Hybrid : GuardrailFailureBehavior.Repair,
            HasRoutingTests = true,
            HasPromptTests = true,
            HasValidationTests = true
        };
    }

    /// <summary>
    /// Every compatibility route gets this same legacy contract, with section-text parsing, the
    /// generic validator and generic repair.
    /// </summary>
    private static MaterialContractDescriptor BuildLegacyContract(MaterialsStudioWizardDefinition definition)
        => new()
        {
            PromptContract = PromptContractKind.LegacyBuilder,
            OutputContractId = "sectioned-material-text-v1",
            ParsingContract = ParsingContractKind.SectionText,
            ValidatorId = "GenericMaterialDraftQualityGuardrail",
            RepairContract = RepairContractKind.GenericRepair,
            GuardrailFailureBehavior = GuardrailFailureBehavior.Repair,
            HasRoutingTests = true,
            HasPromptTests = true,
            HasValidationTests = true
        };

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed, e.g. (null, '  x ')
    /// gives 'x'; returns null when every value is blank or none are given.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
