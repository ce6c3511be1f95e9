/*
 * Checks AI-generated text for one inline-assist field and returns either a pass or a failure with
 * a reason code and per-category flags. Validate runs fixed gates in order: empty output, a
 * leading page wrapper, the field length limit, leaked implementation wording,
 * teacher-versus-student perspective, subject and grade consistency, an optional transform check
 * handed to AiTransformOutputValidator, and then a check chosen by field type. The first failing
 * gate returns, so later gates are skipped. SparkleOutputSanitizer holds the one wrapper pattern
 * that Validate uses to detect a wrapper and that Sanitize uses to strip it.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// All category flags default to true, so a failure only needs to clear the flag that caused it;
/// TopicAnchorHits is filled in only by the success-criteria and objective checks when they pass.
/// </summary>
public sealed record SparkleValidationResult(
    bool IsValid,
    string Reason,
    bool PerspectiveValid = true,
    bool ContextConsistencyValid = true,
    bool SemanticValid = true,
    bool TransformValid = true,
    bool GenericnessValid = true,
    int TopicAnchorHits = 0)
{
    /// <summary>
    /// Shared pass value; callers attach a hit count with a with-expression, which builds a new
    /// record and leaves this instance unchanged.
    /// </summary>
    public static readonly SparkleValidationResult Pass = new(true, "pass");
}

public sealed class SparkleOutputValidator
{
    /// <summary>
    /// Any of these, in any letter case, fails the output whatever the lesson subject is.
    /// </summary>
    private static readonly string[] AlwaysInternalSignals =
    [
        "namespace NorraVio",
        "NorraVio.WinUI",
        "x:Class=\"NorraVio",
        "repository architecture",
        "Codex prompt",
        "developer instruction"
    ];

    /// <summary>
    /// These fail the output only when the request is not about code education, so "XAML" is
    /// accepted in a programming lesson.
    /// </summary>
    private static readonly string[] GeneralImplementationSignals =
    [
        "using Microsoft.UI",
        "ViewModel",
        "XAML",
        "parser implementation",
        "JSON schema",
        "public sealed partial class"
    ];

    /// <summary>
    /// Case-insensitive, word-bounded action verbs in several languages; ValidateObjectives uses it
    /// only when none of its fixed phrases is found.
    /// </summary>
    private static readonly Regex ObjectiveActionLanguage = new(
        @"(?i)\b(?:calculate|compute|solve|differentiate|integrate|evaluate|derive|determine|apply|identify|analyse|analyze|interpret|balance|predict|demonstrate|justify|recognise|recognize|assess|berechnen|lösen|ableiten|integrieren|bestimmen|analysieren|interpretieren|begründen|erkennen|bewerten|décrire|expliquer|calculer|résoudre|identifier|comparer|analyser|appliquer|peuvent|sauront|describir|explicar|calcular|resolver|identificar|comparar|analizar|aplicar|pueden|descrivere|spiegare|calcolare|risolvere|identificare|confrontare|analizzare|applicare|possono)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly AiTransformOutputValidator _transformValidator;

    /// <summary>
    /// When no validator is passed in, a default AiTransformOutputValidator is created.
    /// </summary>
    public SparkleOutputValidator(AiTransformOutputValidator? transformValidator = null)
    {
        _transformValidator = transformValidator ?? new AiTransformOutputValidator();
    }

    public SparkleValidationResult Validate(
        AiInlineAssistRequest request,
        FieldSemanticSpec spec,
        string output,
        string? retrievedTopicAnchors = null)
    {
        // Whitespace-only output counts as empty.
        if (string.IsNullOrWhiteSpace(output))
        {
            return Fail("empty_output", semanticValid: false);
        }

        // Every later check sees the trimmed text, so surrounding whitespace never counts toward
        // MaxLength.
        var trimmed = output.Trim();
        if (SparkleOutputSanitizer.HasLeadingStructuralWrapper(trimmed))
        {
            return Fail("structural_page_wrapper", semanticValid: false);
        }

        if (trimmed.Length > spec.MaxLength)
        {
            return Fail("field_length_exceeded", semanticValid: false);
        }

        // A null Subject or SurroundingContext becomes empty in string concatenation, so this
        // never throws.
        var combinedSource = (request.Subject + " " + request.SurroundingContext);
        // Case-insensitive substring test; "Programming 101" or "Introduction to C# basics" both
        // count as code education.
        var sourceIsCodeEducation = ContainsAny(combinedSource, "informatics", "computer science", "programming", "informatik", "programmieren", "introduction to c#");
        if (AlwaysInternalSignals.Any(signal => trimmed.Contains(signal, StringComparison.OrdinalIgnoreCase)) ||
            (!sourceIsCodeEducation && GeneralImplementationSignals.Any(signal => trimmed.Contains(signal, StringComparison.OrdinalIgnoreCase))))
        {
            return Fail("internal_context_leakage", semanticValid: false);
        }

        // A second leakage test for phrases naming the C# code itself, again waived for
        // code-education lessons.
        if (!sourceIsCodeEducation && ContainsAny(trimmed, "C# verwaltet", "C# parser", "C# implementation"))
        {
            return Fail("internal_context_leakage", semanticValid: false);
        }

        // For fields written by a teacher about students, text that speaks to the student fails;
        // for objective fields only lines that begin with a second-person pronoun or one of a few
        // imperatives are examined at all.
        var transformIdentityPreserved = spec.Perspective == SparklePerspective.TeacherAboutStudents
            && HasDirectStudentVoice(trimmed, objectiveField: spec.FieldType is
                AiAssistFieldType.LearningObjective or
                AiAssistFieldType.EvaluationObjective or
                AiAssistFieldType.LessonObjective);
        if (transformIdentityPreserved)
        {
            return Fail("perspective_mismatch_teacher_about_students", perspectiveValid: false, semanticValid: true);
        }

        if (!IsContextConsistent(request, trimmed))
        {
            return Fail("context_consistency_mismatch", contextConsistencyValid: false, semanticValid: true);
        }

        // Runs only when a transform was requested, and its reason code is passed on unchanged.
        if (request.Transform is { } transform)
        {
            var transformResult = _transformValidator.Validate(request.CurrentText, trimmed, transform, request.TargetLanguage);
            if (!transformResult.IsValid)
            {
                return Fail(transformResult.Reason, semanticValid: true, transformValid: false);
            }
        }

        // Field types without a case here pass once the shared gates above have passed.
        return spec.FieldType switch
        {
            AiAssistFieldType.SuccessCriteria => ValidateSuccessCriteria(request, trimmed, retrievedTopicAnchors),
            AiAssistFieldType.LearningObjective or AiAssistFieldType.EvaluationObjective or AiAssistFieldType.LessonObjective => ValidateObjectives(request, trimmed, retrievedTopicAnchors),
            AiAssistFieldType.GenerationBrief => ValidateGenerationBrief(trimmed),
            AiAssistFieldType.MaterialIdeas => ValidateMaterialIdeas(request, trimmed),
            AiAssistFieldType.Title => ValidateTitle(trimmed),
            AiAssistFieldType.AssessmentCriterion => ValidateAssessmentFocus(trimmed),
            _ => SparkleValidationResult.Pass
        };
    }

    private static SparkleValidationResult ValidateSuccessCriteria(
        AiInlineAssistRequest request,
        string text,
        string? retrievedTopicAnchors)
    {
        // A long single block counts as an article: 700 characters with one line break fails,
        // while the same text with two line breaks passes.
        if (text.Length > 650 && text.Count(character => character == '\n') < 2)
        {
            return Fail("explanatory_article_in_success_criteria");
        }

        // Genericness can only fail when anchors exist, none of them appear in the text, and
        // LooksGeneric agrees; with no anchors this check never fails.
        var anchors = SparkleTopicAnchorExtractor.Extract(request, retrievedTopicAnchors);
        var hits = SparkleTopicAnchorExtractor.CountHits(text, anchors);
        if (anchors.Count > 0 && hits == 0 && LooksGeneric(text))
        {
            return Fail("generic_success_criteria");
        }

        return SparkleValidationResult.Pass with { TopicAnchorHits = hits };
    }

    private static SparkleValidationResult ValidateObjectives(
        AiInlineAssistRequest request,
        string text,
        string? retrievedTopicAnchors)
    {
        // Either a fixed phrase or the multilingual verb pattern is enough; "can " needs a
        // trailing space, so it matches "can identify" but not "cannot".
        if (!ContainsAny(text, "können", "kann ", "sind in der lage", "can ", "will be able", "are able", "learners identify", "students identify", "describe", "explain", "compare", "distinguish", "anwenden", "beschreiben", "erklären", "unterscheiden", "zuordnen") &&
            !ObjectiveActionLanguage.IsMatch(text))
        {
            return Fail("semantic_role_mismatch_learning_objectives");
        }

        if (text.Length > 650 && text.Count(character => character == '\n') < 2)
        {
            return Fail("explanatory_article_in_learning_objectives");
        }

        // Uses the same anchor logic as success criteria, but this failure also clears
        // genericnessValid.
        var anchors = SparkleTopicAnchorExtractor.Extract(request, retrievedTopicAnchors);
        var hits = SparkleTopicAnchorExtractor.CountHits(text, anchors);
        if (anchors.Count > 0 && hits == 0 && LooksGeneric(text))
        {
            return Fail("generic_learning_objectives", semanticValid: true, genericnessValid: false);
        }

        return SparkleValidationResult.Pass with { TopicAnchorHits = hits };
    }

    /// <summary>
    /// Generic means either a stock phrase (with straight or curly apostrophe) or three or more of
    /// the four listed verbs, e.g. "Identify…, describe…, evaluate…" gives a count of 3.
    /// </summary>
    private static bool LooksGeneric(string text)
    {
        return ContainsAny(
            text,
            "main ideas of a text",
            "author's purpose",
            "author’s purpose",
            "specific details",
            "structure of a text",
            "main elements in an image",
            "descriptive vocabulary",
            "visual information",
            "effectiveness of visual details",
            "hauptaussage eines textes",
            "absicht des autors",
            "struktur eines textes",
            "elemente eines bildes",
            "visuelle informationen")
            || Regex.Matches(text, @"(?i)\b(?:identify|describe|analy[sz]e|evaluate)\b", RegexOptions.CultureInvariant).Count >= 3;
    }

    private static SparkleValidationResult ValidateMaterialIdeas(AiInlineAssistRequest request, string text)
    {
        // Teaching-context material type wins over ArtifactType; when both are null the empty
        // string does not match and the ideas pass.
        var materialType = request.TeachingContext?.MaterialType ?? request.ArtifactType ?? string.Empty;
        // Matches "open questions", "open-ended questions" or "Open_Ended_Questions".
        if (!Regex.IsMatch(
            materialType,
            @"open[\s_-]*(ended[\s_-]*)?questions",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return SparkleValidationResult.Pass;
        }

        // For open-question material the ideas must not be the questions themselves: any '?' or
        // any line that starts, after an optional bullet, with a task verb fails.
        if (text.Contains('?') ||
            Regex.IsMatch(
                text,
                @"(?im)^\s*(?:[-*•]\s*)?(?:list|ask|write|read|identify|describe|explain|name|discuss|liste|nenne|frage|schreibe|lies|identifiziere|beschreibe|erkläre|discute|écris|lis|identifie|décris|explica|escribe|lee|identifica|describe)\b"))
        {
            return Fail("semantic_role_mismatch_open_questions_ideas");
        }

        return SparkleValidationResult.Pass;
    }

    private static SparkleValidationResult ValidateGenerationBrief(string text)
    {
        // Headings or labels of a finished student, teacher or solution page mean finished
        // material was returned rather than a brief.
        if (ContainsAny(text, "# student page", "# teacher page", "## solution", "answer key:", "studentpage", "solution page"))
        {
            return Fail("completed_material_instead_of_generation_brief", semanticValid: false);
        }

        // Some English verbs carry a trailing space, so "create " does not match "created"; German
        // stems such as "erstelle" have none and also match "erstellen".
        const string requestVerbs = "create |write |prepare |develop |design |generate |erstelle|erstell |verfasse|schreibe|entwickle|gestalte|bereite ";
        if (!ContainsAny(text, requestVerbs.Split('|', StringSplitOptions.RemoveEmptyEntries)))
        {
            return Fail("semantic_role_mismatch_generation_brief");
        }

        // Only the very start of the text is tested, so a brief beginning "Read the text…" fails
        // while one that only contains "read" later passes.
        return Regex.IsMatch(
            text,
            @"^\s*(lies|lest|wähle|wählt|kreuze|beantworte|bearbeite|read|select|choose|answer|complete)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            ? Fail("student_instruction_in_generation_brief", semanticValid: false)
            : SparkleValidationResult.Pass;
    }

    private static SparkleValidationResult ValidateTitle(string text)
    {
        // A title must be one line, at most 140 characters and at most 18 space-separated words.
        return !text.Contains('\n') && text.Length <= 140 && text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 18
            ? SparkleValidationResult.Pass
            : Fail("paragraph_in_title");
    }

    private static SparkleValidationResult ValidateAssessmentFocus(string text)
    {
        // The same article rule as the other fields, with a lower limit of 550 characters.
        return text.Length > 550 && text.Count(character => character == '\n') < 2
            ? Fail("explanatory_article_in_assessment_focus")
            : SparkleValidationResult.Pass;
    }

    private static bool HasDirectStudentVoice(string text, bool objectiveField = false)
    {
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            // Strips a bullet or a list number such as "- ", "3. " or "2) " before the line is
            // tested.
            var line = Regex.Replace(rawLine, @"^\s*(?:[-*•]|\d+[.)])\s*", string.Empty);
            // Objective fields skip lines that do not start with a student-addressing pronoun or
            // imperative, so "Students can describe…" is never tested.
            if (objectiveField && !Regex.IsMatch(line, @"(?i)^(you|du|ihr|lies|lest|schreibe|schreibt|read|write|lisez|écrivez|lee|escribe)\b"))
            {
                continue;
            }

            // Each line is anchored at its start, so the verbs only count as the opening word of a
            // line.
            if (Regex.IsMatch(
                line,
                @"^(?:you\s+(?:will|can|should|are)|read|write|identify|describe|explain|analy[sz]e|discuss|compare|classify|summari[sz]e|learn|lies|lest|schreibe|schreibt|identifiziere|identifiziert|beschreibe|beschreibt|erkläre|erklärt|analysiere|analysiert|diskutiere|diskutiert|nenne|nennt|ordne|ordnet|vergleiche|vergleicht|apprends|lisez|écrivez|identifiez|décrivez|expliquez|analysez|discutez|lee|escribe|identifica|describe|explica|analiza|discute|leggi|scrivi|identifica|descrivi|spiega|analizza|discuti)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsContextConsistent(AiInlineAssistRequest request, string output)
    {
        // Explicit pedagogical context is authoritative. If either field is
        // absent, only the currently visible request context may be used.
        var teachingContext = request.TeachingContext;
        // Each of subject and grade falls back to the request value only when the teaching-context
        // value is null.
        var subject = teachingContext?.Subject ?? request.Subject ?? string.Empty;
        var grade = teachingContext?.Grade ?? request.GradeLevel ?? string.Empty;
        // Null entries are joined as empty strings; this text decides whether a named topic was
        // supplied by the user or source.
        var authoritativeText = string.Join(" ", new[]
        {
            subject,
            grade,
            teachingContext?.SequenceTitle,
            teachingContext?.LessonTitle,
            teachingContext?.SequenceDescription,
            teachingContext?.LessonDescription,
            teachingContext?.SequenceLearningObjectives,
            teachingContext?.LessonLearningObjectives,
            teachingContext?.MaterialType,
            request.SurroundingContext
        });

        // Takes the first one- or two-digit number in the grade, e.g. "Klasse 7" gives "7"; with
        // no number, grade mentions in the output are not checked.
        var requestedGradeMatch = Regex.Match(
            grade,
            @"\b(?:grade|class|klasse|jahrgangsstufe)?\s*(\d{1,2})\b",
            RegexOptions.IgnoreCase);

        // Finds forms such as "grade 5", "5th grade", "Klasse 5" and "5. Klasse".
        foreach (Match match in Regex.Matches(
            output,
            @"\b(?:grade\s*(\d{1,2})|(\d{1,2})(?:st|nd|rd|th)[- ]grade|(?:klasse|jahrgangsstufe)\s*(\d{1,2})|(\d{1,2})\.\s*klasse)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            // Exactly one of the four capture groups succeeds per match, and it holds the digits.
            var mentionedGrade = match.Groups.Cast<Group>()
                .Skip(1)
                .FirstOrDefault(group => group.Success)?.Value;

            // Any mismatch fails: requested "7" with output "grade 8" returns false, and "07" also
            // differs from "7" under ordinal comparison.
            if (requestedGradeMatch.Success &&
                !string.Equals(requestedGradeMatch.Groups[1].Value, mentionedGrade, StringComparison.Ordinal))
            {
                return false;
            }
        }

        var domainFamilies = new (string Id, string[] Signals)[]
        {
            ("biology", ["biology class", "biology lesson", "subject: biology", "biologieunterricht", "fach biologie"]),
            ("history", ["history class", "history lesson", "subject: history", "geschichtsunterricht", "fach geschichte"]),
            ("mathematics", ["mathematics class", "math class", "subject: mathematics", "mathematikunterricht", "fach mathematik"]),
            ("geography", ["geography class", "geography lesson", "subject: geography", "geografieunterricht", "erdkundeunterricht"])
        };

        // A subject maps to a family by its Id or by the last word of a signal other than
        // "class"/"lesson", e.g. "fach biologie" yields "biologie"; with no match the default
        // tuple has null Signals.
        var expectedFamily = domainFamilies.FirstOrDefault(family =>
            family.Signals.Any(signal => signal.Split(' ')[^1] is var word && word is not ("class" or "lesson") &&
                subject.Contains(word, StringComparison.OrdinalIgnoreCase)) ||
            subject.Contains(family.Id, StringComparison.OrdinalIgnoreCase));
        // When a family is known, output naming another family's lesson, e.g. "in biology class"
        // for a history subject, fails.
        if (expectedFamily.Signals is not null &&
            domainFamilies.Where(family => family.Id != expectedFamily.Id)
                .Any(family => family.Signals.Any(signal => output.Contains(signal, StringComparison.OrdinalIgnoreCase))))
        {
            return false;
        }

        // Reject named domain-bound topics whose home family is not the subject
        // in scope and that are not mentioned by the user or source text.
        return !new (string Topic, string Family)[]
        {
            ("industrial revolution", "history"),
            ("industrielle revolution", "history"),
            ("mayflower", "history"),
            ("insect", "biology"),
            ("insekt", "biology")
        }.Any(topic => output.Contains(topic.Topic, StringComparison.OrdinalIgnoreCase) &&
            !authoritativeText.Contains(topic.Topic, StringComparison.OrdinalIgnoreCase) &&
            expectedFamily.Signals is not null &&
            !string.Equals(expectedFamily.Id, topic.Family, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null text is treated as empty, and matching ignores case.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
        => values.Any(value => (text ?? string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike the record, semanticValid defaults to false here, so callers pass true when the
    /// failure is not a semantic one.
    /// </summary>
    private static SparkleValidationResult Fail(
        string reason,
        bool perspectiveValid = true,
        bool contextConsistencyValid = true,
        bool semanticValid = false,
        bool transformValid = true,
        bool genericnessValid = true,
        int topicAnchorHits = 0)
    {
        return new SparkleValidationResult(
            false,
            reason,
            perspectiveValid,
            contextConsistencyValid,
            semanticValid,
            transformValid,
            genericnessValid,
            topicAnchorHits);
    }
}

public static class SparkleOutputSanitizer
{
    /// <summary>
    /// Matches only at the very start: optional heading hashes, "Student Page" or "Teacher Page",
    /// an optional colon, then a line break or end of text, e.g. "## Teacher Page:\n".
    /// </summary>
    private static readonly Regex LeadingWrapper = new(
        @"\A\s*(?:#{1,6}\s*)?(?:Student|Teacher)\s+Page\s*:?\s*(?:\r?\n|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null or whitespace input is reported as having no wrapper.
    /// </summary>
    public static bool HasLeadingStructuralWrapper(string? value)
        => !string.IsNullOrWhiteSpace(value) && LeadingWrapper.IsMatch(value);

    public static string Sanitize(string? value, out bool wrapperDetected)
    {
        var output = value ?? string.Empty;
        wrapperDetected = false;
        // Stacked wrappers are removed one per pass, e.g. "# Student Page\n# Teacher Page\nBody"
        // takes two passes; each pass removes at least the page words, so the loop ends.
        while (LeadingWrapper.IsMatch(output))
        {
            wrapperDetected = true;
            output = LeadingWrapper.Replace(output, string.Empty, count: 1);
        }

        // Trimmed after stripping, so the whitespace left behind by removed wrappers is also
        // dropped.
        return output.Trim();
    }
}
