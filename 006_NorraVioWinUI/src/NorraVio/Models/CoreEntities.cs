/*
 * Plain data classes for the app's stored records: user profile and settings, licensing and
 * modules, classrooms, plans, materials, artifacts, students, evaluations, communication drafts,
 * tools and AI workflow runs. Most derive from EntityBase, which adds creation and update
 * timestamps to a string Id. A few implement IEntity directly and carry either just a CreatedAt or
 * no timestamp at all. Records point to each other through string Id fields such as UserProfileId,
 * ClassroomId or ArtifactId, not object references. The exceptions are the Parts, Activities and
 * Issues lists. Only Classroom and Material have computed members.
 */
namespace NorraVio.Models;

/// <summary>
/// Base for most records. Id defaults to an empty string rather than null, so a new instance has no
/// identity until one is assigned. Both timestamps start at default(DateTime), and nothing in this
/// class sets them.
/// </summary>
public abstract class EntityBase : IEntity
{
    public string Id { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Minimal IEntity that holds only an Id, with no timestamps; unlike EntityBase it is sealed and
/// concrete.
/// </summary>
public sealed class EntityLite : IEntity
{
    public string Id { get; set; } = "";
}

/// <summary>
/// UiLanguage defaults to "en". The Last* fields hold Ids of the most recently used subject,
/// classroom, sequence and lesson, and stay null until set.
/// </summary>
public sealed class UserProfile : EntityBase
{
    public string DisplayName { get; set; } = "";
    public string UiLanguage { get; set; } = "en";
    public string? CountryCode { get; set; }
    public string? RegionCode { get; set; }
    public LicenseTier LicenseTier { get; set; }
    public string? DefaultSubjectId { get; set; }
    public string? LastSubjectId { get; set; }
    public string? LastClassroomId { get; set; }
    public string? LastSequenceId { get; set; }
    public string? LastLessonId { get; set; }
}

/// <summary>
/// Linked to its profile by UserProfileId. IsDefault is a plain flag stored on each location.
/// </summary>
public sealed class StorageLocation : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string Label { get; set; } = "";
    public string BasePath { get; set; } = "";
    public StorageType StorageType { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>
/// Pairs a stable FolderKey with an English default name, a localized name and a relative path
/// template. The template text is stored as is and is not expanded here.
/// </summary>
public sealed class FolderDefinition : EntityBase
{
    public string FolderKey { get; set; } = "";
    public string DefaultEnglishName { get; set; } = "";
    public string LocalizedName { get; set; } = "";
    public string RelativePathTemplate { get; set; } = "";
}

/// <summary>
/// Defaults apply to a freshly constructed instance: theme "system", assistant and tooltips on,
/// offline-only on, auto-save off, export "docx" and performance "balanced". The model names and
/// StorageLocationId stay null until chosen.
/// </summary>
public sealed class AppSettings : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string Theme { get; set; } = "system";
    public bool AutoSaveEnabled { get; set; }
    public bool AssistantEnabled { get; set; } = true;
    public bool AssistantTooltipsEnabled { get; set; } = true;
    public bool OfflineOnly { get; set; } = true;
    public string? DefaultTextModel { get; set; }
    public string? DefaultImageModel { get; set; }
    public string? DefaultTtsModel { get; set; }
    public string DefaultExportFormat { get; set; } = "docx";
    public string PerformanceMode { get; set; } = "balanced";
    public string? StorageLocationId { get; set; }
}

/// <summary>
/// Only a hash field exists for the key. IsActive starts true and the three nullable dates start
/// null, so a new instance reads as active with no recorded limits.
/// </summary>
public sealed class LicenseInfo : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string? LicenseKeyHash { get; set; }
    public string LicenseType { get; set; } = "";
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ValidUntil { get; set; }
    public DateTime? UpdateUntil { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Catalog entry identified by ModuleKey; IsActive defaults to true and Description may be null.
/// </summary>
public sealed class Module : EntityBase
{
    public string ModuleKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LocalizedName { get; set; } = "";
    public ModuleType ModuleType { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Description { get; set; }
}

/// <summary>
/// Join record between a profile and a module by their Ids. A null ExpiresAt means no end date is
/// recorded.
/// </summary>
public sealed class UserModuleAccess : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string ModuleId { get; set; } = "";
    public UserModuleAccessType AccessType { get; set; }
    public DateTime ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// All preference fields are free-form strings with no format imposed here; every field except
/// Title may be null.
/// </summary>
public sealed class TeacherStyleProfile : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? TonePreferences { get; set; }
    public string? DifficultyPreferences { get; set; }
    public string? LayoutPreferences { get; set; }
    public string? LanguagePreferences { get; set; }
    public string? DidacticPreferences { get; set; }
    public string? AssessmentPreferences { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// The only entity here with derived display text. IdentityLine, InstitutionLine,
/// StudentSummaryLine, OverviewSummaryLine and TermDisplayText are get-only. They are recomputed on
/// every read from the stored fields, so they cannot go stale and cannot be assigned.
/// </summary>
public sealed class Classroom : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SubjectId { get; set; } = "";
    public string? GradeLevel { get; set; }
    public string? SchoolType { get; set; }
    public AcademicLevel AcademicLevel { get; set; }
    public string? CountryCode { get; set; }
    public string? RegionCode { get; set; }
    public string? Country { get; set; }
    public string? SchoolAuthority { get; set; }
    public string? InstitutionType { get; set; }
    public string? SchoolYear { get; set; }
    public string? Term { get; set; }
    public string? PerformanceLevel { get; set; }
    public string? SupportProfile { get; set; }
    public string? LanguageEducationMode { get; set; }
    public string? InstructionLanguage { get; set; }
    public string? YourLanguageCode { get; set; }
    public string? StudentInstructionLanguageCode { get; set; }
    public string? TargetLanguageCode { get; set; }
    public string? AddressingMode { get; set; }
    public string? FormalityLevel { get; set; }
    public string? AvailableSoldeRends { get; set; }
    public string? ExcludedSoldeRends { get; set; }
    public string? SoldeRendsNote { get; set; }
    public string? CurriculumProfileId { get; set; }
    public string? TeacherStyleProfileId { get; set; }
    public string? Notes { get; set; }
    public bool IsArchived { get; set; }

    /// <summary>
    /// Example: SubjectId "math", GradeLevel null and SchoolYear " 7B " give "math · 7B". Blank
    /// parts are dropped and the kept parts are trimmed.
    /// </summary>
    public string IdentityLine => JoinNonEmpty(SubjectId, GradeLevel, SchoolYear);

    /// <summary>
    /// Yields an empty string when both InstitutionType and PerformanceLevel are null or blank,
    /// which OverviewSummaryLine tests for.
    /// </summary>
    public string InstitutionLine => JoinNonEmpty(InstitutionType, PerformanceLevel);

    /// <summary>
    /// These counts and summaries are stored values set from outside. They are not computed from
    /// Student records in this class.
    /// </summary>
    public int StudentCount { get; set; }
    public int DifferentiationSupportCount { get; set; }
    public string? DifferentiationSummary { get; set; }
    public string? StudentSummaryHash { get; set; }
    public DateTime? StudentSummaryUpdatedAt { get; set; }

    public string StudentSummaryLine
    {
        get
        {
            // Singular only for exactly 1. A count of 0 gives "0 students", and a negative count
            // is printed as is.
            var students = StudentCount == 1 ? "1 student" : $"{StudentCount} students";
            // Three wordings: 0 gives "no support profiles", 1 gives "1 support profile", and any
            // other value gives the number plus "support profiles". For example, 12 students and 0
            // support gives "12 students | no support profiles".
            var support = DifferentiationSupportCount == 0
                ? "no support profiles"
                : DifferentiationSupportCount == 1
                    ? "1 support profile"
                    : $"{DifferentiationSupportCount} support profiles";
            return $"{students} | {support}";
        }
    }

    public string OverviewSummaryLine
    {
        get
        {
            // Example: InstitutionLine "school · high" with StudentSummaryLine "1 student | 1
            // support profile" gives "school · high | 1 student | 1 support profile". When
            // InstitutionLine is blank, only the student summary is returned, so no leading
            // separator appears.
            return string.IsNullOrWhiteSpace(InstitutionLine)
                ? StudentSummaryLine
                : $"{InstitutionLine} | {StudentSummaryLine}";
        }
    }

    /// <summary>
    /// "Full year" in any letter case maps to an empty string, and so does a null Term. The match
    /// is exact apart from case, so " Full year" with a leading space is returned unchanged, as is
    /// any other value such as "Autumn".
    /// </summary>
    public string TermDisplayText => string.Equals(Term, "Full year", StringComparison.OrdinalIgnoreCase) ? string.Empty : Term ?? string.Empty;

    /// <summary>
    /// Null, empty and whitespace-only values are removed before trimming, so value is never null
    /// when Trim runs. No arguments, or all blank arguments, give an empty string.
    /// </summary>
    private static string JoinNonEmpty(params string?[] values)
    {
        return string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()));
    }
}

/// <summary>
/// Belongs to one classroom by ClassroomId. ContentJson is kept as raw text and is not parsed here.
/// </summary>
public sealed class YearPlan : EntityBase
{
    public string ClassroomId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? SchoolYear { get; set; }
    public string? TermLabel { get; set; }
    public string? CurriculumProfileId { get; set; }
    public string? GoalsText { get; set; }
    public string? OverviewText { get; set; }
    public string? ContentJson { get; set; }
    public PlanStatus Status { get; set; }
    public bool CreatedByAi { get; set; }
}

/// <summary>
/// LessonIndex orders lessons within a sequence and is a plain int with no checks. A null
/// DurationMinutes or LessonDate means the value is not set.
/// </summary>
public sealed class LessonPlan : EntityBase
{
    public string SequenceId { get; set; } = "";
    public string Title { get; set; } = "";
    public int LessonIndex { get; set; }
    public DateTime? LessonDate { get; set; }
    public int? DurationMinutes { get; set; }
    public string? EntryPhase { get; set; }
    public string? InstructionPhase { get; set; }
    public string? PracticePhase { get; set; }
    public string? ClosingPhase { get; set; }
    public string? HomeworkText { get; set; }
    public string? TimeNotes { get; set; }
    public string? ContentJson { get; set; }
    public bool CreatedByAi { get; set; }
}

/// <summary>
/// UserProfileId and SubjectId default to empty strings, while the classroom, sequence and lesson
/// links are optional. SourceMaterialId, together with VariationKind and VariationInstructions,
/// refers to another material by Id.
/// </summary>
public sealed class Material : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public string SubjectId { get; set; } = "";
    public string? SubjectText { get; set; }
    public string? SchoolYear { get; set; }
    public string Title { get; set; } = "";
    public MaterialType MaterialType { get; set; }
    public string? StudioMaterialType { get; set; }
    public string? TargetGroup { get; set; }
    public string? Length { get; set; }
    public string? Tone { get; set; }
    public string? LearningObjective { get; set; }
    public MaterialSourceType SourceType { get; set; }
    public string? LanguageCode { get; set; }
    public string? ContentText { get; set; }
    /// <summary>
    /// Non-null view of ContentText: a null ContentText reads as "". Assignments write straight
    /// through, so setting "" stores "" and not null.
    /// </summary>
    public string Content
    {
        get => ContentText ?? "";
        set => ContentText = value;
    }
    public string? SummaryText { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourcePath { get; set; }
    public double? OcrConfidence { get; set; }
    public string? TagsJson { get; set; }
    public string? MetadataJson { get; set; }
    public string? SourceMaterialId { get; set; }
    public string? VariationKind { get; set; }
    public string? VariationInstructions { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Starts as an empty list, so parts can be added without a null check.
    /// </summary>
    public List<MaterialPart> Parts { get; set; } = [];
}

/// <summary>
/// Implements IEntity directly, with CreatedAt but no UpdatedAt. ChunkIndex orders the chunks of
/// one material, and ContentText defaults to "" rather than null.
/// </summary>
public sealed class MaterialChunk : IEntity
{
    public string Id { get; set; } = "";
    public string MaterialId { get; set; } = "";
    public int ChunkIndex { get; set; }
    public string? Title { get; set; }
    public string ContentText { get; set; } = "";
    public string? KeywordsJson { get; set; }
    public string? EstimatedLevel { get; set; }
    public string? PageReference { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class MaterialCollection : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string? ClassroomId { get; set; }
    public string? SubjectId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
}

/// <summary>
/// Join row placing a material in a collection by Ids, with SortOrder giving its position in that
/// collection.
/// </summary>
public sealed class MaterialCollectionItem : IEntity
{
    public string Id { get; set; } = "";
    public string CollectionId { get; set; } = "";
    public string MaterialId { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Child of an artifact by ArtifactId, ordered by SortOrder. AnswerSchemaJson is stored as raw
/// text.
/// </summary>
public sealed class Activity : EntityBase
{
    public string ArtifactId { get; set; } = "";
    public string ActivityCategory { get; set; } = "";
    public string? ActivitySubtype { get; set; }
    public string? InstructionText { get; set; }
    public string? PromptText { get; set; }
    public string? AnswerSchemaJson { get; set; }
    public string? DifficultyLevel { get; set; }
    public int? EstimatedDurationMinutes { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// VersionNumber starts at 1, and ParentArtifactId may name another artifact by Id. Activities
/// starts as an empty list rather than null.
/// </summary>
public sealed class Artifact : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string? ClassroomId { get; set; }
    public string SubjectId { get; set; } = "";
    public string? SchoolYear { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonPlanId { get; set; }
    public ArtifactType ArtifactType { get; set; }
    public string Title { get; set; } = "";
    public PlanStatus Status { get; set; }
    public int VersionNumber { get; set; } = 1;
    public string? ParentArtifactId { get; set; }
    public string? ContentJson { get; set; }
    public string? PlainTextPreview { get; set; }
    public bool CreatedByAi { get; set; }
    public bool IsArchived { get; set; }
    public List<Activity> Activities { get; set; } = [];
}

/// <summary>
/// Adds worksheet-specific settings to an artifact, joined by ArtifactId.
/// </summary>
public sealed class Worksheet : EntityBase
{
    public string ArtifactId { get; set; } = "";
    public WorksheetMode WorksheetMode { get; set; }
    public string? DifficultyLevel { get; set; }
    public int? EstimatedDurationMinutes { get; set; }
    public string? LayoutTemplateId { get; set; }
    public bool ContainsAnswerKey { get; set; }
    public bool ContainsScoring { get; set; }
}

/// <summary>
/// SourceId is read according to SourceType, and Role records how the source relates to the
/// artifact. There is no UpdatedAt.
/// </summary>
public sealed class ArtifactSourceLink : IEntity
{
    public string Id { get; set; } = "";
    public string ArtifactId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public ArtifactSourceType SourceType { get; set; }
    public ArtifactSourceRole Role { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// The display name, notes and support flags are held only as byte arrays, and this class neither
/// encrypts nor decodes them. DisplayNameEncrypted defaults to an empty array, never null, while
/// the other two may be null.
/// </summary>
public sealed class Student : EntityBase
{
    public string ClassroomId { get; set; } = "";
    public byte[] DisplayNameEncrypted { get; set; } = [];
    public string? StudentCode { get; set; }
    public byte[]? NotesEncrypted { get; set; }
    public byte[]? SupportFlagsEncryptedJson { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// ContentJson is non-null and defaults to an empty string.
/// </summary>
public sealed class EvaluationTemplate : EntityBase
{
    public string ArtifactId { get; set; } = "";
    public EvaluationTemplateType TemplateType { get; set; }
    public string ContentJson { get; set; } = "";
    public bool CreatedByAi { get; set; }
}

/// <summary>
/// Submitted and processed text are byte arrays that may be null, and the file reference is a plain
/// string.
/// </summary>
public sealed class Submission : EntityBase
{
    public string StudentId { get; set; } = "";
    public string ArtifactId { get; set; } = "";
    public SubmissionType SubmissionType { get; set; }
    public byte[]? SubmittedTextEncrypted { get; set; }
    public string? FileReferenceProtected { get; set; }
    public DateTime SubmittedAt { get; set; }
    public byte[]? ProcessedTextEncrypted { get; set; }
    public SubmissionStatus Status { get; set; }
}

/// <summary>
/// Belongs to a result by EvaluationResultId. Description and suggestion are nullable byte arrays,
/// and there is no UpdatedAt.
/// </summary>
public sealed class EvaluationIssue : IEntity
{
    public string Id { get; set; } = "";
    public string EvaluationResultId { get; set; } = "";
    public EvaluationIssueType IssueType { get; set; }
    public SeverityLevel Severity { get; set; }
    public string? LocationReference { get; set; }
    public byte[]? DescriptionEncrypted { get; set; }
    public byte[]? SuggestionEncrypted { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// ReviewRequired starts true, so a new result is marked for review until it is cleared. ScoreValue
/// and ScoreMax are independent nullable numbers with no range check, so any score ratio must
/// handle a null or zero ScoreMax.
/// </summary>
public sealed class EvaluationResult : EntityBase
{
    public string SubmissionId { get; set; } = "";
    public string? EvaluationTemplateId { get; set; }
    public byte[]? OverallFeedbackEncrypted { get; set; }
    public byte[]? StrengthsTextEncrypted { get; set; }
    public byte[]? WeaknessesTextEncrypted { get; set; }
    public double? ScoreValue { get; set; }
    public double? ScoreMax { get; set; }
    public double? ConfidenceLevel { get; set; }
    public bool ReviewRequired { get; set; } = true;
    public bool CreatedByAi { get; set; }
    public List<EvaluationIssue> Issues { get; set; } = [];
}

/// <summary>
/// A dated record for one student in one classroom; every analysis field is a nullable byte array.
/// </summary>
public sealed class StudentProfileSnapshot : IEntity
{
    public string Id { get; set; } = "";
    public string StudentId { get; set; } = "";
    public string ClassroomId { get; set; } = "";
    public DateTime SnapshotDate { get; set; }
    public byte[]? StrengthsEncryptedJson { get; set; }
    public byte[]? WeaknessesEncryptedJson { get; set; }
    public byte[]? TrendSummaryEncrypted { get; set; }
    public byte[]? RecommendedSupportEncryptedJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Holds both plain ContentText and a ContentEncrypted byte array. IsSensitive is a separate flag,
/// and nothing here chooses between the two content fields.
/// </summary>
public sealed class CommunicationDraft : EntityBase
{
    public string UserProfileId { get; set; } = "";
    public string? ClassroomId { get; set; }
    public string? StudentId { get; set; }
    public CommunicationType CommunicationType { get; set; }
    public string Title { get; set; } = "";
    public string? RecipientContext { get; set; }
    public string? Tone { get; set; }
    public string? ContentText { get; set; }
    public byte[]? ContentEncrypted { get; set; }
    public bool IsSensitive { get; set; }
    public bool CreatedByAi { get; set; }
}

public sealed class ToolCategory : EntityBase
{
    public string CategoryKey { get; set; } = "";
    public string LocalizedName { get; set; } = "";
    public string? SubjectId { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// RequiresPro and RequiredModuleId are stored gate values. Nothing in this class checks them
/// against a license or module access.
/// </summary>
public sealed class ToolDefinition : EntityBase
{
    public string ToolKey { get; set; } = "";
    public string LocalizedName { get; set; } = "";
    public string? Description { get; set; }
    public string? SubjectScopeJson { get; set; }
    public string? CategoryId { get; set; }
    public string WorkflowKey { get; set; } = "";
    public bool RequiresPro { get; set; }
    public string? RequiredModuleId { get; set; }
    public string? InputSchemaJson { get; set; }
    public string? OutputSchemaJson { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Implements IEntity directly, with CreatedAt only. Duration and the token estimates are nullable
/// and stay null when not recorded.
/// </summary>
public sealed class AiWorkflowRun : IEntity
{
    public string Id { get; set; } = "";
    public string UserProfileId { get; set; } = "";
    public string? ToolDefinitionId { get; set; }
    public string WorkflowKey { get; set; } = "";
    public string? SubjectId { get; set; }
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? InputJson { get; set; }
    public string? OutputJson { get; set; }
    public string? ModelName { get; set; }
    public ModelMode ModelMode { get; set; }
    public int? DurationMs { get; set; }
    public int? TokenEstimateInput { get; set; }
    public int? TokenEstimateOutput { get; set; }
    public WorkflowRunStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
}
