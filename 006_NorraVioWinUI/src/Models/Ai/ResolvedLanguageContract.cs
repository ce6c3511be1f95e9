using System.Collections.ObjectModel;

namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Optional per-request language overrides from explicit teacher signals.
/// Each property names a fixed output role; <see langword="null"/> means "not
/// stated for this request".
/// </summary>
public sealed record ExplicitLanguageOverrides
{
    /// <summary>Overrides every output role.</summary>
    public string? AllOutputLanguage { get; init; }

    /// <summary>Language of the lesson material.</summary>
    public string? MaterialContentLanguage { get; init; }

    /// <summary>Language of the student instructions.</summary>
    public string? StudentInstructionLanguage { get; init; }

    /// <summary>The language students write in.</summary>
    public string? StudentResponseLanguage { get; init; }

    /// <summary>Language of the answer key.</summary>
    public string? SolutionLanguage { get; init; }

    /// <summary>Language of the source text.</summary>
    public string? SourceLanguage { get; init; }

    /// <summary>Declared target language.</summary>
    public string? TargetLanguage { get; init; }

    /// <summary>Language of the teacher-facing output.</summary>
    public string? TeacherFacingLanguage { get; init; }

    /// <summary><see langword="true"/> when at least one override is present.</summary>
    public bool HasAny =>
        AllOutputLanguage is not null ||
        MaterialContentLanguage is not null ||
        StudentInstructionLanguage is not null ||
        StudentResponseLanguage is not null ||
        SolutionLanguage is not null ||
        SourceLanguage is not null ||
        TargetLanguage is not null ||
        TeacherFacingLanguage is not null;
}

/// <summary>
/// The fully-resolved language decision for one request, with the source of
/// each resolved role.
/// </summary>
public sealed record ResolvedLanguageContract
{
    /// <summary>The class's saved content language.</summary>
    public required string ClassroomBaseLanguage { get; init; }

    /// <summary>Language of the teacher-facing output.</summary>
    public required string TeacherFacingLanguage { get; init; }

    /// <summary>The subject's own language, if any.</summary>
    public string? SubjectLanguage { get; init; }

    /// <summary>Language of the lesson material.</summary>
    public required string MaterialContentLanguage { get; init; }

    /// <summary>Language of the student instructions.</summary>
    public required string StudentInstructionLanguage { get; init; }

    /// <summary>The language students write in.</summary>
    public required string StudentResponseLanguage { get; init; }

    /// <summary>Language of the answer key.</summary>
    public required string SolutionLanguage { get; init; }

    /// <summary>
    /// The source/original-text language of a translation or historical lesson.
    /// </summary>
    public string? SourceLanguage { get; init; }

    /// <summary>
    /// The declared language of the subject or assessment.
    /// </summary>
    public string? TargetLanguage { get; init; }

    /// <summary>The language education mode of the request.</summary>
    public required LanguageEducationMode LanguageEducationMode { get; init; }

    /// <summary>
    /// How <see cref="ResolvedLanguageContract.LanguageEducationMode"/> was
    /// decided — diagnostic context only.
    /// </summary>
    public required string LanguageEducationModeSource { get; init; }

    /// <summary>The explicit per-request overrides that were applied.</summary>
    public ExplicitLanguageOverrides ExplicitOverrides { get; init; } = new();

    /// <summary>
    /// Which signal populated each output role, keyed by role name.
    /// </summary>
    public IReadOnlyDictionary<string, string> ResolutionSources { get; init; } =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());

    /// <summary>
    /// Human readable summary of the resolved contract.
    /// </summary>
    public string ToDiagnosticText()
    {
        // Optional languages print as a dash so a missing value reads differently from an empty
        // string in the summary.
        var source = SourceLanguage ?? "—";
        var target = TargetLanguage ?? "—";
        var subject = SubjectLanguage ?? "—";
        // Reports only whether any override exists, not which ones, so HasAny must cover every
        // override property for this line to stay accurate.
        var scope = ExplicitOverrides.HasAny ? "scoped explicit request" : "none";

        // Role keys come from nameof, so renaming a property changes the key looked up; whatever
        // fills ResolutionSources must use the same names.
        var baseSource = SourceFor(nameof(ClassroomBaseLanguage));
        var subjectSource = SourceFor(nameof(SubjectLanguage));
        var studentInstructionSource = SourceFor(nameof(StudentInstructionLanguage));
        var contentSource = SourceFor(nameof(MaterialContentLanguage));

        // Only four roles list their sources here; the other entries in ResolutionSources are not
        // printed. Lines use "\n" on every platform, not the system line ending.
        return
            $"FINAL LANGUAGE CONTRACT\n\n" +
            $"Mode: {LanguageEducationMode}\n\n" +
            $"Classroom base: {ClassroomBaseLanguage}\n" +
            $"Subject language: {subject}\n\n" +
            $"Material content: {MaterialContentLanguage}\n" +
            $"Student instructions: {StudentInstructionLanguage}\n" +
            $"Student response: {StudentResponseLanguage}\n" +
            $"Solution: {SolutionLanguage}\n" +
            $"Teacher-facing: {TeacherFacingLanguage}\n\n" +
            $"Source: {source}\n" +
            $"Target: {target}\n\n" +
            $"Resolution sources:\n" +
            $"Classroom base: {baseSource}\n" +
            $"Subject language: {subjectSource}\n" +
            $"Instruction language: {studentInstructionSource}\n" +
            $"Content language: {contentSource}\n" +
            $"Explicit overrides: {scope}";
    }

    /// <summary>
    /// Missing roles show as "unspecified" instead of throwing. This also covers the empty
    /// dictionary that is the default when no sources were recorded.
    /// </summary>
    private string SourceFor(string role)
        => ResolutionSources.TryGetValue(role, out var source)
            ? source
            : "unspecified";
}
