/*
 * Maps each artifact semantic type to a fixed spec giving its role name, audience, purpose, the
 * text transforms allowed on it, what a rewrite must keep intact and what an evaluation judges.
 * The table is built once, in a static dictionary, from the private Spec helper and three shared
 * transform arrays. Get reads the spec for one type and All reads every spec. FromMaterialPartKind
 * turns a material part's kind string into a semantic type, and that type can then be looked up
 * with Get. No code in this class writes to the table after it is initialized.
 */
namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Describes one artifact type. AllowedTransforms lists the operations offered for that type.
/// Invariants holds English phrases such as "preserve facts" that name what must stay intact, and
/// EvaluationCriteria holds the points an evaluation looks at. PreferPreviewBeforeReplace and
/// IsStructured default to false, so a positional construction that leaves them out gets neither
/// flag.
/// </summary>
public sealed record ArtifactSemanticSpec(
    AiArtifactSemanticType ArtifactType,
    string SemanticRole,
    SparkleAudience Audience,
    string Purpose,
    IReadOnlyList<AiTextTransform> AllowedTransforms,
    IReadOnlyList<string> Invariants,
    IReadOnlyList<string> EvaluationCriteria,
    bool PreferPreviewBeforeReplace = false,
    bool IsStructured = false);

public static class ArtifactSemanticCatalog
{
    /// <summary>
    /// Used by GeneratedStudentContent and GeneratedStudentInstruction. It includes MakeEasier and
    /// MakeHarder but not GrammarSpelling. Both specs hold this same array instance, so a change
    /// here applies to both of them.
    /// </summary>
    private static readonly AiTextTransform[] StudentTransforms =
    {
        AiTextTransform.Improve,
        AiTextTransform.Rephrase,
        AiTextTransform.Shorten,
        AiTextTransform.Expand,
        AiTextTransform.MakeEasier,
        AiTextTransform.MakeHarder,
        AiTextTransform.Translate,
        AiTextTransform.Evaluate
    };

    /// <summary>
    /// This is the student set without MakeEasier and MakeHarder. GeneratedTeacherNote,
    /// GeneratedDidacticRemarks and TeacherNote share it, so none of these teacher-facing types
    /// allows a difficulty change.
    /// </summary>
    private static readonly AiTextTransform[] TeacherTransforms =
    {
        AiTextTransform.Improve,
        AiTextTransform.Rephrase,
        AiTextTransform.Shorten,
        AiTextTransform.Expand,
        AiTextTransform.Translate,
        AiTextTransform.Evaluate
    };

    /// <summary>
    /// This is the student set plus GrammarSpelling, and it is the only place GrammarSpelling
    /// appears. The grammar and spelling pass is therefore allowed only for SourceText, Transcript,
    /// the three Communication types, ReportText, EvaluationNarrative, ImportedText and
    /// GenericProse.
    /// </summary>
    private static readonly AiTextTransform[] ProseTransforms =
    {
        AiTextTransform.Improve,
        AiTextTransform.GrammarSpelling,
        AiTextTransform.Rephrase,
        AiTextTransform.Shorten,
        AiTextTransform.Expand,
        AiTextTransform.MakeEasier,
        AiTextTransform.MakeHarder,
        AiTextTransform.Translate,
        AiTextTransform.Evaluate
    };

    /// <summary>
    /// Each key must equal the spec's first argument. The indexer-style initializer silently
    /// overwrites a duplicate key instead of throwing. Nine entries set preview: these are the
    /// ProseTransforms types except GenericProse, plus StructuredMaterialPackage. Only
    /// StructuredMaterialPackage sets structured, and it alone allows Vary while leaving out
    /// Improve, Rephrase and Expand. Every entry allows Translate and Evaluate. The Student
    /// audience covers only generated content, instructions, question sets, vocabulary and
    /// CommunicationStudent.
    /// </summary>
    private static readonly IReadOnlyDictionary<AiArtifactSemanticType, ArtifactSemanticSpec> Specs =
        new Dictionary<AiArtifactSemanticType, ArtifactSemanticSpec>
        {
            [AiArtifactSemanticType.GeneratedStudentContent] = Spec(AiArtifactSemanticType.GeneratedStudentContent, "generated_student_content", SparkleAudience.Student, "Student-facing generated educational content.", StudentTransforms, ["preserve subject facts", "preserve student-facing purpose"], ["clarity", "age appropriateness", "difficulty", "alignment with objectives", "student usability"]),
            [AiArtifactSemanticType.GeneratedStudentInstruction] = Spec(AiArtifactSemanticType.GeneratedStudentInstruction, "generated_student_instruction", SparkleAudience.Student, "Directions telling students what to do.", StudentTransforms, ["preserve required task action", "remain directly actionable"], ["clarity", "age appropriateness", "ambiguity", "completeness"]),
            [AiArtifactSemanticType.GeneratedQuestionSet] = Spec(AiArtifactSemanticType.GeneratedQuestionSet, "generated_question_set", SparkleAudience.Student, "A set of student-facing questions or tasks.", [AiTextTransform.Improve, AiTextTransform.Rephrase, AiTextTransform.MakeEasier, AiTextTransform.MakeHarder, AiTextTransform.Translate, AiTextTransform.Evaluate], ["preserve question-answer consistency", "preserve requested item structure"], ["clarity", "difficulty", "coverage", "ambiguity", "alignment with objectives"]),
            [AiArtifactSemanticType.GeneratedSolution] = Spec(AiArtifactSemanticType.GeneratedSolution, "generated_solution", SparkleAudience.Teacher, "A correct solution or answer key.", [AiTextTransform.Improve, AiTextTransform.Rephrase, AiTextTransform.Shorten, AiTextTransform.Expand, AiTextTransform.Translate, AiTextTransform.Evaluate], ["preserve correctness", "do not turn into student instructions", "preserve answer mapping"], ["correctness", "precision", "completeness", "consistency with tasks"]),
            [AiArtifactSemanticType.GeneratedTeacherNote] = Spec(AiArtifactSemanticType.GeneratedTeacherNote, "generated_teacher_note", SparkleAudience.Teacher, "Professional teacher-facing implementation guidance.", TeacherTransforms, ["remain teacher-facing", "preserve practical intent"], ["clarity", "pedagogical usefulness", "precision", "actionability"]),
            [AiArtifactSemanticType.GeneratedDidacticRemarks] = Spec(AiArtifactSemanticType.GeneratedDidacticRemarks, "generated_didactic_remarks", SparkleAudience.Teacher, "Teacher-facing pedagogical rationale and guidance.", TeacherTransforms, ["remain teacher-facing", "preserve pedagogical intent"], ["pedagogical clarity", "usefulness", "precision", "alignment with objectives"]),
            [AiArtifactSemanticType.GeneratedWarning] = Spec(AiArtifactSemanticType.GeneratedWarning, "generated_warning", SparkleAudience.Teacher, "A warning about limitations, uncertainty or required teacher attention.", [AiTextTransform.Improve, AiTextTransform.Rephrase, AiTextTransform.Shorten, AiTextTransform.Translate, AiTextTransform.Evaluate], ["preserve warning meaning", "preserve severity", "do not conceal uncertainty"], ["clarity", "severity", "actionability"]),
            [AiArtifactSemanticType.GeneratedVocabulary] = Spec(AiArtifactSemanticType.GeneratedVocabulary, "generated_vocabulary", SparkleAudience.Student, "A vocabulary or focus-item list.", [AiTextTransform.Improve, AiTextTransform.MakeEasier, AiTextTransform.MakeHarder, AiTextTransform.Translate, AiTextTransform.Evaluate], ["preserve item boundaries", "preserve subject terminology"], ["relevance", "level appropriateness", "accuracy"]),
            [AiArtifactSemanticType.SourceText] = Spec(AiArtifactSemanticType.SourceText, "source_text", SparkleAudience.Teacher, "Educational source text.", ProseTransforms, ["preserve facts", "preserve source meaning"], ["clarity", "structure", "language quality"], preview: true),
            [AiArtifactSemanticType.Transcript] = Spec(AiArtifactSemanticType.Transcript, "transcript", SparkleAudience.Teacher, "Recognized audio, OCR or vision transcript.", ProseTransforms, ["preserve uncertain segments", "do not invent missing speech or text"], ["coherence", "obvious recognition issues", "missing structure", "uncertain segments"], preview: true),
            [AiArtifactSemanticType.TeacherNote] = Spec(AiArtifactSemanticType.TeacherNote, "teacher_note", SparkleAudience.Teacher, "Teacher-authored professional note.", TeacherTransforms, ["preserve intent", "remain teacher-facing"], ["clarity", "precision", "actionability"]),
            [AiArtifactSemanticType.CommunicationStudent] = Spec(AiArtifactSemanticType.CommunicationStudent, "communication_student", SparkleAudience.Student, "Communication addressed to students.", ProseTransforms, ["preserve message", "preserve respectful tone"], ["clarity", "tone", "age appropriateness"], preview: true),
            [AiArtifactSemanticType.CommunicationParent] = Spec(AiArtifactSemanticType.CommunicationParent, "communication_parent", SparkleAudience.Teacher, "Professional communication addressed to parents or guardians.", ProseTransforms, ["preserve facts", "preserve professional tone", "do not invent student evidence"], ["clarity", "tone", "professionalism", "accessibility"], preview: true),
            [AiArtifactSemanticType.CommunicationColleague] = Spec(AiArtifactSemanticType.CommunicationColleague, "communication_colleague", SparkleAudience.Teacher, "Professional communication addressed to colleagues.", ProseTransforms, ["preserve facts", "preserve professional purpose"], ["clarity", "tone", "actionability"], preview: true),
            [AiArtifactSemanticType.ReportText] = Spec(AiArtifactSemanticType.ReportText, "report_text", SparkleAudience.Teacher, "Teacher-reviewed report narrative.", ProseTransforms, ["preserve evidence", "do not invent facts", "require teacher review"], ["clarity", "tone", "evidence grounding", "completeness"], preview: true),
            [AiArtifactSemanticType.EvaluationNarrative] = Spec(AiArtifactSemanticType.EvaluationNarrative, "evaluation_narrative", SparkleAudience.Teacher, "Teacher-reviewed evaluation narrative.", ProseTransforms, ["preserve evidence", "do not add grades or decisions", "require teacher review"], ["clarity", "evidence grounding", "professional tone"], preview: true),
            [AiArtifactSemanticType.ImportedText] = Spec(AiArtifactSemanticType.ImportedText, "imported_text", SparkleAudience.Teacher, "Imported text artifact.", ProseTransforms, ["preserve facts", "preserve meaning"], ["clarity", "structure", "language quality"], preview: true),
            [AiArtifactSemanticType.GenericProse] = Spec(AiArtifactSemanticType.GenericProse, "generic_prose", SparkleAudience.Teacher, "Existing prose without a more specific semantic role.", ProseTransforms, ["preserve meaning", "preserve artifact purpose"], ["clarity", "structure", "language quality"]),
            [AiArtifactSemanticType.StructuredMaterialPackage] = Spec(AiArtifactSemanticType.StructuredMaterialPackage, "structured_material_package", SparkleAudience.Teacher, "A complete material package with typed parts.", [AiTextTransform.MakeEasier, AiTextTransform.MakeHarder, AiTextTransform.Shorten, AiTextTransform.Translate, AiTextTransform.Vary, AiTextTransform.Evaluate], ["preserve part boundaries", "preserve solution consistency", "do not flatten the package"], ["structure", "part consistency", "difficulty", "alignment with objectives"], preview: true, structured: true)
        };

    /// <summary>
    /// A type with no entry in Specs throws KeyNotFoundException; there is no fallback. For
    /// example, Get(AiArtifactSemanticType.Transcript) returns role "transcript" with the Teacher
    /// audience, ProseTransforms and PreferPreviewBeforeReplace set to true.
    /// </summary>
    public static ArtifactSemanticSpec Get(AiArtifactSemanticType type) => Specs[type];

    /// <summary>
    /// Yields the 19 registered specs in the dictionary's enumeration order, which Dictionary does
    /// not guarantee.
    /// </summary>
    public static IEnumerable<ArtifactSemanticSpec> All => Specs.Values;

    /// <summary>
    /// Part kinds are matched by exact, case-sensitive comparison. Null, an empty string, a
    /// differently cased name such as "solution" or any unlisted kind falls through to
    /// GenericProse. Every possible result has an entry in Specs, so passing it to Get cannot
    /// throw. For example, "Warnings" gives GeneratedWarning, whose spec keeps severity and allows
    /// neither Expand nor MakeEasier.
    /// </summary>
    public static AiArtifactSemanticType FromMaterialPartKind(string? partKind) =>
        partKind switch
        {
            "StudentPage" => AiArtifactSemanticType.GeneratedStudentContent,
            "StudentInstruction" => AiArtifactSemanticType.GeneratedStudentInstruction,
            "Questions" => AiArtifactSemanticType.GeneratedQuestionSet,
            "Solution" => AiArtifactSemanticType.GeneratedSolution,
            "TeacherNotes" => AiArtifactSemanticType.GeneratedTeacherNote,
            "DidacticRemarks" => AiArtifactSemanticType.GeneratedDidacticRemarks,
            "Warnings" => AiArtifactSemanticType.GeneratedWarning,
            "Vocabulary" => AiArtifactSemanticType.GeneratedVocabulary,
            _ => AiArtifactSemanticType.GenericProse
        };

    /// <summary>
    /// Passes its arguments in order to the record constructor, mapping preview to
    /// PreferPreviewBeforeReplace and structured to IsStructured. Both default to false, so a row
    /// that leaves them out gets neither flag.
    /// </summary>
    private static ArtifactSemanticSpec Spec(
        AiArtifactSemanticType type,
        string role,
        SparkleAudience audience,
        string purpose,
        IReadOnlyList<AiTextTransform> transforms,
        IReadOnlyList<string> invariants,
        IReadOnlyList<string> evaluationCriteria,
        bool preview = false,
        bool structured = false) =>
        new(type, role, audience, purpose, transforms, invariants, evaluationCriteria, preview, structured);
}
