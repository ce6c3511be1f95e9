/*
 * Maps each AiAssistFieldType to a FieldSemanticSpec describing what an inline AI suggestion for
 * that field should be. Each spec records the audience, the perspective, the intent, the expected
 * shape, item bounds, a length cap, and lists of context to use, context to skip, output to forbid
 * and rules to check. The catalog entries are built once through the Spec, Objective and Simple
 * helpers, and some are adjusted with record `with` expressions. Resolve looks up the base spec
 * for a request and, for material ideas aimed at open questions, swaps in a variant. It then
 * stamps the request's field id and surface onto the copy it returns.
 */
namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// FieldId and Surface default to "*"; the catalog never passes them, so stored entries carry "*"
/// until Resolve replaces both. Being a record, it is adjusted through `with` copies rather than
/// mutation.
/// </summary>
public sealed record FieldSemanticSpec(
    AiAssistFieldType FieldType,
    string SemanticRole,
    string Intent,
    SparkleAudience Audience,
    SparklePerspective Perspective,
    string ExpectedOutput,
    string PreferredStructure,
    int MinItems,
    int MaxItems,
    int MaxLength,
    IReadOnlyList<string> RelevantContext,
    IReadOnlyList<string> ExcludedContext,
    IReadOnlyList<string> ForbiddenOutput,
    IReadOnlyList<string> ValidationRules,
    string FieldId = "*",
    string Surface = "*");

public static class FieldSemanticCatalog
{
    /// <summary>
    /// Uses the dictionary indexer, so a field type without an entry throws KeyNotFoundException
    /// rather than returning null; Resolve inherits this behaviour.
    /// </summary>
    public static FieldSemanticSpec Get(AiAssistFieldType fieldType) => Specs[fieldType];

    public static FieldSemanticSpec Resolve(AiInlineAssistRequest request)
    {
        // The stored spec is shared, but every change below goes through `with`, which builds a
        // new record, so the catalog entry itself stays untouched.
        var spec = Get(request.FieldType);
        // Only MaterialIdeas can be overridden here; every other field type keeps its catalog
        // text. The override replaces Intent, ExpectedOutput, PreferredStructure, ForbiddenOutput
        // and ValidationRules, while MinItems 2, MaxItems 6, MaxLength 700, the audience, the
        // perspective and the context lists stay as catalogued.
        if (request.FieldType == AiAssistFieldType.MaterialIdeas && IsOpenQuestions(request))
        {
            spec = spec with
            {
                Intent = "Suggest content directions for open-ended questions: themes, concepts, relationships, comparisons, causes and effects, interpretations, applications and cognitive angles.",
                ExpectedOutput = "Teacher-facing topic or content directions that can later be turned into open-ended questions, not finished questions or student instructions.",
                PreferredStructure = "Three to six short topic-direction lines without question marks.",
                ForbiddenOutput = ["finished student questions", "student instructions", "imperatives addressed to students", "page headings", "completed material"],
                ValidationRules = ["Each line must name a content direction or cognitive angle.", "Do not ask the student a question or tell the student what to do."]
            };
        }
        // Applied to every returned spec, including the open-questions variant. For example, a
        // Title request with a blank FieldId gets FieldId "Title" from the enum name, and a null
        // or whitespace Surface becomes "Unknown".
        return spec with { FieldId = string.IsNullOrWhiteSpace(request.FieldId) ? request.FieldType.ToString() : request.FieldId, Surface = string.IsNullOrWhiteSpace(request.Surface) ? "Unknown" : request.Surface };
    }

    /// <summary>
    /// Returns the raw catalog values, one per registered field type, so each still has FieldId and
    /// Surface "*" because none has gone through Resolve.
    /// </summary>
    public static IEnumerable<FieldSemanticSpec> All => Specs.Values;

    /// <summary>
    /// Shared template for objective-like fields: teacher audience, TeacherAboutStudents
    /// perspective, 3 to 5 items and 900 characters. SuccessCriteria and EvaluationObjective reuse
    /// it and override only Intent and ExpectedOutput, so they keep these bounds, the context lists
    /// and the third-person, no-imperative validation rules.
    /// </summary>
    private static FieldSemanticSpec Objective(AiAssistFieldType type, string role) => Spec(
        type,
        role,
        "Formulate actual educational objectives from the teacher's perspective about what students should know, understand or be able to do. Sequence objectives cover the sequence; lesson objectives are narrower and achievable within the lesson.",
        SparkleAudience.Teacher,
        SparklePerspective.TeacherAboutStudents,
        "Observable, content-specific, third-person learning objectives about the students, not student-facing directions, generic media skills or a textbook explanation.",
        "Usually three to five concise, distinct third-person objective lines when empty; preserve and improve valid existing objectives.",
        3,
        5,
        900,
        ["actual lesson content", "actual sequence content", "subject", "grade", "worksheet or material content", "existing objectives", "relevant curriculum context"],
        ["software implementation", "unrelated source content"],
        ["generic explanatory article", "topic summary", "implementation commentary", "second-person address", "direct student commands", "page headings"],
        ["Objectives must combine actual subject content with observable learner knowledge or competency.", "Prefer content learning over merely describing an image, text, worksheet or other medium.", "Refer to students in the third person.", "Choose cognitive demand appropriate to the grade and current sequence stage.", "Do not address students as you or use bare imperative verbs.", "Do not mechanically cycle through generic Bloom verbs.", "Do not merely explain the topic."]);

    /// <summary>
    /// Template for single free-text teacher fields: Teacher audience, TeacherNotes perspective, 1
    /// to 4 items, generic context lists and a caller-chosen length cap, for example 400 for Method
    /// and 1000 for TeacherReportComment. TeacherEvaluationComment and TeacherReportComment then
    /// replace ForbiddenOutput and ValidationRules via `with`.
    /// </summary>
    private static FieldSemanticSpec Simple(AiAssistFieldType type, string role, string intent, int maxLength) => Spec(type, role, intent, SparkleAudience.Teacher, SparklePerspective.TeacherNotes, "Concise text directly suitable for this field.", "One short field value or paragraph.", 1, 4, maxLength, ["current artifact", "subject", "grade", "teaching context"], ["software implementation", "unrelated source content"], ["preamble", "implementation commentary"], ["Must match the exact field role and be directly insertable."]);

    /// <summary>
    /// Positional pass-through to the record constructor; it omits FieldId and Surface, so every
    /// spec built here gets the "*" defaults.
    /// </summary>
    private static FieldSemanticSpec Spec(
        AiAssistFieldType type,
        string role,
        string intent,
        SparkleAudience audience,
        SparklePerspective perspective,
        string expected,
        string structure,
        int minItems,
        int maxItems,
        int maxLength,
        IReadOnlyList<string> relevant,
        IReadOnlyList<string> excluded,
        IReadOnlyList<string> forbidden,
        IReadOnlyList<string> validation) => new(type, role, intent, audience, perspective, expected, structure, minItems, maxItems, maxLength, relevant, excluded, forbidden, validation);

    /// <summary>
    /// Decides whether the request targets open questions by inspecting the material type text. An
    /// empty result, when no type is known at all, never matches, so the request keeps the standard
    /// MaterialIdeas spec.
    /// </summary>
    private static bool IsOpenQuestions(AiInlineAssistRequest request)
    {
        // Prefers TeachingContext.MaterialType and falls back to ArtifactType when the context or
        // its MaterialType is null, then to empty. Hyphens, underscores and spaces are stripped so
        // spelling variants compare alike: "open-ended questions" becomes "openendedquestions" and
        // "Open_Questions" becomes "OpenQuestions".
        var value = (request.TeachingContext?.MaterialType ?? request.ArtifactType ?? string.Empty).Replace("-", string.Empty, StringComparison.Ordinal).Replace("_", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
        // Both substrings are needed because "openendedquestions" does not contain
        // "OpenQuestions". The check is case-insensitive and by substring, so a longer value such
        // as "OpenQuestionsWorksheet" also matches.
        return value.Contains("OpenQuestions", StringComparison.OrdinalIgnoreCase) || value.Contains("OpenEndedQuestions", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Built once during static initialization and exposed only as IReadOnlyDictionary. The
    /// indexer-style initializer means a repeated key would silently overwrite the earlier entry
    /// instead of throwing. Title has the tightest cap, 140 characters with exactly one item.
    /// </summary>
    private static readonly IReadOnlyDictionary<AiAssistFieldType, FieldSemanticSpec> Specs = new Dictionary<AiAssistFieldType, FieldSemanticSpec>
    {
        [AiAssistFieldType.Title] = Spec(AiAssistFieldType.Title, "artifact_title", "Name the current artifact concisely.", SparkleAudience.Teacher, SparklePerspective.NeutralLabel, "The title only.", "One short line.", 1, 1, 140, ["artifact type", "topic", "learning purpose", "subject"], ["implementation details", "unrelated source content"], ["explanatory prose", "headings", "preamble"], ["Must be a concise title, not a paragraph."]),
        [AiAssistFieldType.LearningObjective] = Objective(AiAssistFieldType.LearningObjective, "learning_objectives"),
        [AiAssistFieldType.LessonObjective] = Objective(AiAssistFieldType.LessonObjective, "lesson_objectives"),
        [AiAssistFieldType.SuccessCriteria] = Objective(AiAssistFieldType.SuccessCriteria, "success_criteria") with { Intent = "Formulate concrete, observable success criteria that demonstrate attainment of the learning objectives. Do not restate the learning objectives.", ExpectedOutput = "Specific, observable, teacher-facing success criteria that can be used to check evidence of successful learning." },
        [AiAssistFieldType.EvaluationObjective] = Objective(AiAssistFieldType.EvaluationObjective, "evaluation_objectives") with { Intent = "Formulate concise evaluation objectives describing the knowledge, skills or competencies the teacher should be able to observe or assess.", ExpectedOutput = "Observable, content-specific evaluation objectives, not scores, grades or final judgments." },
        [AiAssistFieldType.GenerationBrief] = Spec(AiAssistFieldType.GenerationBrief, "generation_brief", "Describe what NorraVio's generator should create and, when useful, how it should create it.", SparkleAudience.MaterialGenerator, SparklePerspective.TeacherToGenerator, "A concise natural-language instruction from the teacher to the material generator.", "One instruction or one short paragraph.", 1, 1, 700, ["material type", "subject", "grade", "topic", "learning objectives", "assessment focus", "ideas", "difficulty", "item count", "generation constraints", "lesson or sequence purpose"], ["student-facing directions", "software implementation", "raw application context"], ["completed worksheet", "completed textbook article", "C# or XAML implementation", "parser or JSON-schema commentary", "Student Page heading"], ["Must read as an instruction telling the generator what material to create.", "Must not address students directly unless quoting a requested constraint."]),
        [AiAssistFieldType.GenerationPrompt] = Spec(AiAssistFieldType.GenerationPrompt, "generation_prompt", "Create a concise prompt for the selected generation tool without generating the requested artifact itself.", SparkleAudience.MaterialGenerator, SparklePerspective.TeacherToGenerator, "A directly usable generation prompt grounded in the teaching purpose and selected tool options.", "One compact prompt or short paragraph.", 1, 1, 900, ["artifact purpose", "topic", "grade", "subject", "style", "selected generation options"], ["software implementation", "unrelated source content"], ["the generated artifact itself", "implementation commentary", "page wrappers"], ["Must instruct the selected generator what to create.", "Must remain concise and educationally relevant."]),
        [AiAssistFieldType.ImagePrompt] = Spec(AiAssistFieldType.ImagePrompt, "image_generation_prompt", "Create a concise image-generation prompt grounded in the teaching topic, grade, visual purpose and selected style without generating the image or explanatory classroom prose.", SparkleAudience.MaterialGenerator, SparklePerspective.TeacherToGenerator, "A directly usable image prompt describing the intended educational visual.", "One compact visual-generation prompt.", 1, 1, 900, ["teaching topic", "grade", "subject", "visual purpose", "style", "selected image options"], ["software implementation", "unrelated source content"], ["the generated image", "lesson explanation", "implementation commentary", "page wrappers"], ["Must describe the visual to generate.", "Must be concise, concrete and educationally appropriate."]),
        [AiAssistFieldType.MaterialIdeas] = Spec(AiAssistFieldType.MaterialIdeas, "material_ideas", "Suggest concrete content or task ideas that could be included in the selected material.", SparkleAudience.Teacher, SparklePerspective.TeacherNotes, "Compact, concrete material ideas rather than the finished material.", "Two to six short lines when empty; minimally complete existing ideas otherwise.", 2, 6, 700, ["material type", "topic", "learning objectives", "grade", "subject"], ["software implementation", "unrelated source content"], ["finished material", "implementation commentary"], ["Ideas must be concrete and usable in the generation workflow."]),
        [AiAssistFieldType.StudentInstruction] = Spec(AiAssistFieldType.StudentInstruction, "student_instruction", "Tell students what to do on the material.", SparkleAudience.Student, SparklePerspective.StudentFacing, "Direct, age-appropriate student-facing directions.", "One or more concise imperative sentences.", 1, 4, 600, ["task", "grade", "subject", "material content"], ["software implementation"], ["teacher-to-generator brief", "implementation commentary"], ["Must address the student task directly."]),
        [AiAssistFieldType.TeacherInstruction] = Spec(AiAssistFieldType.TeacherInstruction, "teacher_instruction", "Give the teacher a concise practical instruction.", SparkleAudience.Teacher, SparklePerspective.TeacherNotes, "Practical teacher-facing guidance.", "One short instruction or paragraph.", 1, 3, 600, ["lesson purpose", "method", "grade", "subject"], ["software implementation"], ["student-facing directions", "implementation commentary"], ["Must be useful to the teacher in this exact field."]),
        [AiAssistFieldType.TaskInstruction] = Spec(AiAssistFieldType.TaskInstruction, "task_instruction", "State what is to be done in a task.", SparkleAudience.Student, SparklePerspective.StudentFacing, "Directly insertable task directions.", "One to three concise sentences.", 1, 3, 600, ["task content", "grade", "subject"], ["software implementation"], ["generator commentary"], ["Must describe the task action clearly."]),
        [AiAssistFieldType.Method] = Simple(AiAssistFieldType.Method, "teaching_method", "Suggest a suitable teaching method.", 400),
        [AiAssistFieldType.ActivityDescription] = Simple(AiAssistFieldType.ActivityDescription, "activity_description", "Describe the intended learning activity.", 700),
        [AiAssistFieldType.DidacticRemark] = Simple(AiAssistFieldType.DidacticRemark, "didactic_purpose", "Add a short, practical didactic note for the teacher.", 600),
        [AiAssistFieldType.DifferentiationNote] = Simple(AiAssistFieldType.DifferentiationNote, "differentiation", "Suggest a concrete differentiation or support approach.", 600),
        [AiAssistFieldType.AssessmentCriterion] = Spec(AiAssistFieldType.AssessmentCriterion, "assessment_focus", "Identify the knowledge, skills or competencies this artifact should practise or assess.", SparkleAudience.Teacher, SparklePerspective.TeacherNotes, "Concise assessment-focus items.", "Two to six short lines when empty.", 2, 6, 700, ["subject", "grade", "topic", "learning objectives", "material type"], ["software implementation"], ["generic topic article", "completed exercise"], ["Each item must name assessable content or an observable competency."]),
        [AiAssistFieldType.FeedbackNote] = Simple(AiAssistFieldType.FeedbackNote, "teacher_feedback_note", "Write one short professional reviewer note without grades, scores or decisions.", 600),
        [AiAssistFieldType.PlanningNote] = Simple(AiAssistFieldType.PlanningNote, "planning_note", "Draft or complete a concise teacher-facing planning note grounded in the current lesson, sequence or worksheet.", 900),
        [AiAssistFieldType.PlanningCell] = Simple(AiAssistFieldType.PlanningCell, "planning_cell", "Complete this planning cell according to its row and column role while preserving neighboring planning decisions.", 700),
        [AiAssistFieldType.TeacherEvaluationComment] = Simple(AiAssistFieldType.TeacherEvaluationComment, "teacher_evaluation_comment", "Propose a concise teacher-review draft based only on supplied evidence; do not grade, decide or finalize.", 900) with { ForbiddenOutput = ["automatic grade", "score", "final decision", "claim of teacher approval"], ValidationRules = ["Must remain a visibly reviewable teacher draft.", "Must not invent evidence or imply final approval."] },
        [AiAssistFieldType.TeacherReportComment] = Simple(AiAssistFieldType.TeacherReportComment, "teacher_report_comment", "Propose a concise professional report comment for teacher review based only on supplied evidence.", 1000) with { ForbiddenOutput = ["invented evidence", "claim of teacher approval", "automatic publication"], ValidationRules = ["Must remain editable and require teacher confirmation.", "Must not introduce unsupported facts."] },
        [AiAssistFieldType.GenericShortText] = Simple(AiAssistFieldType.GenericShortText, "selected_or_short_text", "Help locally with the selected or short editable text while preserving its function.", 800)
    };
}
