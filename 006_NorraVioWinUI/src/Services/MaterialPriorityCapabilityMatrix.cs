/*
 * Builds a fixed, in-memory catalogue of planned material types, each held in one
 * MaterialPriorityPlanDescriptor, and hands it out through GetAll. The catalogue is assembled
 * once, when the static Plans field is initialised, by calling the factory P for every row. P
 * fills the descriptor's many properties from a short argument list and derives the rest. Several
 * derived properties hinge on the output contract string, and the implementation phase is computed
 * from the priority number through Wave. Nothing in the class changes the list after
 * initialisation, so every caller sees the same rows.
 */
namespace NorraVio.WinUI.Services;

using NorraVio.WinUI.Models;

/// <summary>
/// Holds no instance state; all data lives in the static Plans list. Because P and Wave are
/// methods, the field initializer can call them no matter where they sit in the class. Rows are
/// listed in ascending priority, and each row's priority number serves both as its position in the
/// plan and as the input that decides its implementation wave.
/// </summary>
public static class MaterialPriorityCapabilityMatrix
{
    /// <summary>
    /// Returns the Plans array itself rather than a copy, typed as IReadOnlyList, so repeated calls
    /// yield the same instance in priority order 1 through 31. Callers that need another order or a
    /// filtered view build their own list from it. The call does no work beyond reading the field,
    /// since the rows were built during static initialisation.
    /// </summary>
    public static IReadOnlyList<MaterialPriorityPlanDescriptor> GetAll() => Plans;

    /// <summary>
    /// Null existing or parent ids become null ids, and a parent also becomes the sole entry of
    /// Dependencies; null subtypes become an empty array. Guardrail, renderer and open-decision
    /// text switch on an exact, case-sensitive match of output with "SpecializedStructuredJson";
    /// any other string, including the default, gets the standard values. Parser is not derived
    /// from output, so every row here that picks the specialized output passes SpecializedParser
    /// itself. RepairContract is DedicatedRepair for every row. Example: row 6 passes the
    /// specialized output and no parent, giving PlannedGuardrail, an open schema decision, empty
    /// Dependencies and phase "Wave 2".
    /// </summary>
    static MaterialPriorityPlanDescriptor P(int priority, string id, string name, string? existing, string family, MaterialCapabilityKind kind, string current, string prompt, string skeleton, string pass, string? parent = null, IReadOnlyList<MaterialTaskSubtypeId>? subtypes = null, string output = "StandardMaterialDraftJson", ParsingContractKind parser = ParsingContractKind.StructuredJson, MaterialMaturity target = MaterialMaturity.Beta, bool source = false, bool vision = false, bool imageGeneration = false) => new()
    {
        PriorityNumber = priority, CanonicalId = new MaterialTypeId(id), DisplayName = name,
        ExistingRegistryId = existing is null ? null : new MaterialTypeId(existing), TechnicalFamily = family, CapabilityKind = kind,
        CurrentState = current, TargetMaturity = target, PlannedParentGeneratorId = parent is null ? null : new MaterialTypeId(parent),
        TaskSubtypes = subtypes ?? Array.Empty<MaterialTaskSubtypeId>(), PromptProfileFamily = prompt, PlannedSkeletonId = skeleton,
        OutputContract = output, Parser = parser, GuardrailContract = output == "SpecializedStructuredJson" ? "PlannedGuardrail" : "SkeletonOutputQualityGuardrail", RepairContract = RepairContractKind.DedicatedRepair,
        Renderer = output == "SpecializedStructuredJson" ? "Planned specialized renderer" : "Material Draft renderer", SourceRequired = source, VisionDependency = vision, ImageGenerationDependency = imageGeneration,
        ImplementationPhase = "Wave " + Wave(priority), RecommendedNextPass = pass, Dependencies = parent is null ? Array.Empty<string>() : new[] { parent },
        OpenDecisions = output == "SpecializedStructuredJson" ? "Confirm specialized JSON schema before runtime activation." : "None"
    };

    /// <summary>
    /// Buckets priorities by testing upper bounds in ascending order, so the first bound that fits
    /// wins: 1–5 give 1, 6–8 give 2, 9–12 give 3, 13–23 give 4 and 24–29 give 6. Priority 30 is
    /// singled out and placed in wave 2, ahead of its numeric neighbours, while 31 and anything
    /// higher fall through to 7. No range yields 5, and zero or negative priorities land in wave 1.
    /// Example: 27 fails the first four tests, passes the 29 bound and gives 6, so its
    /// ImplementationPhase reads "Wave 6".
    /// </summary>
    static int Wave(int priority) => priority <= 5 ? 1 : priority <= 8 ? 2 : priority <= 12 ? 3 : priority <= 23 ? 4 : priority <= 29 ? 6 : priority == 30 ? 2 : 7;

    /// <summary>
    /// Each row's positional arguments are priority, canonical id, display name, existing registry
    /// id, technical family, capability kind, current state, prompt profile, skeleton, recommended
    /// next pass and then the optional parent; named arguments override the remaining defaults.
    /// Priority numbers run 1 to 31 without gaps. The four MaterialGenerator rows (1, 2, 6, 24) are
    /// exactly the rows without a parent, and parent ids such as "matching" or "create-text" do not
    /// appear as canonical ids in this list. Vision is set for rows 18, 19 and 27, only 27 also
    /// needs image generation, and rows 24 to 26 target Experimental instead of Beta.
    /// </summary>
    static readonly IReadOnlyList<MaterialPriorityPlanDescriptor> Plans = new[]
    {
        P(1, "questions-to-text", "Ask Questions to the Text", "text-comprehension", "Questions and Source Comprehension", MaterialCapabilityKind.MaterialGenerator, "Experimental achieved", "questions-to-text-prompt-profile", "questions-to-text-v1", "Questions to Text Family Beta v1", source:true),
        P(2, "fill-in-the-gap", "Fill-in-the-gap", "fill-in-the-gap", "Gap Fill and Controlled Completion", MaterialCapabilityKind.MaterialGenerator, "Beta with typed modes", "gap-fill-prompt-profile", "gap-fill-cloze-v0", "Gap Fill Modes Consolidation v1", subtypes:new[]{MaterialTaskSubtypeIds.GapFillWithWordBank,MaterialTaskSubtypeIds.GapFillWithoutWordBank,MaterialTaskSubtypeIds.GapFillGrammarFocus}),
        P(3, "claim-check-against-source", "Claim Check against Source", "comp-claim-check-against-source", "Questions and Source Comprehension", MaterialCapabilityKind.MaterialPreset, "Experimental achieved", "questions-to-text-prompt-profile", "claim-check-v0", "Questions to Text Family Beta v1", "questions-to-text", source:true),
        P(4, "heading-title-matching", "Heading–Title Matching", "comp-heading-title-matching", "Matching and Categorization", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "matching-json-prompt-profile-v1", "heading-title-matching-v0", "Matching and Ordering Family Beta v1", "matching", source:true),
        P(5, "summary-task", "Summary", "comp-summary-task", "Writing and Productive Tasks", MaterialCapabilityKind.MaterialPreset, "Experimental achieved", "writing-task-prompt-profile", "summary-task-v0", "Questions to Text Family Beta v1", "create-text", source:true),
        P(6, "crossword-maker", "Crosswords", "crossword-maker", "Crossword", MaterialCapabilityKind.MaterialGenerator, "Implemented", "crossword-prompt-profile", "crossword-v1", "Crossword Contract Hardening v1", output:"SpecializedStructuredJson", parser:ParsingContractKind.SpecializedParser),
        P(7, "sequence-put-in-order", "Put Sequence in Order", "sequence-put-in-order", "Ordering and Sequencing", MaterialCapabilityKind.MaterialPreset, "Routable Prototype", "ordering-exercise-prompt-profile", "sequencing-v0", "Matching and Ordering Family Beta v1", "ordering-exercise", subtypes:new[]{MaterialTaskSubtypeIds.SequencePutInOrder}),
        P(8, "sentence-put-in-order", "Put Sentence in Order", null, "Ordering and Sequencing", MaterialCapabilityKind.MaterialPreset, "Missing", "ordering-exercise-prompt-profile", "sentence-order-v0", "Matching and Ordering Family Beta v1", "ordering-exercise", subtypes:new[]{MaterialTaskSubtypeIds.SentencePutInOrder}, output:"SpecializedStructuredJson", parser:ParsingContractKind.SpecializedParser),
        P(9, "practice-error-hunt", "Practice Error Hunt", "practice-error-hunt", "Correction Exercises", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "correction-exercise-prompt-profile", "error-hunt-v0", "Correction Exercises Family Beta v1", "correction-exercise"),
        P(10, "correct-and-explain", "Correct and Explain", "practice-correct-and-explain", "Correction Exercises", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "correction-exercise-prompt-profile", "correct-and-explain-v0", "Correction Exercises Family Beta v1", "correction-exercise"),
        P(11, "correct-statement-gap", "Correct the Sentence with Fill-in-the-gap", null, "Gap Fill and Controlled Completion", MaterialCapabilityKind.MaterialPreset, "Missing", "correction-exercise-prompt-profile", "correct-statement-gap-v0", "Gap Fill Modes Consolidation v1", "fill-in-the-gap", subtypes:new[]{MaterialTaskSubtypeIds.CorrectStatementGap}),
        P(12, "synonyms-antonyms", "Synonyms–Antonyms", "practice-synonyms-antonyms", "Matching and Categorization", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "matching-json-prompt-profile-v1", "synonym-antonym-v0", "Matching and Ordering Family Beta v1", "matching"),
        P(13, "writing-task", "Writing Tasks", "writing-writing-prompt", "Writing and Productive Tasks", MaterialCapabilityKind.MaterialPreset, "Routable Prototype", "writing-task-prompt-profile", "writing-task-v0", "Writing and Speaking Tasks v1", "create-text"),
        P(14, "note-taking-table", "Note-taking Table", "note-taking-table", "Structured Organizers", MaterialCapabilityKind.MaterialPreset, "Routable Prototype", "structured-organizer-prompt-profile", "note-taking-table-v0", "Structured Tables and Learning Supports Beta v1", "structured-organizer", source:true),
        P(15, "speaking-conversation-builder", "Speaking Conversation Builder", "speaking-conversation-builder", "Speaking and Interaction", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "speaking-interaction-prompt-profile", "conversation-builder-v0", "Writing and Speaking Tasks v1", "speaking-interaction"),
        P(16, "speaking-role-play", "Speaking Role-play", "speaking-role-play", "Speaking and Interaction", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "speaking-interaction-prompt-profile", "role-play-v0", "Writing and Speaking Tasks v1", "speaking-interaction"),
        P(17, "comparison-table", "Comparison Table", "comparison-table", "Structured Organizers", MaterialCapabilityKind.MaterialPreset, "Routable Prototype", "structured-organizer-prompt-profile", "comparison-table-v0", "Structured Tables and Learning Supports Beta v1", "structured-organizer", source:true),
        P(18, "analysis-image-description", "Image Description", "analysis-image-description", "Visual Analysis", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "visual-analysis-task-prompt-profile", "visual-analysis-v0", "Visual Analysis Material Tasks v1", "visual-analysis-task", vision:true),
        P(19, "analysis-diagram-analysis", "Diagram Analysis", "analysis-diagram-analysis", "Visual Analysis", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "visual-analysis-task-prompt-profile", "diagram-analysis-v0", "Visual Analysis Material Tasks v1", "visual-analysis-task", vision:true),
        P(20, "analysis-table-analysis", "Table Analysis", null, "Visual Analysis", MaterialCapabilityKind.MaterialPreset, "Missing", "visual-analysis-task-prompt-profile", "table-analysis-v0", "Visual Analysis Material Tasks v1", "visual-analysis-task", source:true),
        P(21, "mind-map", "Mind Map", "explain-mind-map", "Structured Organizers", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "structured-organizer-prompt-profile", "mind-map-v0", "Structured Tables and Learning Supports Beta v1", "structured-organizer", output:"SpecializedStructuredJson", parser:ParsingContractKind.SpecializedParser),
        P(22, "mini-glossary", "Mini Glossary", "explain-mini-glossary", "Structured Organizers", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "structured-organizer-prompt-profile", "mini-glossary-v0", "Structured Tables and Learning Supports Beta v1", "structured-organizer"),
        P(23, "sentence-starters", "Sentence Starters", "support-sentence-starters", "Structured Organizers", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "structured-organizer-prompt-profile", "sentence-starters-v0", "Structured Tables and Learning Supports Beta v1", "structured-organizer"),
        P(24, "creative-learning-game", "Creative Learning Game", "creative-learning-game", "Creative Games", MaterialCapabilityKind.MaterialGenerator, "Roadmap Only", "learning-game-prompt-profile", "learning-game-v0", "Creative Learning Games Experimental v1", target:MaterialMaturity.Experimental),
        P(25, "creative-memory", "Creative Memory", "creative-memory", "Creative Games", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "learning-game-prompt-profile", "memory-game-v0", "Creative Learning Games Experimental v1", "learning-game", output:"SpecializedStructuredJson", parser:ParsingContractKind.SpecializedParser, target:MaterialMaturity.Experimental),
        P(26, "creative-jeopardy", "Creative Jeopardy", "creative-jeopardy", "Creative Games", MaterialCapabilityKind.MaterialPreset, "Roadmap Only", "learning-game-prompt-profile", "jeopardy-game-v0", "Creative Learning Games Experimental v1", "learning-game", output:"SpecializedStructuredJson", parser:ParsingContractKind.SpecializedParser, target:MaterialMaturity.Experimental),
        P(27, "picture-story", "Picture Story / Bildergeschichte", null, "Visual Analysis", MaterialCapabilityKind.MaterialPreset, "Missing", "visual-analysis-task-prompt-profile", "picture-story-v0", "Visual Analysis Material Tasks v1", "visual-analysis-task", output:"SpecializedStructuredJson", parser:ParsingContractKind.SpecializedParser, vision:true, imageGeneration:true),
        P(28, "word-fields", "Word Fields", null, "Structured Organizers", MaterialCapabilityKind.MaterialPreset, "Missing", "structured-organizer-prompt-profile", "word-fields-v0", "Structured Tables and Learning Supports Beta v1", "structured-organizer"),
        P(29, "mediation", "Mediation", null, "Speaking and Interaction", MaterialCapabilityKind.MaterialPreset, "Missing", "speaking-interaction-prompt-profile", "mediation-v0", "Writing and Speaking Tasks v1", "speaking-interaction", source:true),
        P(30, "circle-right-form", "Circle the Right Form", null, "Closed Inline Choice", MaterialCapabilityKind.MaterialPreset, "Missing", "inline-choice-prompt-profile", "inline-choice-v0", "Gap Fill Modes Consolidation v1", "inline-choice"),
        P(31, "question-cards", "Question Cards for Students", null, "Questions and Source Comprehension", MaterialCapabilityKind.MaterialPreset, "Experimental achieved", "questions-to-text-prompt-profile", "question-cards-v0", "Questions to Text Family Beta v1", "questions-to-text", source:true)
    };
}
