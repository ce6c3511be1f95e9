/*
 * Mutable description of one AI task, covering which classroom, lesson or material it concerns,
 * pedagogical and language settings, output options, privacy flags, model and context requests,
 * attachments and free-form parameters. It holds no logic: every member is an auto-property with
 * an initializer or its type's default. Attachments and Parameters start as empty collections, so
 * they are not null unless a caller assigns null.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class AiTaskRequest
{
    /// <summary>
    /// Each instance gets a new GUID string by default, so separately built requests get distinct
    /// Ids unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public AiTaskKind TaskKind { get; set; }
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public LessonSparkleEditorSnapshot? LessonEditorSnapshot { get; set; }
    public string? MaterialId { get; set; }
    public string? WorksheetId { get; set; }
    public string? EvaluationId { get; set; }
    public string? LearningObjective { get; set; }
    public string? EvaluationObjectives { get; set; }
    public string? Subject { get; set; }
    public string? TargetGroup { get; set; }
    public string? ClassroomName { get; set; }
    public string? GradeLevel { get; set; }
    public string? InstitutionType { get; set; }
    public string? PerformanceLevel { get; set; }
    public string? InstructionLanguage { get; set; }
    /// <summary>
    /// Override codes, resolved names and the final contract are separate properties, and nothing
    /// here derives one from another.
    /// </summary>
    public string? YourLanguageCodeOverride { get; set; }
    public string? StudentInstructionLanguageCodeOverride { get; set; }
    public string? TargetLanguageCodeOverride { get; set; }
    public string? ResolvedYourLanguage { get; set; }
    public string? ResolvedStudentInstructionLanguage { get; set; }
    public string? ResolvedTargetLanguage { get; set; }
    public ResolvedLanguageContract? FinalResolvedLanguageContract { get; set; }
    public string? AddressingMode { get; set; }
    public string? FormalityLevel { get; set; }
    public string? SchoolYear { get; set; }
    public string? Term { get; set; }
    public string? SequenceTitle { get; set; }
    public string? LessonTitle { get; set; }
    public string? ApproximateAgeRange { get; set; }
    public string? DifficultyLevel { get; set; }
    /// <summary>
    /// ThinkingMode and UserInstructions default to empty strings rather than null, unlike the
    /// nullable text fields around them.
    /// </summary>
    public string ThinkingMode { get; set; } = string.Empty;
    public string UserInstructions { get; set; } = string.Empty;
    public string? Tone { get; set; }
    public string? OutputFormat { get; set; }
    public int RequestedItemCount { get; set; }
    public int? SecondaryItemCount { get; set; }
    public string? ItemsText { get; set; }
    public string? MustHave { get; set; }
    public string? MustNotHave { get; set; }
    public bool IncludeFocus { get; set; }
    public bool FocusVisibleToStudents { get; set; }
    /// <summary>
    /// Student page and didactic-remark production default on, while solutions, teacher notes and
    /// remark inclusion default off.
    /// </summary>
    public bool IncludeStudentPage { get; set; } = true;
    public bool IncludeSolutions { get; set; }
    public bool IncludeTeacherNotes { get; set; }
    public bool IncludeDidacticRemarks { get; set; }
    public bool ProduceDidacticRemarks { get; set; } = true;
    public string FullSentenceAnswerReason { get; set; } = string.Empty;
    public bool RequireFullSentenceAnswers { get; set; }
    /// <summary>
    /// Every student-data and external-provider flag starts false and DataSafetyLevel starts as
    /// TeacherMaterial, so a request is marked as carrying student content only when a caller sets
    /// them.
    /// </summary>
    public bool ContainsStudentData { get; set; }
    public bool ContainsRawStudentInput { get; set; }
    public bool PrivacyPassCompleted { get; set; }
    public string DataSafetyLevel { get; set; } = "TeacherMaterial";
    public bool ContainsSensitiveStudentSupportData { get; set; }
    public bool AllowStudentDataEldeNor { get; set; }
    public bool AllowExternalProvider { get; set; }
    public AiPromptVerbosity PromptVerbosity { get; set; }
    public bool ContextStateMutationAllowed { get; set; }
    public ContextBundle? PromptContextBundleOverride { get; set; }
    public bool IsRepairAttempt { get; set; }
    public bool RepairUsedOriginalContext { get; set; }
    public bool RepairExpandedContext { get; set; }
    public NorraVio.Models.AiTaskModality Modality { get; set; }
    public NorraVio.Models.VisionTaskKind? VisionKind { get; set; }
    public NorraVio.Models.VisionDetailLevel? RequestedVisionDetailLevel { get; set; }
    public string RequestedTextProfileId { get; set; } = string.Empty;
    public string RequestedVisionProfileId { get; set; } = string.Empty;
    public Runtime.ModelTier RequestedModelTier { get; set; }
    public string ModelRequirementReason { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, as the same-named property on AiProviderOptions does.
    /// </summary>
    public bool AllowModelSwitch { get; set; } = true;
    public int RequestedContextSize { get; set; }
    public string? PrivacyPassReportId { get; set; }
    public List<AiInputAttachment> Attachments { get; set; } = [];
    public PedagogicalGenerationContext? PedagogicalContext { get; set; }
    /// <summary>
    /// Starts empty, and keys compare with the default string comparer, so names that differ only
    /// in case are distinct entries.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = [];
}
