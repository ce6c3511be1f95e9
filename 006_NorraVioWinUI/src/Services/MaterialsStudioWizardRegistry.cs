/*
 * Builds an in-memory catalog of Materials Studio capability definitions once per instance, then
 * answers lookups, filters and text searches over it. The constructor calls BuildCatalog, which
 * passes fixed per-category name lists through CreateDefinition, adds subject families, two
 * compatibility entries and externally supplied backing entries, and then runs catalog-wide
 * policies. CreateDefinition uses name-keyed static tables and Resolve* helpers to decide each
 * entry's id, status, tool type, live route and descriptive metadata. An alias table built from
 * the finished catalog lets TryResolve accept older ids. Every query shares one ordering,
 * SortOrder then case-insensitive Name, and text queries go through NormalizeForSearch, so case,
 * accents and slashes do not affect matches.
 */
using System.Globalization;
using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Serves both registry interfaces from one catalog, so an entry added or changed in BuildCatalog
/// appears in the wizard view and in the capability view alike.
/// </summary>
public sealed class MaterialsStudioWizardRegistry : IMaterialsStudioWizardRegistry, IMaterialCapabilityRegistry
{
    /// <summary>
    /// Catalog built once in the constructor and already sorted by SortOrder then Name. GetAll
    /// returns this list itself, and every filter, search and resolve method reads from it.
    /// </summary>
    private readonly IReadOnlyList<MaterialsStudioWizardDefinition> _definitions;
    /// <summary>
    /// Alias entries derived from the finished catalog. They must be built after _definitions
    /// because MaterialCapabilityAliasRegistry.Build takes that list as its input.
    /// </summary>
    private readonly IReadOnlyList<MaterialIdAlias> _aliases;
    /// <summary>
    /// Case-insensitive index of _aliases by LegacyId. TryResolve consults it only after a direct
    /// id match has failed.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MaterialIdAlias> _aliasLookup;

    /// <summary>
    /// Hand-written metadata for ten display names, keyed case-insensitively. An entry is used only
    /// when IsThirdWaveCategoryMatch also accepts the category, so "Timeline" gets this metadata
    /// only in the analysis list and not in the media list or the humanities family. Whenever an
    /// entry applies, CreateDefinition sets the status to Prototype and takes the id, inputs,
    /// outputs, goals, keywords and legacy ids from it instead of the Resolve* helpers. Each entry
    /// lists at least one legacy id, so each of these definitions ends up with IsLegacy set.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ThirdWaveWizardMetadata> ThirdWaveWizardMetadataMap =
        new Dictionary<string, ThirdWaveWizardMetadata>(StringComparer.OrdinalIgnoreCase)
        {
            ["Source Profile"] = new(
                Id: "source-profile",
                IntendedSkeletonId: "source-profile-v0",
                CanonicalTaskType: "SourceProfile",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a structured profile of a source/document: type, author/speaker if known, date/context if known, topic, perspective, audience, intention, key information, and reliability/limitations where appropriate.",
                MaterialInputs: new[] { MaterialInputType.HistoricalSource, MaterialInputType.FactualText, MaterialInputType.LiteraryText, MaterialInputType.Text, MaterialInputType.Image, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.ExpectedAnswer, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.ProceduresAndMethods, CompetenceGoal.JudgmentAndEvaluation },
                DetailTaskTypes: new[] { "source profile", "source analysis", "Quellensteckbrief", "Quellenanalyse" },
                Keywords: new[] { "source", "profile", "source analysis", "Quellensteckbrief", "Quellenanalyse", "author", "context", "audience", "perspective", "reliability" },
                OutputExpectationsSummary: "Structured source profile with task framing, expected answer elements, focus, and didactic remarks.",
                DefaultItemCountSemantics: null,
                LegacyIds: new[] { "analysis-source-profile" }),
            ["Cause-Effect Chain"] = new(
                Id: "cause-effect-chain",
                IntendedSkeletonId: "cause-effect-chain-v0",
                CanonicalTaskType: "CauseEffectChain",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a cause-effect chain from a text, source, topic, event, process, or historical/scientific explanation.",
                MaterialInputs: new[] { MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.HistoricalSource, MaterialInputType.TopicOnly, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.ExpectedAnswer, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.ApplicationAndTransfer, CompetenceGoal.SubjectKnowledgeAndConcepts },
                DetailTaskTypes: new[] { "cause-effect chain", "causality chain", "Ursache Folge" },
                Keywords: new[] { "cause", "effect", "consequence", "Ursache", "Folge", "Wirkung", "chain", "causality" },
                OutputExpectationsSummary: "Cause-effect task with chain links, solution/expected answer support, focus, and didactic remarks.",
                DefaultItemCountSemantics: "number of chain links",
                LegacyIds: new[] { "analysis-cause-effect-chain" }),
            ["Timeline"] = new(
                Id: "timeline",
                IntendedSkeletonId: "timeline-v0",
                CanonicalTaskType: "Timeline",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a chronological ordering task or timeline activity from events, a source, historical text, biography, narrative, process, or lesson topic.",
                MaterialInputs: new[] { MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.HistoricalSource, MaterialInputType.LiteraryText, MaterialInputType.TopicOnly, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.ExpectedAnswer, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.ProceduresAndMethods },
                DetailTaskTypes: new[] { "timeline", "chronology", "Zeitstrahl", "event ordering" },
                Keywords: new[] { "timeline", "chronology", "Reihenfolge", "Zeitstrahl", "events", "order" },
                OutputExpectationsSummary: "Timeline or ordering task with event items, solution/expected order, focus, and didactic remarks.",
                DefaultItemCountSemantics: "number of events",
                LegacyIds: new[] { "analysis-timeline-task" }),
            ["Comparison Table"] = new(
                Id: "comparison-table",
                IntendedSkeletonId: "comparison-table-v0",
                CanonicalTaskType: "ComparisonTable",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a comparison table for two or more concepts, characters, texts, sources, arguments, systems, events, or positions.",
                MaterialInputs: new[] { MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.LiteraryText, MaterialInputType.HistoricalSource, MaterialInputType.Table, MaterialInputType.TopicOnly, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.ExpectedAnswer, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.JudgmentAndEvaluation, CompetenceGoal.CommunicationAndDiscourse },
                DetailTaskTypes: new[] { "comparison table", "compare contrast", "Vergleich" },
                Keywords: new[] { "comparison", "compare", "contrast", "Tabelle", "Vergleich", "Gegenueberstellung", "similarities", "differences" },
                OutputExpectationsSummary: "Comparison table task with criteria/rows, solution or expected entries, focus, and didactic remarks.",
                DefaultItemCountSemantics: "number of criteria/rows",
                LegacyIds: new[] { "analysis-comparison-table" }),
            ["Thesis-Evidence-Explanation"] = new(
                Id: "thesis-evidence-explanation",
                IntendedSkeletonId: "thesis-evidence-explanation-v0",
                CanonicalTaskType: "ThesisEvidenceExplanation",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a structured task where students connect a claim/thesis to source evidence and explanation.",
                MaterialInputs: new[] { MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.LiteraryText, MaterialInputType.HistoricalSource, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.ExpectedAnswer, MaterialOutputType.SolutionKey, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.CommunicationAndDiscourse, CompetenceGoal.JudgmentAndEvaluation },
                DetailTaskTypes: new[] { "thesis evidence explanation", "claim evidence explanation", "These Beleg Erklaerung" },
                Keywords: new[] { "thesis", "evidence", "explanation", "claim", "proof", "Beleg", "These", "Zitat", "Analyse", "argument" },
                OutputExpectationsSummary: "Claim/thesis, evidence, and explanation task with expected answer support, focus, and didactic remarks.",
                DefaultItemCountSemantics: null,
                LegacyIds: new[] { "analysis-thesis-evidence-explanation" }),
            ["Explanation"] = new(
                Id: "explanation",
                IntendedSkeletonId: "explanation-v0",
                CanonicalTaskType: "Explanation",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a clear explanation of a topic, concept, rule, event, process, grammar point, method, or idea for a selected learner level.",
                MaterialInputs: new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.TeacherNotes, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.ReflectionAndLearningToLearn, CompetenceGoal.ApplicationAndTransfer },
                DetailTaskTypes: new[] { "explanation", "explain", "Erklarung", "concept explanation" },
                Keywords: new[] { "explanation", "explain", "Erklarung", "Erklartext", "concept", "rule", "process", "simple explanation" },
                OutputExpectationsSummary: "Learner-level explanation with task framing, teacher notes, focus, and didactic remarks.",
                DefaultItemCountSemantics: null,
                LegacyIds: new[] { "explain-explanation" }),
            ["Notebook Entry"] = new(
                Id: "notebook-entry",
                IntendedSkeletonId: "notebook-entry-v0",
                CanonicalTaskType: "NotebookEntry",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a concise notebook entry that students can copy or use as a learning record.",
                MaterialInputs: new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.TeacherNotes, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.ReflectionAndLearningToLearn },
                DetailTaskTypes: new[] { "notebook entry", "Hefteintrag", "learning note" },
                Keywords: new[] { "notebook", "Hefteintrag", "copy", "summary", "rule box", "learning note", "Merksatz" },
                OutputExpectationsSummary: "Concise notebook-ready learning record with teacher notes, focus, and didactic remarks.",
                DefaultItemCountSemantics: null,
                LegacyIds: new[] { "explain-notebook-entry" }),
            ["Board Plan"] = new(
                Id: "board-plan",
                IntendedSkeletonId: "board-plan-v0",
                CanonicalTaskType: "BoardPlan",
                ToolType: MaterialsStudioToolType.TaskWizard,
                Description: "Creates a board plan with headings, visual structure, key terms, arrows, examples, and a clear classroom progression.",
                MaterialInputs: new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.FactualText, MaterialInputType.ExistingMaterial },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.TeacherNotes, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus },
                CompetenceGoals: new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.CommunicationAndDiscourse, CompetenceGoal.ReflectionAndLearningToLearn },
                DetailTaskTypes: new[] { "board plan", "Tafelbild", "classroom visual" },
                Keywords: new[] { "board", "board plan", "Tafelbild", "board note", "blackboard", "structure", "arrows", "classroom visual" },
                OutputExpectationsSummary: "Board-plan structure with headings, progression notes, focus, and didactic remarks.",
                DefaultItemCountSemantics: null,
                LegacyIds: new[] { "explain-board-plan" }),
            ["Graduated Hints"] = new(
                Id: "graduated-hints",
                IntendedSkeletonId: "graduated-hints-v0",
                CanonicalTaskType: "GraduatedHints",
                ToolType: MaterialsStudioToolType.TransformTool,
                Description: "Creates graduated hints in increasing support levels for an existing task, question, text, problem, or material.",
                MaterialInputs: new[] { MaterialInputType.ExistingMaterial, MaterialInputType.Text, MaterialInputType.StudentWork, MaterialInputType.TopicOnly },
                OutputTypes: new[] { MaterialOutputType.Scaffold, MaterialOutputType.HelpCard, MaterialOutputType.StudentTask, MaterialOutputType.DidacticRemarks },
                CompetenceGoals: new[] { CompetenceGoal.ReflectionAndLearningToLearn, CompetenceGoal.ApplicationAndTransfer, CompetenceGoal.ProceduresAndMethods },
                DetailTaskTypes: new[] { "graduated hints", "step hints", "Hilfekarten" },
                Keywords: new[] { "hints", "graduated hints", "Hilfen", "Hilfekarten", "scaffolding", "support", "step hints" },
                OutputExpectationsSummary: "Graduated support cards or scaffold steps with didactic remarks.",
                DefaultItemCountSemantics: "number of hint levels or steps",
                LegacyIds: new[] { "support-graduated-hints" }),
            ["Three-Level Version"] = new(
                Id: "three-level-version",
                IntendedSkeletonId: "three-level-version-v0",
                CanonicalTaskType: "ThreeLevelVersion",
                ToolType: MaterialsStudioToolType.TransformTool,
                Description: "Creates three differentiated versions of a task or material, usually support / standard / challenge.",
                MaterialInputs: new[] { MaterialInputType.ExistingMaterial, MaterialInputType.Text, MaterialInputType.TopicOnly },
                OutputTypes: new[] { MaterialOutputType.StudentTask, MaterialOutputType.Scaffold, MaterialOutputType.DidacticRemarks, MaterialOutputType.TeacherNotes },
                CompetenceGoals: new[] { CompetenceGoal.ApplicationAndTransfer, CompetenceGoal.ReflectionAndLearningToLearn, CompetenceGoal.SubjectKnowledgeAndConcepts },
                DetailTaskTypes: new[] { "three-level version", "support standard challenge", "Differenzierung" },
                Keywords: new[] { "three levels", "three-level", "differentiation", "support", "standard", "challenge", "easier", "harder", "Niveau", "Differenzierung" },
                OutputExpectationsSummary: "Exactly three differentiated versions with support, standard, and challenge framing plus didactic remarks.",
                DefaultItemCountSemantics: "exactly three versions",
                LegacyIds: new[] { "differentiation-builder", "support-three-level-version" }),
        };

    /// <summary>
    /// Maps display names to an existing live wizard. The positional values are, in order,
    /// LiveWizardId, OpenBehavior, TaskTypeOverride, SubtypeOverride and Hint. CreateDefinition
    /// consults this map only for names without third-wave metadata. A matching route sets the live
    /// wizard fields and replaces the default open behaviour and hint. Several names share one live
    /// wizard, for example three names open "questions-to-text", and they differ only in the preset
    /// subtype.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MaterialsStudioLiveWizardRoute> LiveWizardRouteMap =
        new Dictionary<string, MaterialsStudioLiveWizardRoute>(StringComparer.OrdinalIgnoreCase)
        {
            ["Claim Check Against Source"] = new("questions-to-text", WizardOpenBehavior.OpenLiveWizardWithPreset, "QuestionsToText", "Claim Check against Source", "Creates source-based claims for students to verify."),
            ["Question Cards"] = new("questions-to-text", WizardOpenBehavior.OpenLiveWizardWithPreset, "QuestionsToText", "Question Cards", "Creates concise question cards from the selected source."),
            ["Summary Task"] = new("create-text", WizardOpenBehavior.OpenLiveWizardWithPreset, "CreateText", "Summary Task", "Creates a guided summary task from the selected source."),
            ["Gap Fill / Cloze"] = new("fill-in-the-gap", WizardOpenBehavior.OpenLiveWizard, "FillInTheGap", "Gap Fill / Cloze", "Ready. Opens the existing Gap Fill wizard."),
            ["Multiple Choice"] = new("multiple-choice", WizardOpenBehavior.OpenLiveWizard, "MultipleChoice", "Multiple Choice", "Ready. Opens the existing Multiple Choice wizard."),
            ["Multiple-Choice Test"] = new("multiple-choice", WizardOpenBehavior.OpenLiveWizardWithPreset, "MultipleChoice", "Multiple-Choice Test", "Creates the test in the Multiple Choice wizard using a sectioned plain-text format."),
            ["Matching"] = new("matching", WizardOpenBehavior.OpenLiveWizard, "Matching", "Matching", "Ready. Opens the existing Matching wizard."),
            ["True / False / Not in Text"] = new("text-comprehension", WizardOpenBehavior.OpenLiveWizardWithPreset, "TextComprehension", "True / False / Not in Text", "Opens guided Text Comprehension options for True, False, and Not in Text statements."),
            ["Short Answer Questions"] = new("questions-to-text", WizardOpenBehavior.OpenLiveWizardWithPreset, "QuestionsToText", "Short Answer Questions", "Opens guided Questions to the Text options for concise student responses."),
            ["Open Questions"] = new("questions-to-text", WizardOpenBehavior.OpenLiveWizardWithPreset, "QuestionsToText", "Open Questions", "Opens guided Questions to the Text options for open student responses."),
            ["Who Says What?"] = new("listening-comprehension", WizardOpenBehavior.OpenLiveWizardWithPreset, "ListeningComprehension", "Who says what / speaker matching", "Opens guided Listening from Transcript options for speaker matching."),
            ["Sequence / Put in Order"] = new("listening-comprehension", WizardOpenBehavior.OpenLiveWizardWithPreset, "ListeningComprehension", "Sequencing", "Opens guided Listening from Transcript options for sequencing."),
            ["Note-taking Table"] = new("listening-comprehension", WizardOpenBehavior.OpenLiveWizardWithPreset, "ListeningComprehension", "Complete information / note-taking table", "Opens guided Listening from Transcript options for structured note-taking."),
            ["Form Insertion"] = new("fill-in-the-gap", WizardOpenBehavior.OpenLiveWizardWithPreset, "FillInTheGap", "Form Insertion", "Opens the Gap Fill wizard with form-insertion guidance."),
            ["Crossword"] = new("crossword-maker", WizardOpenBehavior.OpenLiveWizard, "Crossword", "Crossword", "Ready. Opens the existing Crossword Maker wizard."),
            ["Board Note"] = new("board-note", WizardOpenBehavior.OpenLiveWizard, "BoardNote", "Board Note", "Ready. Opens the existing Board Note wizard."),
            ["Image Prompt"] = new("image-prompt", WizardOpenBehavior.OpenLiveWizard, "ImagePrompt", "Image Prompt", "Ready. Opens the existing Image Prompt wizard."),
            ["Model Solution"] = new("create-solution", WizardOpenBehavior.OpenLiveWizard, "CreateSolution", "Model Solution", "Ready. Opens the existing Solution wizard."),
            ["Text Type Task"] = new("create-text", WizardOpenBehavior.OpenLiveWizardWithPreset, "CreateText", "Text Type Task", "Opens the Create Text wizard with a defined student product and guided criteria."),
            ["Text Comprehension"] = new("text-comprehension", WizardOpenBehavior.OpenLiveWizard, "TextComprehension", null, "Broad legacy route. Prefer specific Micro-Wizards when they match the task."),
            ["Listening from Transcript"] = new("listening-comprehension", WizardOpenBehavior.OpenLiveWizard, "ListeningComprehension", null, "Broad legacy route. Prefer specific listening Micro-Wizards when they match the task."),
        };

    /// <summary>
    /// Names that get IsRecommendedForFirstWave. ResolveAssessmentUse also reads this set, so
    /// adding a name here also gives it the practice-check assessment uses.
    /// </summary>
    private static readonly HashSet<string> FirstWaveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Gap Fill / Cloze",
        "True / False / Not in Text",
        "Multiple Choice",
        "Short Answer Questions",
        "Open Questions",
        "Who Says What?",
        "Sequence / Put in Order",
        "Note-taking Table",
        "Matching",
        "Form Insertion",
    };

    /// <summary>
    /// First status tier checked by ResolveStatus. A name found here is Stable even if it is also
    /// listed in a later set. "Describe Image" and "Transcribe Text from Image" start as Stable but
    /// are overridden to Planned in BuildCatalog.
    /// </summary>
    private static readonly HashSet<string> StableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Gap Fill / Cloze",
        "Multiple Choice",
        "Matching",
        "Crossword",
        "Board Note",
        "Image Prompt",
        "Model Solution",
        "Describe Image",
        "Transcribe Text from Image",
    };

    /// <summary>
    /// Second status tier. A name found here becomes Prototype unless StableNames already matched
    /// it. Names with third-wave metadata are Prototype regardless of this set.
    /// </summary>
    private static readonly HashSet<string> PrototypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "True / False / Not in Text",
        "Multiple-Choice Test",
        "Short Answer Questions",
        "Open Questions",
        "Who Says What?",
        "Sequence / Put in Order",
        "Note-taking Table",
        "Form Insertion",
        "Claim Check Against Source",
        "Question Cards",
        "Summary Task",
        "Three-Level Version",
        "Text Type Task",
    };

    /// <summary>
    /// Names treated as broad legacy workflows. This set feeds ResolveStatus, ResolveDescription
    /// and the IsLegacy flag in CreateDefinition.
    /// </summary>
    private static readonly HashSet<string> LegacyBroadWizardNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Text Comprehension",
        "Listening from Transcript",
    };

    /// <summary>
    /// Names classified as TechnicalTool. That classification switches on placeholder open
    /// behaviour, technical outputs, technical requirements and the two technical quality guards.
    /// </summary>
    private static readonly HashSet<string> TechnicalToolNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Describe Image",
        "Transcribe Text from Image",
        "Audio / Video Transcription",
        "OCR / Text Recognition",
        "Text-to-Speech",
        "Privacy Pass / Anonymization",
        "Transcript Cleaner",
        "Material Quality Check",
    };

    /// <summary>
    /// Names classified as TransformTool by ResolveToolType. Unless third-wave metadata applies,
    /// these also receive the TransformAndAdapt category and extra support-level difficulty
    /// controls.
    /// </summary>
    private static readonly HashSet<string> TransformToolNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Simplify Task",
        "Make Task Harder",
        "Three-Level Version",
        "Language-Sensitive Rewrite",
        "Text Revision Task",
        "Reduced Text Version",
        "Scaffolded Reading Version",
    };

    /// <summary>
    /// Fixed ids that replace the generated prefix-plus-slug id. Without an entry here, "Gap Fill /
    /// Cloze" would become "practice-gap-fill-cloze" instead of "fill-in-the-gap".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExplicitIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Multiple Choice"] = "multiple-choice",
        ["Multiple-Choice Test"] = "multiple-choice-test",
        ["Gap Fill / Cloze"] = "fill-in-the-gap",
        ["True / False / Not in Text"] = "true-false-not-in-text",
        ["Short Answer Questions"] = "short-answer-questions",
        ["Open Questions"] = "open-questions",
        ["Who Says What?"] = "who-says-what",
        ["Sequence / Put in Order"] = "sequence-put-in-order",
        ["Note-taking Table"] = "note-taking-table",
        ["Form Insertion"] = "form-insertion",
        ["Matching"] = "matching",
        ["Crossword"] = "crossword-maker",
        ["Board Note"] = "board-note",
        ["Image Prompt"] = "image-prompt",
        ["Describe Image"] = "describe-image",
        ["Transcribe Text from Image"] = "transcribe-text-from-image",
        ["Model Solution"] = "create-solution",
        ["Claim Check Against Source"] = "claim-check-against-source",
        ["Question Cards"] = "question-cards",
        ["Summary Task"] = "summary-task",
        ["Text Type Task"] = "text-type-task",
    };

    /// <summary>
    /// Candidate legacy ids per name. ResolveLegacyIds drops any candidate equal to the
    /// definition's own id. For example, "Multiple Choice" resolves to "multiple-choice" and ends
    /// with no legacy ids, while "Form Insertion" keeps "fill-in-the-gap" and is therefore flagged
    /// IsLegacy.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> LegacyIdMap = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["Short Answer Questions"] = new[] { "questions-to-text" },
        ["Claim Check Against Source"] = new[] { "comp-claim-check-against-source" },
        ["Question Cards"] = new[] { "comp-question-cards" },
        ["Summary Task"] = new[] { "comp-summary-task" },
        ["Open Questions"] = new[] { "questions-to-text" },
        ["Gap Fill / Cloze"] = new[] { "fill-in-the-gap" },
        ["True / False / Not in Text"] = new[] { "text-comprehension", "listening-comprehension" },
        ["Multiple Choice"] = new[] { "multiple-choice" },
        ["Multiple-Choice Test"] = new[] { "multiple-choice-test-plain-v0" },
        ["Sequence / Put in Order"] = new[] { "listening-comprehension" },
        ["Note-taking Table"] = new[] { "listening-comprehension" },
        ["Who Says What?"] = new[] { "listening-comprehension" },
        ["Form Insertion"] = new[] { "fill-in-the-gap" },
        ["Text Type Task"] = new[] { "create-text" },
        ["Model Solution"] = new[] { "create-solution" },
        ["Board Note"] = new[] { "board-note" },
        ["Image Prompt"] = new[] { "image-prompt" },
        ["Crossword"] = new[] { "crossword-maker" },
    };

    /// <summary>
    /// Short names that bypass the initial-letter rule in ResolveShortName.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ShortNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Multiple Choice"] = "MC",
        ["Multiple-Choice Test"] = "MCT",
        ["True / False / Not in Text"] = "TF",
        ["Gap Fill / Cloze"] = "Cloze",
        ["Who Says What?"] = "WSW",
        ["Note-taking Table"] = "Notes",
        ["Text Comprehension"] = "TC",
        ["Listening from Transcript"] = "LC"
    };

    /// <summary>
    /// All three fields depend on each other, so they are assigned in this fixed order.
    /// </summary>
    public MaterialsStudioWizardRegistry()
    {
        // Builds and sorts the full catalog once; everything later reads this list.
        _definitions = BuildCatalog();
        // Derives aliases from the finished catalog, so ids renamed by AddDefinition's duplicate
        // suffixing are what the alias builder sees.
        _aliases = MaterialCapabilityAliasRegistry.Build(_definitions);
        // ToDictionary throws on duplicate keys, so two aliases with the same LegacyId, compared
        // without case, would make construction fail.
        _aliasLookup = _aliases.ToDictionary(alias => alias.LegacyId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the stored list itself rather than a copy, so every entry is included regardless of
    /// visibility, status or maturity.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetAll() => _definitions;

    /// <summary>
    /// Visible entries whose Maturity is neither Planned nor Disabled. "Describe Image" and
    /// "Transcribe Text from Image" are forced to Disabled in BuildCatalog, so they are dropped
    /// here even though GetVisible may still list them.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetRuntimeCapabilities()
        => _definitions
            .Where(definition => definition.IsVisibleInMaterialsStudio)
            .Where(definition => definition.Maturity is not MaterialMaturity.Planned and not MaterialMaturity.Disabled)
            .OrderBy(definition => definition.SortOrder)
            .ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Keeps only entries whose CapabilityKind is RoadmapItem. This method never sets that kind
    /// itself; it is read as the definitions hold it after BuildCatalog.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetRoadmapTaxonomy()
        => _definitions
            .Where(definition => definition.CapabilityKind == MaterialCapabilityKind.RoadmapItem)
            .OrderBy(definition => definition.SortOrder)
            .ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Keeps only entries whose CapabilityKind is CompatibilityRoute, in the same shared ordering.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetCompatibilityCapabilities()
        => _definitions
            .Where(definition => definition.CapabilityKind == MaterialCapabilityKind.CompatibilityRoute)
            .OrderBy(definition => definition.SortOrder)
            .ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Delegates to MaterialWizardCompatibilityProjection with this registry, so the projection is
    /// requested again on every call, including each TryResolveRoute.
    /// </summary>
    public IReadOnlyList<MaterialWizardDefinition> GetLegacyWizardProjection()
        => MaterialWizardCompatibilityProjection.GetDefinitions(this);

    /// <summary>
    /// Returns the alias list built in the constructor.
    /// </summary>
    public IReadOnlyList<MaterialIdAlias> GetAliases() => _aliases;

    /// <summary>
    /// Resolves a canonical id first and falls back to a legacy alias, reporting which path
    /// succeeded.
    /// </summary>
    public bool TryResolve(MaterialTypeId id, out MaterialCapabilityResolution resolution)
    {
        // Linear, case-insensitive scan over the catalog ids. A canonical id always wins over an
        // alias with the same text.
        var definition = _definitions.FirstOrDefault(item => string.Equals(item.Id, id.Value, StringComparison.OrdinalIgnoreCase));
        // This stays false unless the alias lookup actually leads to a catalog entry.
        var usedCapabilityAlias = false;
        // The alias table is consulted only when no definition has this exact id.
        if (definition is null && _aliasLookup.TryGetValue(id.Value, out var alias))
        {
            // An alias only points at a canonical id, so that id is looked up again in the
            // catalog. If it is not present, definition stays null and the method fails.
            definition = _definitions.FirstOrDefault(item => string.Equals(item.Id, alias.CanonicalId.Value, StringComparison.OrdinalIgnoreCase));
            // Only a successful second lookup marks the result as alias-based.
            usedCapabilityAlias = definition is not null;
        }

        // Both the direct and the alias lookup failed.
        if (definition is null)
        {
            // The out value is null on failure; callers must check the return value before reading
            // it.
            resolution = null!;
            return false;
        }

        // The last argument records the path taken. For example, a legacy id found only in
        // _aliasLookup yields "CentralAliasRegistry", and a direct match yields "CanonicalId".
        resolution = new MaterialCapabilityResolution(
            id,
            definition,
            usedCapabilityAlias,
            usedCapabilityAlias ? "CentralAliasRegistry" : "CanonicalId");
        return true;
    }

    /// <summary>
    /// Looks up route ids in the legacy projection, not in the catalog, so a route id resolves only
    /// if the projection contains it.
    /// </summary>
    public bool TryResolveRoute(MaterialRouteId id, out MaterialWizardDefinition wizard)
    {
        // Case-insensitive first match over a freshly requested projection.
        wizard = GetLegacyWizardProjection()
            .FirstOrDefault(x => string.Equals(x.Id, id.Value, StringComparison.OrdinalIgnoreCase));
        // When nothing matches, wizard is null and the method returns false.
        return wizard is not null;
    }

    /// <summary>
    /// Unlike GetRuntimeCapabilities, this ignores Maturity and filters on the visibility flag
    /// only.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetVisible()
        => _definitions
            .Where(definition => definition.IsVisibleInMaterialsStudio)
            .OrderBy(definition => definition.SortOrder)
            .ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Wraps the string in a MaterialTypeId and uses TryResolve, so legacy alias ids also find
    /// their canonical definition.
    /// </summary>
    public MaterialsStudioWizardDefinition? FindById(string id)
    {
        // The method returns null both when the string is not a valid MaterialTypeId and when
        // nothing resolves.
        if (!MaterialTypeId.TryCreate(id, out var typeId) || !TryResolve(typeId, out var resolution))
        {
            return null;
        }

        // Returns the canonical definition, whose Id may differ from the requested string when an
        // alias was used.
        return resolution.Definition;
    }

    /// <summary>
    /// Exact enum membership, so a transform entry with the extra TransformAndAdapt category is
    /// found under both of its categories.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetByCategory(DidacticCategory category)
        => Filter(definition => definition.DidacticCategories.Contains(category));

    /// <summary>
    /// Matches on the ToolType that CreateDefinition fixed, whether from metadata or from
    /// ResolveToolType.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetByToolType(MaterialsStudioToolType toolType)
        => Filter(definition => definition.ToolType == toolType);

    /// <summary>
    /// Compares against the Status held after BuildCatalog, including the forced Planned status of
    /// the two image tools.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetByStatus(WizardImplementationStatus status)
        => Filter(definition => definition.Status == status);

    /// <summary>
    /// Exact membership in the entry's MaterialInputs list.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetByMaterialInput(MaterialInputType materialInput)
        => Filter(definition => definition.MaterialInputs.Contains(materialInput));

    /// <summary>
    /// Exact membership in the entry's CompetenceGoals list.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetByCompetenceGoal(CompetenceGoal competenceGoal)
        => Filter(definition => definition.CompetenceGoals.Contains(competenceGoal));

    /// <summary>
    /// Substring match after normalization on both sides. For example, "Listening" matches the
    /// sub-goal "selective listening".
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetByCompetenceSubGoal(string competenceSubGoal)
    {
        // Normalizes the query the same way each stored sub-goal is normalized, so case and
        // accents do not matter.
        var normalized = NormalizeForSearch(competenceSubGoal);
        // An empty or whitespace query returns an empty list instead of matching every entry.
        return string.IsNullOrWhiteSpace(normalized)
            ? Array.Empty<MaterialsStudioWizardDefinition>()
            : Filter(definition => definition.CompetenceSubGoals.Any(value => NormalizeForSearch(value).Contains(normalized, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Same normalized substring rule as the sub-goal query, applied to SubjectProfiles.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> GetBySubjectProfile(string subjectProfile)
    {
        // A null or blank profile normalizes to an empty string.
        var normalized = NormalizeForSearch(subjectProfile);
        // "hist" matches "History" and also the profile "History / Politics / Religion / Ethics",
        // whose slashes normalize to spaces.
        return string.IsNullOrWhiteSpace(normalized)
            ? Array.Empty<MaterialsStudioWizardDefinition>()
            : Filter(definition => definition.SubjectProfiles.Any(value => NormalizeForSearch(value).Contains(normalized, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Free-text search over every definition, including hidden and planned ones, because it
    /// filters _definitions directly.
    /// </summary>
    public IReadOnlyList<MaterialsStudioWizardDefinition> Search(string? query)
    {
        // Query normalization: lowercase, accent marks removed, "ß" as "ss", and arrows and
        // slashes as spaces.
        var normalized = NormalizeForSearch(query);
        // Prevents a blank query from matching every entry through an empty-substring match.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // An empty array tells the caller that the query had no content.
            return Array.Empty<MaterialsStudioWizardDefinition>();
        }

        // The query must occur as one contiguous substring of the joined search text. For example,
        // "gap fill" matches, but "fill gap" does not unless some field contains those words in
        // that order.
        return Filter(definition => BuildSearchText(definition).Contains(normalized, StringComparison.Ordinal));
    }

    /// <summary>
    /// Shared helper for the filter methods, giving them one ordering: SortOrder, then Name without
    /// case.
    /// </summary>
    private IReadOnlyList<MaterialsStudioWizardDefinition> Filter(
        Func<MaterialsStudioWizardDefinition, bool> predicate)
    {
        // Materializes the result so callers get a snapshot list, not a deferred query over the
        // catalog.
        return _definitions
            .Where(predicate)
            .OrderBy(definition => definition.SortOrder)
            .ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Assembles the catalog in a fixed sequence: category lists, subject families, compatibility
    /// entries, backing entries, then catalog-wide policies. The running counter gives each
    /// addition the next SortOrder, so the order of these steps is the display order.
    /// </summary>
    private static IReadOnlyList<MaterialsStudioWizardDefinition> BuildCatalog()
    {
        // Filled in insertion order; AddDefinition is the only place entries are appended.
        var definitions = new List<MaterialsStudioWizardDefinition>();
        // Records every id already taken, compared without case. AddDefinition relies on it to
        // keep ids unique.
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Incremented before each use, so the first added entry gets SortOrder 1. It is passed by
        // ref to later steps so numbering continues across all phases.
        var sortOrder = 0;

        // Local function that captures definitions, usedIds and sortOrder, so each call continues
        // the same id set and numbering.
        void AddMany(
            DidacticCategory category,
            string idPrefix,
            IEnumerable<string> names,
            string descriptionSuffix,
            IReadOnlyList<MaterialInputType> defaultInputs,
            IReadOnlyList<MaterialOutputType> defaultOutputs,
            IReadOnlyList<CompetenceGoal> defaultCompetences,
            IReadOnlyList<string> defaultSubjectProfiles,
            IReadOnlyList<LessonPhase> defaultLessonPhases,
            IReadOnlyList<SocialForm> defaultSocialForms,
            string[] categoryKeywords)
        {
            // Names are added in list order, so list position fixes SortOrder within a category.
            foreach (var displayName in names)
            {
                // Every name receives the same category defaults, which CreateDefinition may
                // replace per name or through third-wave metadata.
                var definition = CreateDefinition(
                    displayName,
                    category,
                    idPrefix,
                    descriptionSuffix,
                    defaultInputs,
                    defaultOutputs,
                    defaultCompetences,
                    defaultSubjectProfiles,
                    defaultLessonPhases,
                    defaultSocialForms,
                    categoryKeywords);

                // Pre-increment makes the SortOrder values strictly increasing; "Multiple Choice",
                // the first comprehension name, gets 1.
                AddDefinition(definitions, usedIds, ++sortOrder, definition);
            }
        }

        // Comprehension list. "Claim Check Against Source", "Summary Task" and the other names in
        // LiveWizardRouteMap open live wizards; names without a route stay metadata-only.
        AddMany(
            DidacticCategory.ComprehensionAndEvaluation,
            "comp",
            new[]
            {
                "Multiple Choice", "Multiple-Choice Test", "True / False / Not in Text", "Open Questions",
                "Short Answer Questions", "Global Understanding Questions", "Detailed Understanding Questions",
                "Evidence Finder", "Claim Check Against Source", "Question Cards", "Heading / Title Matching",
                "Section / Paragraph Matching", "Keyword Finder", "Summary Task", "Five-Sentence Summary",
                "One-Sentence Summary", "Who Says What?", "Speaker / Character Matching", "Person -> Action Matching",
                "Sequence / Put in Order", "Note-taking Table", "Information Completion", "Cause -> Effect Matching",
                "Problem -> Solution Matching", "Fact vs. Opinion", "Text Evidence Table", "Main Idea + Details"
            },
            "Create a focused source-based comprehension or evaluation task with predictable student items and answer support.",
            new[] { MaterialInputType.Text, MaterialInputType.Transcript, MaterialInputType.Dialogue, MaterialInputType.FactualText, MaterialInputType.LiteraryText },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.TeacherNotes, MaterialOutputType.DidacticRemarks },
            new[] { CompetenceGoal.ReceptionAndComprehension, CompetenceGoal.JudgmentAndEvaluation },
            new[] { "General", "Languages", "History", "Politics", "Ethics", "Science" },
            new[] { LessonPhase.Development, LessonPhase.Practice, LessonPhase.Diagnosis },
            new[] { SocialForm.IndividualWork, SocialForm.PairWork, SocialForm.Homework },
            new[] { "comprehension", "source work", "reading", "listening" });

        // Practice list. Gap Fill, Form Insertion and Matching reach live wizards through
        // LiveWizardRouteMap.
        AddMany(
            DidacticCategory.PracticeAndReinforcement,
            "practice",
            new[]
            {
                "Gap Fill / Cloze", "Gap Fill with Word Bank", "Gap Fill without Word Bank", "Form Insertion",
                "Conjugation Drill", "Declension Drill", "Sentence Transformation", "Sentence Parts Ordering",
                "Word Order Practice", "Matching", "Error Hunt", "Correct and Explain", "Rule Discovery",
                "Rule Application", "Vocabulary List", "Vocabulary Cards", "Synonyms / Antonyms", "Word Families",
                "Prefix / Suffix / Stem Analysis", "Collocations", "Pronunciation / Stress Marking",
                "Dictation Preparation", "Spelling Rule Practice", "Flashcard Set", "Quick Review Quiz"
            },
            "Create a compact practice block for repetition, accuracy, vocabulary, grammar, or concept reinforcement.",
            new[] { MaterialInputType.Text, MaterialInputType.TopicOnly, MaterialInputType.ExistingMaterial },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.Focus, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.ProceduresAndMethods, CompetenceGoal.ApplicationAndTransfer },
            new[] { "General", "Languages", "German", "Mathematics" },
            new[] { LessonPhase.Practice, LessonPhase.Consolidation, LessonPhase.Homework },
            new[] { SocialForm.IndividualWork, SocialForm.PairWork, SocialForm.Homework, SocialForm.SelfCheck },
            new[] { "practice", "reinforcement", "grammar", "vocabulary" });

        // Writing list. "Text Revision Task" is in TransformToolNames, so it becomes a
        // TransformTool with the extra TransformAndAdapt category.
        AddMany(
            DidacticCategory.WritingAndProduction,
            "writing",
            new[]
            {
                "Writing Prompt", "Text Type Task", "Summary Writing", "Retelling", "Continuation Writing",
                "Perspective Shift", "Diary Entry", "Inner Monologue", "Characterization", "Dialogue Writing",
                "Description Task", "Argumentative Writing", "Opinion / Comment", "Speech Writing", "Report Writing",
                "News Item", "Email / Letter", "Formal Letter", "Business Letter", "Review", "Creative Story",
                "Poem / Song Task", "Text Revision Task", "Writing Plan / Outline", "Paragraph Builder"
            },
            "Create a writing or production task with a defined text product, planning support, and optional criteria.",
            new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.ExistingMaterial, MaterialInputType.LiteraryText },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.ModelAnswer, MaterialOutputType.Rubric, MaterialOutputType.Scaffold, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.ProductionAndDesign, CompetenceGoal.CommunicationAndDiscourse },
            new[] { "General", "Languages", "German", "Language Arts" },
            new[] { LessonPhase.Application, LessonPhase.Transfer, LessonPhase.Homework },
            new[] { SocialForm.IndividualWork, SocialForm.PeerFeedback, SocialForm.Homework },
            new[] { "writing", "production", "text type" });

        // Speaking list. No name here has a route, explicit id or status entry, so each becomes a
        // Planned, metadata-only entry with a "speaking-" id.
        AddMany(
            DidacticCategory.SpeakingAndInteraction,
            "speaking",
            new[]
            {
                "Speaking Prompt", "Conversation Builder", "Partner Interview", "Role Cards", "Role Play",
                "Dialogue Cards", "Hot Seat", "Character Interview", "Class Discussion", "Debate",
                "Pro / Contra Discussion", "Dilemma Discussion", "Socratic Question Chain",
                "Teacher-Student Conversation Plan", "Presentation Task", "Elevator Pitch", "Oral Retelling",
                "Speaking Phrases", "Peer Feedback for Speaking", "Discussion Sentence Starters"
            },
            "Create a speaking, interaction, or classroom discourse task with clear roles and language support.",
            new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.Dialogue, MaterialInputType.ExistingMaterial },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.Scaffold, MaterialOutputType.HelpCard, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.CommunicationAndDiscourse, CompetenceGoal.ProductionAndDesign },
            new[] { "General", "Languages", "Politics", "Ethics" },
            new[] { LessonPhase.Activation, LessonPhase.Application, LessonPhase.Transfer },
            new[] { SocialForm.PairWork, SocialForm.GroupWork, SocialForm.Plenary, SocialForm.RolePlay, SocialForm.Debate },
            new[] { "speaking", "interaction", "discussion" });

        // Analysis list. Five names here have third-wave metadata, which only applies because this
        // category is AnalysisAndInterpretation.
        AddMany(
            DidacticCategory.AnalysisAndInterpretation,
            "analysis",
            new[]
            {
                "Analysis Questions", "Interpretation Questions", "Comparison Task", "Source Profile",
                "Source Criticism", "Author / Context / Audience", "Perspective Analysis", "Cause-Effect Chain",
                "Timeline", "Comparison Table", "Thesis-Evidence-Explanation", "Category Table", "Diagram Analysis",
                "Image Description", "Image Analysis", "Cartoon Analysis", "Media Analysis", "Advertisement Analysis",
                "Argument Analysis", "Fallacy Finder", "Judgment Task", "Moral / Ethical Dilemma", "Model Critique",
                "Historical Analogy Check", "Fact / Assumption / Evaluation", "Evidence-Based Interpretation"
            },
            "Create an analysis or interpretation task with evidence, categories, and reasoning structure.",
            new[] { MaterialInputType.Text, MaterialInputType.Image, MaterialInputType.Diagram, MaterialInputType.HistoricalSource, MaterialInputType.LiteraryText, MaterialInputType.Data },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.ExpectedAnswer, MaterialOutputType.ExpectationHorizon, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.JudgmentAndEvaluation },
            new[] { "General", "German", "Language Arts", "History", "Politics", "Religion", "Ethics", "Science" },
            new[] { LessonPhase.Development, LessonPhase.Deepening, LessonPhase.Transfer },
            new[] { SocialForm.IndividualWork, SocialForm.PairWork, SocialForm.GroupWork },
            new[] { "analysis", "interpretation", "evidence", "source" });

        // Explanation list. "Board Note" keeps its explicit id and live route, while
        // "Explanation", "Notebook Entry" and "Board Plan" use third-wave metadata.
        AddMany(
            DidacticCategory.ExplanationAndConsolidation,
            "explain",
            new[]
            {
                "Explanation", "Simple Explanation", "Step-by-Step Explanation", "Why-and-Because Explanation",
                "Example / Counterexample", "Definition", "Rule Box", "Info Box", "Notebook Entry", "Board Note",
                "Board Plan", "Mind Map", "Concept Map", "Mini Glossary", "Learning Card", "Mnemonic",
                "Misconception Warning", "Worked Example", "Faded Worked Example", "Concept Cartoon"
            },
            "Create a concise explanation, consolidation note, or learning aid for a focused concept.",
            new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.ExistingMaterial, MaterialInputType.Data },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.TeacherNotes, MaterialOutputType.DidacticRemarks, MaterialOutputType.Focus, MaterialOutputType.Scaffold },
            new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.ReflectionAndLearningToLearn },
            new[] { "General", "Languages", "Mathematics", "Science", "History" },
            new[] { LessonPhase.PreTeaching, LessonPhase.Consolidation, LessonPhase.Reflection },
            new[] { SocialForm.IndividualWork, SocialForm.Plenary, SocialForm.Homework },
            new[] { "explanation", "consolidation", "summary" });

        // Support list. "Graduated Hints" and "Three-Level Version" use metadata, so they get only
        // this category, unlike other transform names such as "Simplify Task", which also get
        // TransformAndAdapt.
        AddMany(
            DidacticCategory.DifferentiationAndSupport,
            "support",
            new[]
            {
                "Simplify Task", "Make Task Harder", "Three-Level Version", "Support Version", "Standard Version",
                "Expert Version", "LRS Version", "DaZ / DaF Version", "Word Bank", "Sentence Starters",
                "Hint Cards", "Graduated Hints", "Operator Help", "Checklist", "Partial Solution",
                "Model Answer with Gaps", "Reduced Text Version", "Language-Sensitive Rewrite",
                "Scaffolded Reading Version", "Challenge Extension"
            },
            "Create or adapt support material for differentiation, scaffolding, accessibility, or challenge.",
            new[] { MaterialInputType.ExistingMaterial, MaterialInputType.Text, MaterialInputType.TopicOnly },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.Scaffold, MaterialOutputType.HelpCard, MaterialOutputType.ModelAnswer, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.ReflectionAndLearningToLearn, CompetenceGoal.ApplicationAndTransfer },
            new[] { "General", "Languages", "Inclusion", "DaZ", "DaF" },
            new[] { LessonPhase.PreTeaching, LessonPhase.Practice, LessonPhase.Homework },
            new[] { SocialForm.IndividualWork, SocialForm.PairWork, SocialForm.Homework, SocialForm.SelfCheck },
            new[] { "differentiation", "support", "scaffold" });

        // Assessment list. Every name here gets the diagnosis-style assessment uses from
        // ResolveAssessmentUse.
        AddMany(
            DidacticCategory.AssessmentFeedbackAndEvaluationBlocks,
            "assess",
            new[]
            {
                "Mini-Test", "Quiz", "Learning Goal Check", "Exit Ticket", "Entry Diagnostic", "Self-Assessment Sheet",
                "Peer Feedback Sheet", "Model Solution", "Expected Answer", "Expectation Horizon", "Point Distribution",
                "Rubric", "Criteria Grid", "Error Analysis", "Correction Task", "Feedback Comment", "Improvement Task",
                "A/B Version", "Retake Version", "Practice from Mistakes"
            },
            "Create a bounded assessment, feedback, correction, or expectation block without adding grading automation.",
            new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.ExistingMaterial, MaterialInputType.StudentWork },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.ExpectedAnswer, MaterialOutputType.ExpectationHorizon, MaterialOutputType.Rubric, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.JudgmentAndEvaluation, CompetenceGoal.ReflectionAndLearningToLearn },
            new[] { "General", "Assessment", "Evaluation" },
            new[] { LessonPhase.Diagnosis, LessonPhase.Reflection, LessonPhase.Consolidation },
            new[] { SocialForm.IndividualWork, SocialForm.PeerFeedback, SocialForm.SelfCheck },
            new[] { "assessment", "feedback", "evaluation" });

        // Creative list. Only "Crossword" has an explicit id, status and live route.
        AddMany(
            DidacticCategory.CreativeGameAndMotivation,
            "creative",
            new[]
            {
                "Learning Game", "Bingo", "Memory", "Domino", "Taboo Cards", "Who Am I?", "Jeopardy", "Dice Game",
                "Puzzle", "Crossword", "Word Search", "Mystery Task", "Escape Room Station", "Detective Case",
                "Comic Task", "Storyboard", "Meme Task", "Poster Task", "Card Set", "Creative Variant"
            },
            "Create a playful or creative classroom material with clear rules, content constraints, and teacher notes.",
            new[] { MaterialInputType.TopicOnly, MaterialInputType.Text, MaterialInputType.ExistingMaterial },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.TeacherNotes, MaterialOutputType.RawPreparationMaterial },
            new[] { CompetenceGoal.ApplicationAndTransfer, CompetenceGoal.ProductionAndDesign },
            new[] { "General", "Languages", "Motivation" },
            new[] { LessonPhase.Activation, LessonPhase.Practice, LessonPhase.Application },
            new[] { SocialForm.PairWork, SocialForm.GroupWork, SocialForm.Stations },
            new[] { "game", "creative", "motivation" });

        // Media list. Technical tool names get TechnicalTool classification here. "Timeline" in
        // this list has no metadata and becomes "media-timeline", distinct from the analysis
        // "timeline".
        AddMany(
            DidacticCategory.MediaVisualizationAndTechnicalPreparation,
            "media",
            new[]
            {
                "Image Prompt", "Instructional Image Idea", "Image Labeling Task", "Speech Bubble Task",
                "Infographic", "Diagram", "Flowchart", "Timeline", "Comparison Matrix", "Concept Map",
                "Presentation Outline", "Slide Plan", "Podcast Script", "Video Observation Task", "Describe Image",
                "Transcribe Text from Image", "Transcript Cleaner", "Audio / Video Transcription",
                "OCR / Text Recognition", "Text-to-Speech", "Privacy Pass / Anonymization", "Material Quality Check"
            },
            "Create visual, media, or technical preparation material, with technical items registered as tools rather than AI workflows.",
            new[] { MaterialInputType.TopicOnly, MaterialInputType.Image, MaterialInputType.Diagram, MaterialInputType.Data, MaterialInputType.ExistingMaterial },
            new[] { MaterialOutputType.StudentTask, MaterialOutputType.TechnicalArtifact, MaterialOutputType.RawPreparationMaterial, MaterialOutputType.TeacherNotes },
            new[] { CompetenceGoal.MediaDataAndAICompetence, CompetenceGoal.ProductionAndDesign },
            new[] { "General", "Media", "Technical preparation" },
            new[] { LessonPhase.PreTeaching, LessonPhase.Development, LessonPhase.Application },
            new[] { SocialForm.IndividualWork, SocialForm.GroupWork, SocialForm.Presentation },
            new[] { "media", "visualization", "technical" });

        // Subject families come after all category lists so their SortOrder values follow them.
        // Ref passing keeps the counter shared.
        AddSubjectSpecificFamilies(definitions, usedIds, ref sortOrder);
        // Compatibility entries follow the families in order.
        AddLegacyCompatibilityEntries(definitions, usedIds, ref sortOrder);
        // Backing definitions supplied by another class are appended last and go through the same
        // id deduplication.
        foreach (var backingDefinition in MaterialCapabilityBackingDefinitions.Create())
        {
            // Backing entries get fresh SortOrder values; any SortOrder they carried is
            // overwritten by AddDefinition.
            AddDefinition(definitions, usedIds, ++sortOrder, backingDefinition);
        }

        // Catalog-wide pass that runs only after all entries exist.
        foreach (var definition in definitions)
        {
            // Derives CapabilityLevel from the status each entry has at this point.
            definition.CapabilityLevel = ProductCapabilityPolicy.FromWizardStatus(definition.Status);
            // Runs before the image-tool override below, so the override's values are the ones
            // that remain.
            MaterialCapabilityMetadataPolicy.Apply(definition);

            // Matches by final id, so these two tools are switched off whichever category list
            // produced them.
            if (definition.Id is "describe-image" or "transcribe-text-from-image")
            {
                // Overrides status, maturity, level, open behaviour and hint together, which
                // removes the entries from GetRuntimeCapabilities and shows the placeholder hint.
                // IsVisibleInMaterialsStudio is not changed here.
                definition.IsLaunchable = false;
                definition.Maturity = MaterialMaturity.Disabled;
                definition.Status = WizardImplementationStatus.Planned;
                definition.CapabilityLevel = ProductCapabilityLevel.Planned;
                definition.OpenBehavior = WizardOpenBehavior.TechnicalPlaceholder;
                definition.OpenHint = "Coming soon: requires the vision/import pipeline.";
            }
        }

        // Sorting by SortOrder makes the stored list follow insertion order. The Name tiebreak
        // only matters if two entries share a SortOrder.
        return definitions.OrderBy(definition => definition.SortOrder).ThenBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds one category-list entry. Third-wave metadata, when it applies, replaces most derived
    /// values; the rest come from name-based Resolve* helpers. SortOrder is left at 0 here and set
    /// by AddDefinition.
    /// </summary>
    private static MaterialsStudioWizardDefinition CreateDefinition(
        string name,
        DidacticCategory category,
        string idPrefix,
        string descriptionSuffix,
        IReadOnlyList<MaterialInputType> defaultInputs,
        IReadOnlyList<MaterialOutputType> defaultOutputs,
        IReadOnlyList<CompetenceGoal> defaultCompetences,
        IReadOnlyList<string> defaultSubjectProfiles,
        IReadOnlyList<LessonPhase> defaultLessonPhases,
        IReadOnlyList<SocialForm> defaultSocialForms,
        IReadOnlyList<string> categoryKeywords)
    {
        // Returns null unless both the name and the category match a third-wave entry.
        var metadata = ResolveThirdWaveMetadata(name, category);
        // Status must be known before OpenBehavior is resolved, because the default open behaviour
        // depends on it.
        var status = metadata is not null ? WizardImplementationStatus.Prototype : ResolveStatus(name);
        // Tool type must come before outputs, categories, requirements and guards, which all
        // branch on it.
        var toolType = metadata?.ToolType ?? ResolveToolType(name, category);
        // Id must come before legacy ids, which drop any candidate equal to this id.
        var id = metadata?.Id ?? ResolveId(name, idPrefix);
        var detailTaskTypes = metadata?.DetailTaskTypes ?? ResolveDetailTaskTypes(name);
        var materialInputs = metadata?.MaterialInputs ?? ResolveInputs(name, category, defaultInputs);
        var outputTypes = metadata?.OutputTypes ?? ResolveOutputs(name, toolType, defaultOutputs);
        var competenceGoals = metadata?.CompetenceGoals ?? ResolveCompetences(name, category, defaultCompetences);
        // Metadata legacy ids are taken as written and are not filtered against the id.
        var legacyIds = metadata?.LegacyIds ?? ResolveLegacyIds(name, id);
        // Third-wave routes are chosen by skeleton id; all other routes are chosen by display
        // name.
        var liveRoute = metadata is null ? ResolveLiveWizardRoute(name) : ResolveThirdWaveLiveWizardRoute(metadata);

        // Values not set through metadata are derived from the name and the category defaults.
        return new MaterialsStudioWizardDefinition
        {
            Id = id,
            Name = name,
            ShortName = ResolveShortName(name),
            Description = metadata?.Description ?? ResolveDescription(name, descriptionSuffix),
            ToolType = toolType,
            DidacticCategories = metadata is not null ? new[] { category } : ResolveCategories(category, toolType),
            TaskType = metadata?.CanonicalTaskType ?? NormalizeTaskType(name),
            DetailTaskTypes = detailTaskTypes,
            CompetenceGoals = competenceGoals,
            CompetenceSubGoals = ResolveCompetenceSubGoals(name, category),
            SubjectProfiles = ResolveSubjectProfiles(name, category, defaultSubjectProfiles),
            MaterialInputs = materialInputs,
            OutputTypes = outputTypes,
            SocialForms = defaultSocialForms,
            LessonPhases = defaultLessonPhases,
            CognitiveLevels = ResolveCognitiveLevels(category),
            DifficultyControls = ResolveDifficultyControls(name, category),
            AssessmentUse = ResolveAssessmentUse(name, category),
            DifferentiationUse = ResolveDifferentiationUse(name, category),
            TechnicalRequirements = ResolveTechnicalRequirements(name, toolType),
            QualityGuards = metadata?.QualityGuards ?? ResolveQualityGuards(name, toolType),
            Keywords = metadata?.Keywords ?? ResolveKeywords(name, categoryKeywords),
            LegacyIds = legacyIds,
            SourceRegistryMicroWizardId = metadata?.Id,
            IntendedSkeletonId = metadata?.IntendedSkeletonId ?? ResolveExplicitIntendedSkeletonId(name),
            OutputExpectationsSummary = metadata?.OutputExpectationsSummary ?? ResolveOutputExpectationsSummary(name),
            DefaultItemCountSemantics = metadata?.DefaultItemCountSemantics ?? ResolveDefaultItemCountSemantics(name),
            LiveWizardId = liveRoute?.LiveWizardId,
            LiveWizardTaskTypeOverride = liveRoute?.TaskTypeOverride,
            LiveWizardSubtypeOverride = liveRoute?.SubtypeOverride,
            OpenBehavior = metadata is not null
                ? liveRoute?.OpenBehavior ?? WizardOpenBehavior.MetadataOnly
                : liveRoute?.OpenBehavior ?? ResolveDefaultOpenBehavior(status, toolType),
            OpenHint = liveRoute?.Hint ?? metadata?.OpenHint,
            Status = status,
            IsVisibleInMaterialsStudio = status != WizardImplementationStatus.Hidden,
            IsRecommendedForFirstWave = FirstWaveNames.Contains(name),
            IsLegacy = legacyIds.Count > 0 || LegacyBroadWizardNames.Contains(name),
            SortOrder = 0
        };
    }

    /// <summary>
    /// Adds four fixed subject families, all with the SubjectSpecific category, continuing the
    /// shared SortOrder counter.
    /// </summary>
    private static void AddSubjectSpecificFamilies(
        ICollection<MaterialsStudioWizardDefinition> definitions,
        HashSet<string> usedIds,
        ref int sortOrder)
    {
        // Language family. It also creates "Text Comprehension" and "Listening from Transcript",
        // which AddSubjectFamily gives special ids, legacy status and live routes.
        AddSubjectFamily(
            definitions,
            usedIds,
            ref sortOrder,
            "subject-language",
            "Languages",
            new[]
            {
                "Text Comprehension", "Listening from Transcript", "Target-Language Glossary", "Grammar in Context",
                "Focused Translation Drill", "Model Text -> Retelling", "Memory Retelling",
                "Conversation from Model Text", "Speaking Phrases Builder", "Idiom / Proverb Task",
                "Text Type Trainer", "Literary Analysis", "Characterization", "Scene Analysis", "Poem Analysis",
                "Song Analysis", "Film Analysis", "Pronunciation Task", "Dialogue Completion",
                "Beginner Reading Package"
            });
        // Humanities family. "Timeline" and "Cause-Effect Chain" here become
        // "subject-humanities-…" entries without third-wave metadata.
        AddSubjectFamily(
            definitions,
            usedIds,
            ref sortOrder,
            "subject-humanities",
            "History / Politics / Religion / Ethics",
            new[]
            {
                "Source Analysis", "Perspective Comparison", "Historical Context", "Timeline",
                "Cause-Effect Chain", "Continuity and Change", "Historical Significance", "Factual Judgment",
                "Value Judgment", "Dilemma Discussion", "Case Analysis", "Concept Analysis", "Role Debate",
                "Political Position Comparison", "Ethical Model Application", "Historical Analogy Check",
                "Memory Culture Task", "Cartoon Analysis", "Constitution / Law Analysis", "Controversy Map"
            });
        // Mathematics family. Names with arrows slug to plain words, for example "Diagram ->
        // Formula" becomes "subject-math-diagram-formula".
        AddSubjectFamily(
            definitions,
            usedIds,
            ref sortOrder,
            "subject-math",
            "Mathematics",
            new[]
            {
                "Word Problem -> Variable -> Equation", "Let x = Trainer", "Term Structure Marking",
                "Equation Solving", "Step Justification", "Error in Calculation", "Worked Example with Gaps",
                "Faded Worked Example", "Formula Application", "Symbol Language <-> Everyday Language",
                "Expression vs. Value", "Bracket Error Diagnosis", "Sign Error Diagnosis",
                "Factoring Strategy", "Proof Step Completion", "Two-Column Proof", "Geometry Construction Steps",
                "Diagram -> Formula", "Modeling Task", "Number Range / Operation Family Explanation"
            });
        // Science family. Its profile "Natural Sciences" triggers the "Sciences" branches in the
        // competence and input helpers.
        AddSubjectFamily(
            definitions,
            usedIds,
            ref sortOrder,
            "subject-science",
            "Natural Sciences",
            new[]
            {
                "Phenomenon Explanation", "Hypothesis Task", "Experiment Plan", "Experiment Protocol",
                "Observation vs. Explanation", "Measurement Table", "Diagram from Data", "Error Sources",
                "Model Explanation", "Lab Safety Check", "Structure -> Function", "Process Diagram",
                "Energy Flow", "Device Explanation", "Everyday Phenomenon -> Law", "Concept Cartoon",
                "Classification Key", "Microscope Drawing Task", "Health Claim Check",
                "Application / Technical Use"
            });
    }

    /// <summary>
    /// Builds subject-family entries directly instead of through CreateDefinition. They ignore the
    /// static name tables except ShortNames, and they are always visible.
    /// </summary>
    private static void AddSubjectFamily(
        ICollection<MaterialsStudioWizardDefinition> definitions,
        HashSet<string> usedIds,
        ref int sortOrder,
        string idPrefix,
        string subjectProfile,
        IEnumerable<string> names)
    {
        // Names are processed in list order, so list position fixes SortOrder.
        foreach (var name in names)
        {
            // Only the two broad comprehension names become Legacy; every other family name is
            // Planned.
            var status = name is "Text Comprehension" or "Listening from Transcript"
                ? WizardImplementationStatus.Legacy
                : WizardImplementationStatus.Planned;
            // The two broad names get fixed ids; all others get prefix plus slug, for example
            // "subject-language-grammar-in-context".
            var id = name switch
            {
                "Text Comprehension" => "text-comprehension",
                "Listening from Transcript" => "listening-comprehension",
                _ => idPrefix + "-" + Slugify(name)
            };

            // SortOrder is pre-incremented in the initializer, and AddDefinition then writes the
            // same value again.
            var definition = new MaterialsStudioWizardDefinition
            {
                Id = id,
                Name = name,
                ShortName = ResolveShortName(name),
                Description = name is "Text Comprehension" or "Listening from Transcript"
                    ? name + ": A flexible comprehension workflow. For a more focused result, choose a task-specific wizard such as Multiple Choice, True/False, Short Answer Questions, Note-taking Table, or Who Says What."
                    : name + ": Planned subject-specific micro-wizard for " + subjectProfile + ".",
                ToolType = MaterialsStudioToolType.TaskWizard,
                DidacticCategories = new[] { DidacticCategory.SubjectSpecific },
                TaskType = NormalizeTaskType(name),
                DetailTaskTypes = ResolveDetailTaskTypes(name),
                CompetenceGoals = ResolveSubjectFamilyCompetences(subjectProfile),
                CompetenceSubGoals = new[] { subjectProfile, name },
                SubjectProfiles = new[] { subjectProfile },
                MaterialInputs = ResolveSubjectFamilyInputs(subjectProfile, name),
                OutputTypes = new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.TeacherNotes },
                SocialForms = new[] { SocialForm.IndividualWork, SocialForm.PairWork, SocialForm.GroupWork },
                LessonPhases = new[] { LessonPhase.Development, LessonPhase.Practice, LessonPhase.Transfer },
                CognitiveLevels = new[] { "understand", "apply", "analyze" },
                DifficultyControls = new[] { "item count", "support level", "source complexity" },
                AssessmentUse = new[] { "practice check", "diagnostic use where teacher reviews output" },
                DifferentiationUse = new[] { "support version can be derived in future passes" },
                TechnicalRequirements = Array.Empty<string>(),
                QualityGuards = ResolveQualityGuards(name, MaterialsStudioToolType.TaskWizard),
                Keywords = ResolveKeywords(name, new[] { "subject-specific", subjectProfile }),
                LegacyIds = name == "Text Comprehension" ? new[] { "questions-to-text" } : Array.Empty<string>(),
                LiveWizardId = name switch { "Text Comprehension" => "text-comprehension", "Listening from Transcript" => "listening-comprehension", _ => null },
                OpenBehavior = name is "Text Comprehension" or "Listening from Transcript" ? WizardOpenBehavior.OpenLiveWizard : WizardOpenBehavior.MetadataOnly,
                OpenHint = name switch { "Text Comprehension" => "Broad legacy route. Prefer specific Micro-Wizards when they match the task.", "Listening from Transcript" => "Broad legacy route. Prefer specific listening Micro-Wizards when they match the task.", _ => null },
                Status = status,
                IsVisibleInMaterialsStudio = true,
                IsRecommendedForFirstWave = false,
                IsLegacy = name is "Text Comprehension" or "Listening from Transcript",
                SortOrder = ++sortOrder
            };

            // Passes the already incremented counter, so the SortOrder stays the same.
            AddDefinition(definitions, usedIds, sortOrder, definition);
        }
    }

    /// <summary>
    /// Adds two hidden legacy entries so their ids stay in the catalog without being shown.
    /// </summary>
    private static void AddLegacyCompatibilityEntries(
        ICollection<MaterialsStudioWizardDefinition> definitions,
        HashSet<string> usedIds,
        ref int sortOrder)
    {
        // Captures the next SortOrder. The initializer below also reads sortOrder, which holds the
        // same value.
        var alterOrder = ++sortOrder;
        // Hidden Legacy transform entry kept under the id "alter-text".
        AddDefinition(
            definitions,
            usedIds,
            alterOrder,
            new MaterialsStudioWizardDefinition
            {
                Id = "alter-text",
                Name = "Alter Text",
                ShortName = "Alter",
                Description = "Legacy transform entry for adapting an existing text; retained for ID compatibility.",
                ToolType = MaterialsStudioToolType.TransformTool,
                DidacticCategories = new[] { DidacticCategory.TransformAndAdapt, DidacticCategory.DifferentiationAndSupport },
                TaskType = "AlterText",
                DetailTaskTypes = new[] { "text adaptation", "rewrite", "level adjustment" },
                CompetenceGoals = new[] { CompetenceGoal.ReceptionAndComprehension, CompetenceGoal.ApplicationAndTransfer },
                CompetenceSubGoals = new[] { "adapt source text", "differentiate text access" },
                SubjectProfiles = new[] { "General" },
                MaterialInputs = new[] { MaterialInputType.Text, MaterialInputType.ExistingMaterial },
                OutputTypes = new[] { MaterialOutputType.StudentTask, MaterialOutputType.TeacherNotes, MaterialOutputType.DidacticRemarks },
                SocialForms = new[] { SocialForm.IndividualWork },
                LessonPhases = new[] { LessonPhase.PreTeaching, LessonPhase.Practice },
                CognitiveLevels = new[] { "understand", "adapt" },
                DifficultyControls = new[] { "target level", "length", "language sensitivity" },
                AssessmentUse = Array.Empty<string>(),
                DifferentiationUse = new[] { "simplification", "support version" },
                TechnicalRequirements = Array.Empty<string>(),
                QualityGuards = ResolveQualityGuards("Alter Text", MaterialsStudioToolType.TransformTool),
                Keywords = new[] { "legacy", "alter text", "adapt text", "rewrite" },
                Status = WizardImplementationStatus.Legacy,
                IsVisibleInMaterialsStudio = false,
                IsLegacy = true,
                SortOrder = sortOrder
            });

        // Next SortOrder for the second compatibility entry.
        var worksheetOrder = ++sortOrder;
        // Hidden entry under the id "worksheet-builder", although its display name is "Activity
        // Builder".
        AddDefinition(
            definitions,
            usedIds,
            worksheetOrder,
            new MaterialsStudioWizardDefinition
            {
                Id = "worksheet-builder",
                Name = "Activity Builder",
                ShortName = "Activity",
                Description = "Develop a detailed activity for a selected lesson phase, with student instructions and teacher support.",
                ToolType = MaterialsStudioToolType.TaskWizard,
                DidacticCategories = new[] { DidacticCategory.AssessmentFeedbackAndEvaluationBlocks },
                TaskType = "WorksheetBuilder",
                DetailTaskTypes = new[] { "worksheet composition" },
                CompetenceGoals = new[] { CompetenceGoal.ApplicationAndTransfer },
                CompetenceSubGoals = new[] { "compose worksheet from materials" },
                SubjectProfiles = new[] { "General" },
                MaterialInputs = new[] { MaterialInputType.ExistingMaterial, MaterialInputType.TopicOnly },
                OutputTypes = new[] { MaterialOutputType.StudentTask, MaterialOutputType.SolutionKey, MaterialOutputType.TeacherNotes },
                SocialForms = new[] { SocialForm.IndividualWork },
                LessonPhases = new[] { LessonPhase.Practice, LessonPhase.Homework },
                CognitiveLevels = new[] { "compose" },
                DifficultyControls = new[] { "section count", "material selection" },
                AssessmentUse = new[] { "worksheet practice" },
                DifferentiationUse = Array.Empty<string>(),
                TechnicalRequirements = Array.Empty<string>(),
                QualityGuards = new[] { "Do not treat this as a Materials Studio micro-wizard in v0." },
                Keywords = new[] { "legacy", "worksheet builder", "composition" },
                Status = WizardImplementationStatus.Legacy,
                IsVisibleInMaterialsStudio = false,
                IsLegacy = true,
                SortOrder = sortOrder
            });
    }

    /// <summary>
    /// Appends an entry with a unique id and the given SortOrder. This is the only path into the
    /// catalog list.
    /// </summary>
    private static void AddDefinition(
        ICollection<MaterialsStudioWizardDefinition> definitions,
        HashSet<string> usedIds,
        int sortOrder,
        MaterialsStudioWizardDefinition definition)
    {
        // Starts from the entry's own id; suffixes are always built from this base, not from the
        // last attempt.
        var id = definition.Id;
        // The first duplicate gets "-2" appended.
        var suffix = 2;
        // HashSet.Add returns false for an id already taken, compared without case, so the loop
        // runs until a free id is found.
        while (!usedIds.Add(id))
        {
            // For example, a third "board-note" becomes "board-note-3", because "board-note-2" is
            // already registered.
            id = $"{definition.Id}-{suffix++}";
        }

        // Writes back the possibly suffixed id, so later lookups and aliases see the final value.
        definition.Id = id;
        // Overwrites any SortOrder the caller set on the entry.
        definition.SortOrder = sortOrder;
        definitions.Add(definition);
    }

    /// <summary>
    /// Description for category-list entries without metadata: fixed texts for four special names,
    /// otherwise the name followed by the category's description suffix.
    /// </summary>
    private static string ResolveDescription(string name, string descriptionSuffix)
    {
        // Image tools get their own descriptions, checked before the generic suffix.
        if (string.Equals(name, "Describe Image", StringComparison.OrdinalIgnoreCase))
        {
            return "Describe a selected image for classroom use. Creates a short AI-generated description of the selected teacher image. Useful for photos, diagrams, maps, artwork, source images, and visual prompts.";
        }

        if (string.Equals(name, "Transcribe Text from Image", StringComparison.OrdinalIgnoreCase))
        {
            return "Read text from a selected image or scanned page. Creates an AI-generated transcript of visible text in a selected teacher image. Best for clear images around 200 dpi or higher, worksheets, tables, and shorter text sections. Long dense pages may need a smaller crop.";
        }

        // Broad legacy names receive the text that points users to more specific wizards.
        if (LegacyBroadWizardNames.Contains(name))
        {
            return name + ": A flexible comprehension workflow. For a more focused result, choose a task-specific wizard such as Multiple Choice, True/False, Short Answer Questions, Note-taking Table, or Who Says What.";
        }

        if (string.Equals(name, "Multiple-Choice Test", StringComparison.OrdinalIgnoreCase))
        {
            return "Creates a multiple-choice test using a clear plain-text section format.";
        }

        // For example, "Matching" becomes "Matching: Create a compact practice block…".
        return name + ": " + descriptionSuffix;
    }

    /// <summary>
    /// Used only for entries without metadata and without a live route.
    /// </summary>
    private static WizardOpenBehavior ResolveDefaultOpenBehavior(WizardImplementationStatus status, MaterialsStudioToolType toolType)
    {
        // Technical tools always get a placeholder, whatever their status.
        if (toolType == MaterialsStudioToolType.TechnicalTool)
        {
            return WizardOpenBehavior.TechnicalPlaceholder;
        }

        // Planned and any other status, Stable included, fall back to MetadataOnly; only Hidden
        // yields None.
        return status switch
        {
            WizardImplementationStatus.Planned => WizardOpenBehavior.MetadataOnly,
            WizardImplementationStatus.Hidden => WizardOpenBehavior.None,
            _ => WizardOpenBehavior.MetadataOnly
        };
    }

    /// <summary>
    /// Metadata applies only to a listed name appearing under the expected category.
    /// </summary>
    private static ThirdWaveWizardMetadata? ResolveThirdWaveMetadata(string name, DidacticCategory category)
    {
        // Rejects metadata for names that appear in several lists, such as "Timeline" under media,
        // so only the intended list gets it.
        if (!IsThirdWaveCategoryMatch(name, category))
        {
            return null;
        }

        // Case-insensitive lookup; names missing from the map yield null.
        return ThirdWaveWizardMetadataMap.TryGetValue(name, out var metadata) ? metadata : null;
    }

    /// <summary>
    /// Fixes each third-wave name to its one permitted category. A name added to
    /// ThirdWaveWizardMetadataMap has no effect until it is also listed here. The switch compares
    /// names exactly, with case.
    /// </summary>
    private static bool IsThirdWaveCategoryMatch(string name, DidacticCategory category) => name switch
    {
        "Source Profile" or "Cause-Effect Chain" or "Timeline" or "Comparison Table" or "Thesis-Evidence-Explanation" => category == DidacticCategory.AnalysisAndInterpretation,
        "Notebook Entry" or "Explanation" or "Board Plan" => category == DidacticCategory.ExplanationAndConsolidation,
        "Graduated Hints" or "Three-Level Version" => category == DidacticCategory.DifferentiationAndSupport,
        _ => false
    };

    /// <summary>
    /// Case-insensitive route lookup by display name; returns null when there is no live wizard.
    /// </summary>
    private static MaterialsStudioLiveWizardRoute? ResolveLiveWizardRoute(string name)
    {
        return LiveWizardRouteMap.TryGetValue(name, out var route) ? route : null;
    }

    /// <summary>
    /// Only "Multiple-Choice Test" has a skeleton id without metadata.
    /// </summary>
    private static string? ResolveExplicitIntendedSkeletonId(string name)
        => string.Equals(name, "Multiple-Choice Test", StringComparison.OrdinalIgnoreCase)
            ? "multiple-choice-test-plain-v0"
            : null;

    /// <summary>
    /// Summary text for the sectioned multiple-choice test; null for every other name.
    /// </summary>
    private static string? ResolveOutputExpectationsSummary(string name)
        => string.Equals(name, "Multiple-Choice Test", StringComparison.OrdinalIgnoreCase)
            ? "Sectioned plain-text material with # Student Page, # Solutions, optional # Didactic Remarks, optional # Focus Words, and # Warnings."
            : null;

    /// <summary>
    /// Item-count meaning for the multiple-choice test; null otherwise.
    /// </summary>
    private static string? ResolveDefaultItemCountSemantics(string name)
        => string.Equals(name, "Multiple-Choice Test", StringComparison.OrdinalIgnoreCase)
            ? "number of multiple-choice questions"
            : null;

    /// <summary>
    /// Explicit id if listed, otherwise prefix plus slug, for example "writing" and "Diary Entry"
    /// give "writing-diary-entry".
    /// </summary>
    private static string ResolveId(string name, string idPrefix)
    {
        if (ExplicitIds.TryGetValue(name, out var explicitId))
        {
            return explicitId;
        }

        return idPrefix + "-" + Slugify(name);
    }

    /// <summary>
    /// Checks the sets in a fixed priority, Stable, then Prototype, then Legacy. Any unlisted name
    /// is Planned.
    /// </summary>
    private static WizardImplementationStatus ResolveStatus(string name)
    {
        if (StableNames.Contains(name))
        {
            return WizardImplementationStatus.Stable;
        }

        if (PrototypeNames.Contains(name))
        {
            return WizardImplementationStatus.Prototype;
        }

        if (LegacyBroadWizardNames.Contains(name))
        {
            return WizardImplementationStatus.Legacy;
        }

        return WizardImplementationStatus.Planned;
    }

    /// <summary>
    /// Technical names are checked before transform names, so a name in both sets would be a
    /// TechnicalTool.
    /// </summary>
    private static MaterialsStudioToolType ResolveToolType(string name, DidacticCategory category)
    {
        if (TechnicalToolNames.Contains(name))
        {
            return MaterialsStudioToolType.TechnicalTool;
        }

        // Any entry in the TransformAndAdapt category is a transform tool even if its name is not
        // listed.
        if (TransformToolNames.Contains(name) || category == DidacticCategory.TransformAndAdapt)
        {
            return MaterialsStudioToolType.TransformTool;
        }

        return MaterialsStudioToolType.TaskWizard;
    }

    /// <summary>
    /// Gives transform tools an extra TransformAndAdapt category, so the category filter finds them
    /// there as well.
    /// </summary>
    private static IReadOnlyList<DidacticCategory> ResolveCategories(
        DidacticCategory category,
        MaterialsStudioToolType toolType)
    {
        // For example, "Simplify Task" in the support list gets DifferentiationAndSupport and
        // TransformAndAdapt.
        if (toolType == MaterialsStudioToolType.TransformTool && category != DidacticCategory.TransformAndAdapt)
        {
            return new[] { category, DidacticCategory.TransformAndAdapt };
        }

        return new[] { category };
    }

    /// <summary>
    /// Starts with the name and adds multilingual synonyms by substring. For example, "Gap Fill
    /// with Word Bank" gains "cloze", "fill-in-the-gap" and "gap fill".
    /// </summary>
    private static IReadOnlyList<string> ResolveDetailTaskTypes(string name)
    {
        var detailTypes = new List<string> { name };

        if (name.Contains("True / False", StringComparison.OrdinalIgnoreCase))
        {
            detailTypes.AddRange(new[] { "true/false", "true false", "vrai/faux", "richtig/falsch", "not in text" });
        }

        if (name.Contains("Gap Fill", StringComparison.OrdinalIgnoreCase))
        {
            detailTypes.AddRange(new[] { "cloze", "fill-in-the-gap", "gap fill" });
        }

        if (name.Contains("Who Says What", StringComparison.OrdinalIgnoreCase))
        {
            detailTypes.AddRange(new[] { "speaker matching", "speaker identification", "qui dit quoi", "wer sagt was" });
        }

        if (name.Contains("Note-taking", StringComparison.OrdinalIgnoreCase))
        {
            detailTypes.AddRange(new[] { "information completion", "note taking", "completion table" });
        }

        if (name.Contains("Heading", StringComparison.OrdinalIgnoreCase))
        {
            detailTypes.Add("heading matching");
        }

        // Removes repeats compared without case.
        return detailTypes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Name substrings are checked in a fixed order and the first match wins, before the category
    /// default applies.
    /// </summary>
    private static IReadOnlyList<MaterialInputType> ResolveInputs(
        string name,
        DidacticCategory category,
        IReadOnlyList<MaterialInputType> defaults)
    {
        // Listening-type names. "Audio / Video Transcription" and "Transcript Cleaner" match here
        // because they contain "Transcript", so they never reach the technical-tool branch below.
        if (name.Contains("Transcript", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Listening", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Who Says What", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Speaker", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.Transcript, MaterialInputType.Dialogue, MaterialInputType.AudioScript, MaterialInputType.VideoTranscript };
        }

        // "Image Description", "Describe Image" and "Cartoon Analysis" stop here, ahead of the
        // analysis-category branch.
        if (name.Contains("Image", StringComparison.OrdinalIgnoreCase) || name.Contains("Cartoon", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.Image, MaterialInputType.ExistingMaterial };
        }

        if (name.Contains("Diagram", StringComparison.OrdinalIgnoreCase) || name.Contains("Flowchart", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.Diagram, MaterialInputType.Data, MaterialInputType.ExistingMaterial };
        }

        // The whole analysis category lands here unless an earlier name rule matched, for example
        // "Diagram Analysis" gets the diagram inputs instead.
        if (name.Contains("Source", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Historical", StringComparison.OrdinalIgnoreCase) ||
            category == DidacticCategory.AnalysisAndInterpretation)
        {
            return new[] { MaterialInputType.Text, MaterialInputType.HistoricalSource, MaterialInputType.FactualText, MaterialInputType.LiteraryText };
        }

        // Only technical names that passed the earlier checks arrive here, for example "OCR / Text
        // Recognition" and "Text-to-Speech".
        if (TechnicalToolNames.Contains(name))
        {
            return name == "Describe Image" || name == "Transcribe Text from Image"
                ? new[] { MaterialInputType.Image, MaterialInputType.ExistingMaterial }
                : new[] { MaterialInputType.ExistingMaterial, MaterialInputType.Image, MaterialInputType.AudioScript, MaterialInputType.VideoTranscript, MaterialInputType.StudentWork };
        }

        // Falls back to the category's default inputs.
        return defaults;
    }

    /// <summary>
    /// Outputs follow the first matching rule: technical tool, rubric, model or expected answer,
    /// then scaffold names, then the defaults.
    /// </summary>
    private static IReadOnlyList<MaterialOutputType> ResolveOutputs(
        string name,
        MaterialsStudioToolType toolType,
        IReadOnlyList<MaterialOutputType> defaults)
    {
        // Technical tools produce technical artifacts regardless of their name.
        if (toolType == MaterialsStudioToolType.TechnicalTool)
        {
            return new[] { MaterialOutputType.TechnicalArtifact, MaterialOutputType.RawPreparationMaterial, MaterialOutputType.TeacherNotes };
        }

        if (name.Contains("Rubric", StringComparison.OrdinalIgnoreCase) || name.Contains("Criteria", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialOutputType.Rubric, MaterialOutputType.TeacherNotes };
        }

        // "Model Solution", "Model Critique" and "Model Answer with Gaps" all match "Model" and
        // get model or expected answer outputs.
        if (name.Contains("Model", StringComparison.OrdinalIgnoreCase) || name.Contains("Expected Answer", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialOutputType.ModelAnswer, MaterialOutputType.ExpectedAnswer, MaterialOutputType.TeacherNotes };
        }

        if (name.Contains("Word Bank", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Sentence Starter", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Hint", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Checklist", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialOutputType.Scaffold, MaterialOutputType.HelpCard, MaterialOutputType.TeacherNotes };
        }

        return defaults;
    }

    /// <summary>
    /// Media-flavoured names get MediaDataAndAICompetence placed in front of the category defaults.
    /// </summary>
    private static IReadOnlyList<CompetenceGoal> ResolveCompetences(
        string name,
        DidacticCategory category,
        IReadOnlyList<CompetenceGoal> defaults)
    {
        // For example, "Video Observation Task" and "Image Labeling Task" match; other names keep
        // the defaults.
        if (name.Contains("Media", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Image", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Video", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { CompetenceGoal.MediaDataAndAICompetence }.Concat(defaults).ToArray();
        }

        return defaults;
    }

    /// <summary>
    /// The name itself is always the first sub-goal. Category and name substrings add more, and
    /// duplicates are removed without case.
    /// </summary>
    private static IReadOnlyList<string> ResolveCompetenceSubGoals(string name, DidacticCategory category)
    {
        var subGoals = new List<string> { name };
        if (category == DidacticCategory.ComprehensionAndEvaluation)
        {
            subGoals.AddRange(new[] { "selective reading/listening", "source-based comprehension" });
        }

        if (name.Contains("Transcript", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Listening", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Who Says What", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Speaker", StringComparison.OrdinalIgnoreCase))
        {
            subGoals.AddRange(new[] { "listening detail", "speaker identification", "selective listening" });
        }

        if (name.Contains("Evidence", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Source", StringComparison.OrdinalIgnoreCase))
        {
            subGoals.AddRange(new[] { "evidence use", "source evaluation" });
        }

        return subGoals.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Literary names map to language subjects and source names to humanities; literary names are
    /// checked first.
    /// </summary>
    private static IReadOnlyList<string> ResolveSubjectProfiles(
        string name,
        DidacticCategory category,
        IReadOnlyList<string> defaults)
    {
        // "Speaker / Character Matching" contains "Character", so it gets the language subject
        // profiles.
        if (name.Contains("Poem", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Character", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Literary", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "German", "Language Arts", "Foreign Languages" };
        }

        if (name.Contains("Source", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Historical", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Constitution", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "History", "Politics", "Religion", "Ethics" };
        }

        return defaults;
    }

    /// <summary>
    /// Fixed cognitive levels per category; categories not listed get understand and apply.
    /// </summary>
    private static IReadOnlyList<string> ResolveCognitiveLevels(DidacticCategory category) => category switch
    {
        DidacticCategory.ComprehensionAndEvaluation => new[] { "remember", "understand", "evaluate" },
        DidacticCategory.PracticeAndReinforcement => new[] { "remember", "apply" },
        DidacticCategory.WritingAndProduction => new[] { "apply", "create" },
        DidacticCategory.SpeakingAndInteraction => new[] { "apply", "discuss", "create" },
        DidacticCategory.AnalysisAndInterpretation => new[] { "analyze", "interpret", "evaluate" },
        DidacticCategory.ExplanationAndConsolidation => new[] { "understand", "explain", "consolidate" },
        DidacticCategory.DifferentiationAndSupport => new[] { "access", "support", "extend" },
        DidacticCategory.AssessmentFeedbackAndEvaluationBlocks => new[] { "diagnose", "evaluate", "reflect" },
        DidacticCategory.MediaVisualizationAndTechnicalPreparation => new[] { "prepare", "visualize", "review" },
        _ => new[] { "understand", "apply" }
    };

    /// <summary>
    /// Every entry starts with item count, difficulty level and language level; category and
    /// transform rules add more, and repeats are removed.
    /// </summary>
    private static IReadOnlyList<string> ResolveDifficultyControls(string name, DidacticCategory category)
    {
        var controls = new List<string> { "item count", "difficulty level", "language level" };
        if (category == DidacticCategory.ComprehensionAndEvaluation)
        {
            controls.AddRange(new[] { "source length", "distractor plausibility", "answer evidence depth" });
        }

        if (category == DidacticCategory.DifferentiationAndSupport || TransformToolNames.Contains(name))
        {
            controls.AddRange(new[] { "support level", "scaffold density", "challenge level" });
        }

        return controls.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Assessment category first, then first-wave or quiz names, otherwise no assessment use.
    /// </summary>
    private static IReadOnlyList<string> ResolveAssessmentUse(string name, DidacticCategory category)
    {
        if (category == DidacticCategory.AssessmentFeedbackAndEvaluationBlocks)
        {
            return new[] { "diagnosis", "formative check", "teacher-reviewed feedback" };
        }

        // For example, "Quick Review Quiz" from the practice list matches through "Quiz".
        if (FirstWaveNames.Contains(name) || name.Contains("Quiz", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "practice check", "self-check with solution key" };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Support category entries get the three levels; scaffold-like names elsewhere get language
    /// support.
    /// </summary>
    private static IReadOnlyList<string> ResolveDifferentiationUse(string name, DidacticCategory category)
    {
        if (category == DidacticCategory.DifferentiationAndSupport)
        {
            return new[] { "support", "standard", "challenge" };
        }

        if (name.Contains("Word Bank", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Sentence Starter", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Hint", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "scaffold", "language support" };
        }

        return new[] { "can be varied by item count and support level" };
    }

    /// <summary>
    /// Only technical tools list requirements; every other tool type returns an empty array.
    /// </summary>
    private static IReadOnlyList<string> ResolveTechnicalRequirements(string name, MaterialsStudioToolType toolType)
    {
        if (toolType != MaterialsStudioToolType.TechnicalTool)
        {
            return Array.Empty<string>();
        }

        return name switch
        {
            "Describe Image" => new[] { "vision-capable AI provider and teacher-context image required" },
            "Transcribe Text from Image" => new[] { "vision-capable AI provider and teacher-context image required" },
            "Audio / Video Transcription" => new[] { "future STT provider or manual transcript source required" },
            "OCR / Text Recognition" => new[] { "future OCR provider or imported text source required" },
            "Text-to-Speech" => new[] { "future TTS provider required" },
            "Privacy Pass / Anonymization" => new[] { "privacy review and anonymization policy required" },
            _ => new[] { "technical implementation required before production use" }
        };
    }

    /// <summary>
    /// Technical tools get two fixed guards. All others get four base guards plus name-based
    /// extras.
    /// </summary>
    private static IReadOnlyList<string> ResolveQualityGuards(string name, MaterialsStudioToolType toolType)
    {
        if (toolType == MaterialsStudioToolType.TechnicalTool)
        {
            return new[]
            {
                "must not imply unavailable extraction/transcription functionality",
                "must preserve privacy and teacher review"
            };
        }

        // Base guards shared by every non-technical category-list entry without metadata, and by
        // subject-family entries.
        var guards = new List<string>
        {
            "stable micro-wizard output shape",
            "source fidelity when source material is provided",
            "age-appropriate language",
            "no hidden grading or scoring automation"
        };

        // "Problem -> Solution Matching" and "Partial Solution" also match "Solution" and get the
        // alignment guard.
        if (name.Contains("Solution", StringComparison.OrdinalIgnoreCase) || name.Contains("Expected", StringComparison.OrdinalIgnoreCase))
        {
            guards.Add("solution must align with student task");
        }

        if (name.Contains("True / False", StringComparison.OrdinalIgnoreCase))
        {
            guards.Add("statements must be declarative and source-checkable");
        }

        // Extra guards for the sectioned plain-text test format.
        if (string.Equals(name, "Multiple-Choice Test", StringComparison.OrdinalIgnoreCase))
        {
            guards.Add("sectioned plain-text output with stable English technical headings");
            guards.Add("student page must contain numbered questions and visible options");
        }

        return guards;
    }

    /// <summary>
    /// Combines category keywords, the name, its task type, its slug and its detail types, then
    /// adds name-specific synonyms.
    /// </summary>
    private static IReadOnlyList<string> ResolveKeywords(string name, IReadOnlyList<string> categoryKeywords)
    {
        // For example, "Word Families" contributes "Word Families", "WordFamilies" and
        // "word-families".
        var keywords = new List<string>(categoryKeywords) { name, NormalizeTaskType(name), Slugify(name) };
        keywords.AddRange(ResolveDetailTaskTypes(name));
        if (string.Equals(name, "Describe Image", StringComparison.OrdinalIgnoreCase))
        {
            keywords.AddRange(new[]
            {
                "image",
                "picture",
                "photo",
                "describe",
                "description",
                "visual",
                "scene",
                "diagram",
                "map",
                "artwork",
                "source image",
                "Bild",
                "Foto",
                "beschreiben",
                "Beschreibung",
                "Schaubild",
                "Karte",
                "Quelle"
            });
        }
        if (string.Equals(name, "Transcribe Text from Image", StringComparison.OrdinalIgnoreCase))
        {
            keywords.AddRange(new[]
            {
                "image",
                "picture",
                "photo",
                "OCR",
                "text",
                "transcribe",
                "transcription",
                "scan",
                "worksheet",
                "screenshot",
                "table",
                "read text",
                "Bild",
                "Foto",
                "Text",
                "Scan",
                "Arbeitsblatt",
                "Screenshot",
                "transkribieren",
                "abschreiben",
                "Tabelle"
            });
        }
        // Any name containing "Gap" gets the cloze synonyms, including "Model Answer with Gaps"
        // and "Worked Example with Gaps".
        if (name.Contains("Gap", StringComparison.OrdinalIgnoreCase))
        {
            keywords.AddRange(new[] { "cloze", "lueckentext", "luckentext" });
        }
        // Extra keywords for the multiple-choice test.
        if (string.Equals(name, "Multiple-Choice Test", StringComparison.OrdinalIgnoreCase))
        {
            keywords.AddRange(new[]
            {
                "multiple choice",
                "mc",
                "test",
                "quiz",
                "comprehension",
                "options",
                "plain text",
                "E2B",
                "E4B",
                "sectioned plain text"
            });
        }
        if (name.Contains("Source", StringComparison.OrdinalIgnoreCase))
        {
            keywords.AddRange(new[] { "source", "evidence", "document" });
        }
        if (name.Contains("Word Bank", StringComparison.OrdinalIgnoreCase))
        {
            keywords.AddRange(new[] { "word bank", "vocabulary support" });
        }

        // Drops blank keywords and removes repeats compared without case, so "Text" and "text"
        // count as one keyword.
        return keywords.Where(keyword => !string.IsNullOrWhiteSpace(keyword)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Looks up candidate legacy ids by name and removes the entry's own id. An empty result here
    /// is what keeps an entry from being flagged IsLegacy by this rule.
    /// </summary>
    private static IReadOnlyList<string> ResolveLegacyIds(string name, string id)
    {
        // For example, "Crossword" has the id "crossword-maker" and the candidate
        // "crossword-maker", so its list is empty.
        return LegacyIdMap.TryGetValue(name, out var legacyIds)
            ? legacyIds.Where(legacyId => !string.Equals(legacyId, id, StringComparison.OrdinalIgnoreCase)).ToList()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Chooses subject-family goals by profile substring. The Languages profile matches neither
    /// test and gets the reception and production goals.
    /// </summary>
    private static IReadOnlyList<CompetenceGoal> ResolveSubjectFamilyCompetences(string subjectProfile)
    {
        if (subjectProfile.Contains("Mathematics", StringComparison.OrdinalIgnoreCase) ||
            subjectProfile.Contains("Sciences", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { CompetenceGoal.SubjectKnowledgeAndConcepts, CompetenceGoal.ProceduresAndMethods, CompetenceGoal.ApplicationAndTransfer };
        }

        if (subjectProfile.Contains("History", StringComparison.OrdinalIgnoreCase) ||
            subjectProfile.Contains("Politics", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { CompetenceGoal.AnalysisAndInterpretation, CompetenceGoal.JudgmentAndEvaluation, CompetenceGoal.CultureSocietyAndCitizenship };
        }

        return new[] { CompetenceGoal.ReceptionAndComprehension, CompetenceGoal.ProductionAndDesign, CompetenceGoal.CommunicationAndDiscourse };
    }

    /// <summary>
    /// Name rules come before profile rules, so "Conversation from Model Text" in the language
    /// family gets transcript inputs.
    /// </summary>
    private static IReadOnlyList<MaterialInputType> ResolveSubjectFamilyInputs(string subjectProfile, string name)
    {
        // Listening-type names in any family get transcript, dialogue and audio-script inputs.
        if (name.Contains("Listening", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Transcript", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Conversation", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.Transcript, MaterialInputType.Dialogue, MaterialInputType.AudioScript };
        }

        if (subjectProfile.Contains("Mathematics", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.TopicOnly, MaterialInputType.Data, MaterialInputType.Diagram, MaterialInputType.ExistingMaterial };
        }

        if (subjectProfile.Contains("Sciences", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.TopicOnly, MaterialInputType.Data, MaterialInputType.Diagram, MaterialInputType.Table };
        }

        if (subjectProfile.Contains("History", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { MaterialInputType.HistoricalSource, MaterialInputType.FactualText, MaterialInputType.Image, MaterialInputType.Text };
        }

        return new[] { MaterialInputType.Text, MaterialInputType.LiteraryText, MaterialInputType.FactualText, MaterialInputType.TopicOnly };
    }

    /// <summary>
    /// Returns the listed short name, or up to three initials in upper case, or null if the name
    /// has no letters or digits.
    /// </summary>
    private static string? ResolveShortName(string name)
    {
        if (ShortNames.TryGetValue(name, out var shortName))
        {
            return shortName;
        }

        // Slashes and arrows become spaces, and tokens without letters or digits are dropped. For
        // example, "Main Idea + Details" yields Main, Idea, Details.
        var words = name
            .Replace("/", " ", StringComparison.Ordinal)
            .Replace("->", " ", StringComparison.Ordinal)
            .Replace("<->", " ", StringComparison.Ordinal)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(word => word.Any(char.IsLetterOrDigit))
            .Take(3)
            .ToArray();

        // "Fact vs. Opinion" becomes "FVO" and "Word Problem -> Variable -> Equation" becomes
        // "WPV".
        return words.Length == 0 ? null : string.Concat(words.Select(word => char.ToUpperInvariant(word[0]))).ToUpperInvariant();
    }

    /// <summary>
    /// Keeps only letters and digits, so "True / False / Not in Text" becomes "TrueFalseNotinText".
    /// </summary>
    private static string NormalizeTaskType(string name) =>
        string.Concat(name.Where(char.IsLetterOrDigit));

    /// <summary>
    /// Joins every searchable field into one normalized string; Search rebuilds it for each entry
    /// on every call.
    /// </summary>
    private static string BuildSearchText(MaterialsStudioWizardDefinition definition)
    {
        var segments = new List<string?>
        {
            definition.Id,
            definition.Name,
            definition.ShortName,
            definition.Description,
            definition.TaskType,
            definition.SourceRegistryMicroWizardId,
            definition.IntendedSkeletonId,
            definition.OutputExpectationsSummary,
            definition.DefaultItemCountSemantics
        };
        segments.AddRange(definition.DetailTaskTypes);
        segments.AddRange(definition.CompetenceSubGoals);
        segments.AddRange(definition.SubjectProfiles);
        segments.AddRange(definition.Keywords);
        segments.AddRange(definition.LegacyIds);

        // Blank fields are skipped before joining with spaces, and the whole text is normalized
        // like the query.
        return NormalizeForSearch(string.Join(" ", segments.Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    /// <summary>
    /// Slug from normalized text: letters and digits are kept, and each run of other characters
    /// becomes one dash.
    /// </summary>
    private static string Slugify(string value)
    {
        var normalized = NormalizeForSearch(value);
        var builder = new StringBuilder(normalized.Length);

        foreach (var character in normalized)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                continue;
            }

            // A dash is added only after some text and never twice in a row, so "Fact vs. Opinion"
            // becomes "fact-vs-opinion".
            if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        // Trims a trailing dash, for example "Who Am I?" gives "who-am-i".
        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// Shared normalizer for search text, queries and slugs; null or blank input gives an empty
    /// string.
    /// </summary>
    private static string NormalizeForSearch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Decomposes accented letters so the following loop can drop their marks, for example
        // "Erklärung" becomes "erklarung".
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            // Skips combining marks left over from decomposition.
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(character));
        }

        // Lowercasing comes first, and then slashes and arrows turn into spaces, so "Speaker /
        // Character" normalizes to "speaker   character".
        return builder.ToString()
            .Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("->", " ", StringComparison.Ordinal)
            .Replace("<->", " ", StringComparison.Ordinal)
            .Replace("/", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Route data for opening a live wizard. The optional overrides choose a preset inside it, and
    /// Hint supplies OpenHint.
    /// </summary>
    private sealed record MaterialsStudioLiveWizardRoute(
        string? LiveWizardId,
        WizardOpenBehavior OpenBehavior,
        string? TaskTypeOverride,
        string? SubtypeOverride,
        string Hint);

    /// <summary>
    /// Fixed metadata for third-wave entries. QualityGuards and OpenHint have defaults, which no
    /// map entry replaces.
    /// </summary>
    private sealed record ThirdWaveWizardMetadata(
        string Id,
        string IntendedSkeletonId,
        string CanonicalTaskType,
        MaterialsStudioToolType ToolType,
        string Description,
        IReadOnlyList<MaterialInputType> MaterialInputs,
        IReadOnlyList<MaterialOutputType> OutputTypes,
        IReadOnlyList<CompetenceGoal> CompetenceGoals,
        IReadOnlyList<string> DetailTaskTypes,
        IReadOnlyList<string> Keywords,
        string OutputExpectationsSummary,
        string? DefaultItemCountSemantics,
        IReadOnlyList<string> LegacyIds)
    {
        /// <summary>
        /// Every third-wave entry therefore gets this single guard instead of ResolveQualityGuards.
        /// </summary>
        public IReadOnlyList<string> QualityGuards { get; init; } = new[] { "minimal sanity only in prototype" };

        /// <summary>
        /// Used as OpenHint only when no route hint exists; each skeleton route below supplies the
        /// same text.
        /// </summary>
        public string? OpenHint { get; init; } = "Creates a guided draft for teacher review and editing.";
    }

    /// <summary>
    /// Chooses a live route by skeleton id, not by name. If a skeleton id in the metadata map is
    /// renamed without a matching case here, the entry falls back to MetadataOnly.
    /// </summary>
    private static MaterialsStudioLiveWizardRoute? ResolveThirdWaveLiveWizardRoute(ThirdWaveWizardMetadata metadata)
    {
        return metadata.IntendedSkeletonId switch
        {
            "source-profile-v0" => new MaterialsStudioLiveWizardRoute(
                "text-comprehension",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "TextComprehension",
                "Source Profile",
                "Creates a guided draft for teacher review and editing."),
            "cause-effect-chain-v0" => new MaterialsStudioLiveWizardRoute(
                "text-comprehension",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "TextComprehension",
                "Cause-Effect Chain",
                "Creates a guided draft for teacher review and editing."),
            "explanation-v0" => new MaterialsStudioLiveWizardRoute(
                "board-note",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "BoardNote",
                "Explanation",
                "Creates a guided draft for teacher review and editing."),
            "notebook-entry-v0" => new MaterialsStudioLiveWizardRoute(
                "board-note",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "BoardNote",
                "Notebook Entry",
                "Creates a guided draft for teacher review and editing."),
            "board-plan-v0" => new MaterialsStudioLiveWizardRoute(
                "board-note",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "BoardNote",
                "Board Plan",
                "Creates a guided draft for teacher review and editing."),
            "timeline-v0" => new MaterialsStudioLiveWizardRoute(
                "text-comprehension",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "TextComprehension",
                "Timeline",
                "Creates a guided draft for teacher review and editing."),
            "comparison-table-v0" => new MaterialsStudioLiveWizardRoute(
                "text-comprehension",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "TextComprehension",
                "Comparison Table",
                "Creates a guided draft for teacher review and editing."),
            "thesis-evidence-explanation-v0" => new MaterialsStudioLiveWizardRoute(
                "text-comprehension",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "TextComprehension",
                "Thesis-Evidence-Explanation",
                "Creates a guided draft for teacher review and editing."),
            "graduated-hints-v0" => new MaterialsStudioLiveWizardRoute(
                "differentiation-builder",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "DifferentiationBuilder",
                "Graduated Hints",
                "Creates a guided draft for teacher review and editing."),
            "three-level-version-v0" => new MaterialsStudioLiveWizardRoute(
                "differentiation-builder",
                WizardOpenBehavior.OpenLiveWizardWithPreset,
                "DifferentiationBuilder",
                "Three-Level Version",
                "Creates a guided draft for teacher review and editing."),
            _ => null
        };
    }
}
