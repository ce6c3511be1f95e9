/*
 * Builds the plain-text pieces of AI prompts for teaching material: short audience and
 * learning-context lines, a keyword-based gap-fill focus classification, a learner-level and
 * didactic-target section, a teacher-facing didactic-remarks contract for reading texts,
 * language-name helpers and a full lesson-plan draft prompt. Most classifiers join several
 * free-text request fields with spaces and search the result for fixed English, German or French
 * keywords, so the first matching rule decides. The two section builders also write marker entries
 * into request.Parameters as a side effect, so calling them changes the request they read. Every
 * helper that needs a language name goes through RequireFinalLanguageContract, so
 * FinalResolvedLanguageContract must be set on the request before any of them runs.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    /// <summary>
    /// GradeLevel and TargetGroup are alternatives: a non-blank GradeLevel suppresses TargetGroup
    /// entirely. Age range and classroom are always appended when present. For GradeLevel " 8 ",
    /// ApproximateAgeRange "13-14" and ClassroomName "8b" the result is "Grade 8 learners, approx.
    /// age 13-14, class 8b". When every field is blank the result is an empty string, not null.
    /// </summary>
    private static string BuildAudienceLine(AiTaskRequest request)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(request.GradeLevel))
        {
            parts.Add($"Grade {request.GradeLevel.Trim()} learners");
        }
        else if (!string.IsNullOrWhiteSpace(request.TargetGroup))
        {
            parts.Add(request.TargetGroup.Trim());
        }

        if (!string.IsNullOrWhiteSpace(request.ApproximateAgeRange))
        {
            parts.Add($"approx. age {request.ApproximateAgeRange.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(request.ClassroomName))
        {
            parts.Add($"class {request.ClassroomName.Trim()}");
        }

        return string.Join(", ", parts);
    }

    private static string BuildLearningContextLine(AiTaskRequest request)
    {
        // Blank values are filtered out before Trim runs, so a null field never reaches Trim.
        // Duplicates are dropped case-insensitively and the first occurrence wins, so a lesson
        // titled like its sequence appears once, in sequence position. The parts are joined with
        // "; ", so the result is empty when all three fields are blank.
        var values = new[] { request.SequenceTitle, request.LessonTitle, request.LearningObjective }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3);

        return string.Join("; ", values);
    }

    /// <summary>
    /// Produces "label: value." with the value trimmed and a full stop added; a blank or null value
    /// adds no line at all, so callers need no presence check.
    /// </summary>
    private static void AddLine(List<string> lines, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add($"{label}: {value.Trim()}.");
        }
    }

    /// <summary>
    /// Same blank-skipping rule as AddLine, but the trimmed value is added without a label or a
    /// trailing full stop.
    /// </summary>
    private static void AddPlainLine(List<string> lines, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add(value.Trim());
        }
    }

    /// <summary>
    /// Splits on any run of newlines, semicolons or commas, then strips leading and trailing bullet
    /// characters ('-', '*', space, tab) from each piece. For "- past tense; Past Tense,\n*
    /// articles" the result is ["past tense", "articles"]: the second spelling is dropped as a
    /// case-insensitive duplicate. A comma inside one intended item splits it in two. The value
    /// must not be null, because Trim is called on it directly.
    /// </summary>
    private static IReadOnlyList<string> ParseCompactFocusItems(string value)
    {
        return Regex.Split(value.Trim(), @"[\r\n;,]+", RegexOptions.CultureInvariant)
            .Select(item => item.Trim().Trim('-', '*', ' ', '\t'))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns Unknown immediately for anything that is not a fill-in-the-gap request. Otherwise it
    /// tries three tiers in order: keywords in the teacher's own text, then the mere presence of
    /// source-related parameters, then keywords in objective and titles. The first tier that
    /// matches decides the result, and it returns Unknown when none match.
    /// </summary>
    private static GapFillFocus ResolveGapFillFocus(AiTaskRequest request)
    {
        if (!IsFillInTheGapRequest(request))
        {
            return GapFillFocus.Unknown;
        }

        // Explicit teacher text wins over everything else; the checks run in a fixed order, so a
        // request mentioning both "mixed" and "grammar" resolves to Mixed, and one mentioning
        // "word" and "tense" resolves to Grammar.
        var explicitSignals = NormalizeGapFillSearchText(string.Join(" ", new[]
        {
            request.UserInstructions,
            request.ItemsText,
            request.MustHave,
            request.MustNotHave
        }));
        if (ContainsAnySignal(explicitSignals, "mixed", "gemischt", "mix", "mélangé", "melange"))
        {
            return GapFillFocus.Mixed;
        }
        // "word" and "words" are broad signals, so they are checked only after the grammar check.
        if (ContainsAnySignal(explicitSignals, "vocabulary", "vocabulaire", "vokabel", "wortschatz", "lexique", "vocab"))
        {
            return GapFillFocus.Vocabulary;
        }
        if (ContainsAnySignal(explicitSignals, "grammar", "grammatik", "conjugation", "conjugaison", "konjugation", "tense", "zeitform", "articles", "artikel", "prepositions", "präposition", "praeposition", "verb form", "verbformen"))
        {
            return GapFillFocus.Grammar;
        }
        if (ContainsAnySignal(explicitSignals, "words", "word"))
        {
            return GapFillFocus.Vocabulary;
        }
        if (ContainsAnySignal(explicitSignals, "content", "inhalt", "history", "geschichte", "causes", "effects", "events", "ereignisse", "battles", "schlachten", "topic", "thema"))
        {
            return GapFillFocus.Content;
        }

        // The four parameter values are not interpreted: any non-whitespace value, even "False",
        // makes the request SourceBased. Nulls join as empty strings, so four empty parameters
        // give only spaces and fall through to the next tier.
        var sourceSignals = string.Join(" ", new[]
        {
            GetParameter(request, "PrimarySourceContextTitle"),
            GetParameter(request, "TextComprehensionPrimarySourceTitle"),
            GetParameter(request, "SourceSegmentsIncluded"),
            GetParameter(request, "ThirdWaveSourceContextIncluded")
        });
        if (!string.IsNullOrWhiteSpace(sourceSignals))
        {
            return GapFillFocus.SourceBased;
        }

        // This tier uses narrower keyword lists than the explicit tier. It has no "vocab", "word",
        // articles or prepositions, and no Content or Mixed check, so a lesson title about a
        // historical topic still ends as Unknown.
        var contextSignals = NormalizeGapFillSearchText(string.Join(" ", new[]
        {
            request.LearningObjective,
            request.LessonTitle,
            request.SequenceTitle
        }));
        if (ContainsAnySignal(contextSignals, "vocabulary", "vocabulaire", "vokabel", "wortschatz", "lexique"))
        {
            return GapFillFocus.Vocabulary;
        }
        if (ContainsAnySignal(contextSignals, "grammar", "grammatik", "conjugation", "conjugaison", "konjugation", "tense", "zeitform"))
        {
            return GapFillFocus.Grammar;
        }

        return GapFillFocus.Unknown;
    }

    /// <summary>
    /// Material content language from the final contract; throws InvalidOperationException when the
    /// contract has not been resolved yet.
    /// </summary>
    private static string ResolveStudentTaskLanguageName(AiTaskRequest request)
    {
        return RequireFinalLanguageContract(request).MaterialContentLanguage;
    }

    /// <summary>
    /// Resolves the pedagogical context once and emits bullet lines in a fixed order. The order is
    /// learners and targets, a LANGUAGE DIFFICULTY block, then target-specific guidance, the
    /// language-profile inventories, the surrounding contexts, and closing rules on evidence
    /// priority and plausibility. Lines for empty lists or missing values are skipped rather than
    /// printed empty. Before returning it records the included targets, contrast and
    /// lexical-ceiling source in request.Parameters, overwriting any earlier values under those
    /// keys.
    /// </summary>
    private static string BuildPedagogicalGenerationContextSection(AiTaskRequest request, ContextBundle contextBundle)
    {
        var context = PedagogicalGenerationContextResolver.Resolve(request, contextBundle);
        var profile = context.LanguageProfile;
        var lines = new List<string>();
        // A numeric Grade takes precedence over the GradeLevel text; GradeLevel is used only when
        // Grade is null and it is non-blank. With SchoolType "Secondary", Grade 8 and no
        // CourseLevel the line becomes "- Learners: Secondary, grade 8."; a case-insensitive
        // duplicate such as a CourseLevel equal to the school type is listed once.
        var learners = new[] { context.SchoolType, context.Grade is null ? string.IsNullOrWhiteSpace(context.GradeLevel) ? null : context.GradeLevel : $"grade {context.Grade.Value}", context.CourseLevel }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        AddEnvironmentLine(lines, "Subject", context.Subject);
        if (learners.Length > 0) lines.Add("- Learners: " + string.Join(", ", learners) + ".");
        if (context.LanguageLearningYear is not null) lines.Add($"- Language-learning stage: learning year {context.LanguageLearningYear.Value}.");
        // IsBilingualInstruction is nullable, so both null and false leave this line out.
        if (context.IsBilingualInstruction == true) lines.Add("- Bilingual subject teaching: calibrate academic complexity and language complexity separately.");
        AppendPedagogicalList(lines, "Primary didactic target", context.PrimaryTargets);
        AppendPedagogicalList(lines, "Secondary didactic targets", context.SecondaryTargets);
        lines.Add("- Background language: keep non-target grammar, vocabulary, and syntax comparatively simple so the primary target remains salient.");
        var framework = PedagogicalGenerationContextResolver.ResolveLanguageDifficulty(request, context);
        // This header has no "- " prefix, which marks the start of a sub-block inside the section;
        // the lexical and syntax frame values come from the framework resolved just above.
        lines.Add("LANGUAGE DIFFICULTY");
        lines.Add("- Lexical ceiling evidence: " + framework.LexicalCeilingSource + ".");
        lines.Add("- Lexical frame: " + framework.LexicalLevel + ".");
        lines.Add("- Syntax frame: " + framework.SyntaxLevel + ".");
        lines.Add("- Keep vocabulary and syntax within the learners' likely active or receptive level.");
        lines.Add("- Prefer common, concrete, and transparent expressions over abstract, literary, idiomatic, or unnecessarily sophisticated wording.");
        lines.Add("- When several formulations are possible, choose the simplest natural formulation that preserves the intended meaning.");
        lines.Add("- Use sentence structures appropriate for the learners' stage. Prefer clear clause relationships and familiar connectors.");
        lines.Add("- Avoid unnecessary syntactic complexity that competes with the primary learning objective.");
        lines.Add("- Simplify background language, not the primary didactic target. Do not make the target grammar easier merely to simplify the text.");
        lines.Add("- Calibrate subject complexity and language complexity as separate dimensions. Explain necessary technical terms at the learner level.");
        // The foreign-language and developing-stage lines are independent flags on the framework,
        // so a request can receive both, either or neither.
        if (framework.IsForeignLanguageLearning) lines.Add("- Foreign-language lexical ceiling: avoid avoidable vocabulary substantially above the learner level. A small number of useful new words is acceptable, but the text must remain understandable without extensive vocabulary support.");
        if (framework.IsLowerOrDevelopingStage)
        {
            lines.Add("- Abstract-language suppression: for this developing stage, replace avoidable abstractions with concrete natural wording; this is a soft preference, not a blacklist.");
            lines.Add("- Prefer mostly short-to-medium sentences, transparent connectors, and few strongly nested, participial, or elliptical constructions.");
        }
        lines.Add("- Teacher instruction may intentionally raise or lower the default learner-level calibration.");
        // All target-protection lines, and the contrast line nested inside, depend on at least one
        // primary target. A contrast is therefore never mentioned without targets, and the
        // past-perfect line needs both a non-empty contrast and a target containing "past
        // perfect", compared case-insensitively.
        if (context.PrimaryTargets.Count > 0)
        {
            lines.Add("- Target protection: keep the primary target fully present and demanding while simplifying competing background language.");
            lines.Add("- Didactic use of target: make the target structure pedagogically visible through coherent situations in which it is functionally needed. Do not insert it mechanically merely to increase frequency or add disconnected practice sentences merely to raise its count.");
            lines.Add("- Target distribution: distribute clear examples across the material where natural; do not cluster all examples in one short section unless the teacher requests that shape.");
            lines.Add("- Salience over frequency: prefer clear, functionally useful examples over raw frequency. Interpret requests to use a form often as enough correct, natural use to make it salient.");
            var contrast = PedagogicalGenerationContextResolver.ResolveContrast(context);
            if (!string.IsNullOrWhiteSpace(contrast))
            {
                lines.Add("- Didactic contrast: create several clear contexts that make the functional contrast " + contrast + " easy to understand. Keep contrasting forms close enough where useful, but preserve a coherent, natural text rather than a mechanical drill.");
                if (context.PrimaryTargets.Any(target => target.Contains("past perfect", StringComparison.OrdinalIgnoreCase)))
                {
                    lines.Add("- Past-perfect contrast: use several clear earlier-past -> later-past relationships. Where natural, place past perfect and simple past close enough together for the temporal relationship to be recognizable.");
                }
            }
        }
        AppendPedagogicalList(lines, "Known vocabulary (prefer)", profile.KnownVocabulary);
        AppendPedagogicalList(lines, "Known grammar (prefer)", profile.KnownGrammar);
        AppendPedagogicalList(lines, "Current/new vocabulary", profile.CurrentVocabulary);
        AppendPedagogicalList(lines, "Current/target grammar", profile.CurrentGrammar);
        AppendPedagogicalList(lines, "Vocabulary to avoid", profile.AvoidedVocabulary);
        AppendPedagogicalList(lines, "Grammar to avoid", profile.AvoidedGrammar);
        // This usage rule is keyed only to KnownVocabulary, while the grammar rule below appears
        // when either the known or the current grammar list is non-empty.
        if (profile.KnownVocabulary.Count > 0) lines.Add("- KnownVocabulary may be used freely; CurrentVocabulary should be reinforced where appropriate; vocabulary outside these sets should be used sparingly and only when needed.");
        if (profile.KnownGrammar.Count > 0 || profile.CurrentGrammar.Count > 0) lines.Add("- KnownGrammar may be used freely; CurrentGrammar should be made salient; other advanced grammar should be avoided unless required by the teacher instruction.");
        AddEnvironmentLine(lines, "Lesson context", context.LessonContext);
        AddEnvironmentLine(lines, "Publisher-pack knowledge", context.PublisherPackId);
        AddEnvironmentLine(lines, "Sequence context", context.SequenceContext);
        AddEnvironmentLine(lines, "Curriculum context", context.CurriculumContext);
        AddEnvironmentLine(lines, "Classroom context", context.ClassroomContext);
        // The fallback applies when both known lists are empty, even if current vocabulary or
        // grammar lists were printed above.
        if (profile.KnownVocabulary.Count == 0 && profile.KnownGrammar.Count == 0) lines.Add("- Known curriculum constraints: no detailed vocabulary or grammar inventory is available; use the best available evidence and a conservative level estimate. Do not invent learner knowledge.");
        lines.Add("- Evidence priority: explicit teacher instruction > lesson-specific knowledge > publisher-pack knowledge > sequence/curriculum context > classroom settings > conservative grade/learning-year estimate.");
        lines.Add("- Teacher control: explicit requests for challenging language, advanced reading, unusual style, or other deliberate difficulty override automatic level heuristics.");
        lines.Add("- Plausibility: keep all people, ages, roles, places, chronology, and actions consistent with the classroom and task context. Do not introduce background facts that conflict with the learner scenario.");
        lines.Add("- Before finalizing, silently check that the scenario remains internally plausible.");
        // Side effect on the caller's request: these keys are set every time the section is built.
        // ResolveContrast is called again here, and a null contrast is stored as an empty string.
        request.Parameters["PedagogicalGenerationContextIncluded"] = bool.TrueString;
        request.Parameters["PedagogicalPrimaryTargets"] = string.Join(", ", context.PrimaryTargets);
        request.Parameters["PedagogicalContrast"] = PedagogicalGenerationContextResolver.ResolveContrast(context) ?? string.Empty;
        request.Parameters["PedagogicalPublisherPackPrepared"] = bool.TrueString;
        request.Parameters["PedagogicalValidationMode"] = "PromptOnlySoftConstraints";
        request.Parameters["LexicalCeilingSource"] = framework.LexicalCeilingSource;
        request.Parameters["LanguageDifficultyFrameworkIncluded"] = bool.TrueString;
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the contract for didactic remarks that the model writes in the same call as the
    /// material. Six unprefixed framing lines fix the output field and priorities, then bullet
    /// lines follow: a focus opener, examples, contrast, difficulty, one text-type line, vocabulary
    /// and grammar coverage, follow-ups and length. Resolving the teacher language throws if the
    /// final language contract is missing.
    /// </summary>
    private static string BuildReadingTextDidacticRemarksSection(AiTaskRequest request, ContextBundle contextBundle)
    {
        var context = PedagogicalGenerationContextResolver.Resolve(request, contextBundle);
        var profile = context.LanguageProfile;
        var primaryTarget = context.PrimaryTargets.Count == 0 ? string.Empty : string.Join(", ", context.PrimaryTargets);
        var contrast = PedagogicalGenerationContextResolver.ResolveContrast(context);
        var lines = new List<string>
        {
            "Provide concise teacher-facing didactic remarks in " + ResolveTeacherLanguageName(request) + " based on the material you actually generate in studentPage.",
            "While generating the material, keep track of its most useful didactic features so they can be summarized in this same inference call.",
            "Write these remarks exclusively to didacticRemarks. Never put them in title, studentPage, solution, vocabulary, or warnings.",
            "Do not merely restate the task or give generic pedagogy. Refer specifically to the generated content.",
            "Use short excerpts or clearly identifiable examples when they help the teacher locate a teaching point; do not quote long passages.",
            "Prioritize: primary learning target > most useful examples > likely learner difficulty > brief classroom use > secondary observations."
        };
        // Multiple targets are joined with ", ", so targets ["past perfect", "simple past"]
        // produce "naming past perfect, simple past". Without targets the model is told to name
        // the realized objective instead of inventing one.
        if (!string.IsNullOrWhiteSpace(primaryTarget)) lines.Add("- Begin with the teacher-language equivalent of 'Primary focus', naming " + primaryTarget + ", and explain how that target is actually realized in the generated text.");
        else lines.Add("- Begin with the most important subject or language learning objective actually realized in the generated text; do not invent a target.");
        lines.Add("- Identify 3-5 particularly useful grammar, language, structural, or subject-matter examples or teaching points from the generated text, when relevant.");
        if (!string.IsNullOrWhiteSpace(contrast)) lines.Add("- Explain the most useful instances of the " + contrast + " contrast and why those concrete examples support learning.");
        lines.Add("- Identify potentially challenging vocabulary, language, concepts, or misconceptions as supportive teacher decision guidance, not as warnings or an automated error report.");
        lines.Add("- For a slightly challenging expression, suggest briefly that it may be pre-taught, glossed, discussed, or replaced depending on the class and reading purpose.");
        // Adds exactly one text-type line at this position, between the difficulty guidance and
        // the vocabulary-coverage line.
        AppendReadingTextTypeDidacticGuidance(lines, request);
        // Vocabulary coverage may be classified only when the profile has known or current
        // vocabulary; otherwise the model must state that coverage is estimated from grade and
        // learning year.
        if (profile.KnownVocabulary.Count > 0 || profile.CurrentVocabulary.Count > 0) lines.Add("- Where supported by the supplied profile, distinguish Known vocabulary reinforced, Current target vocabulary, and Likely new or unsupported vocabulary. Base every classification only on the supplied profile and generated text.");
        else lines.Add("- State briefly: Exact vocabulary coverage is unavailable; difficulty is estimated from grade and learning year. Do not invent claims about what learners already know.");
        if (profile.KnownGrammar.Count > 0 || profile.CurrentGrammar.Count > 0) lines.Add("- Where relevant, distinguish Known grammar used, Current target grammar, and Additional structures using only the supplied profile and generated text.");
        lines.Add("- Suggest 2-4 short, immediately usable follow-up activities. Do not generate a complete lesson unless the teacher requests one.");
        lines.Add("- Aim for 80-180 words for a normal reading text; up to about 250 words is acceptable for complex material. Be longer only when the teacher explicitly requests detailed didactic explanation.");
        lines.Add("- Keep the tone practical and advisory. The teacher remains the decision-maker.");
        // Marks the request as carrying the didactic-remarks contract; like the pedagogical
        // section, this mutates the caller's request.
        request.Parameters["CreateTextDidacticRemarksContractIncluded"] = bool.TrueString;
        request.Parameters["DidacticRemarksGenerationMode"] = "SameInferenceCall";
        request.Parameters["DidacticRemarksMaterialGroundingRequired"] = bool.TrueString;
        request.Parameters["DidacticRemarksStudentPageIsolationRequired"] = bool.TrueString;
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The first matching rule wins and returns, so the order is argumentative, then model text,
    /// then factual, then free reading. The patterns are unanchored and case-insensitive, so
    /// "claims" or "evidence-based" in the instructions also count as argumentative. A subject that
    /// is not one of the recognized language subjects gets the factual line even without factual
    /// keywords, unless an earlier rule matched. Only a language subject with no matching keyword
    /// reaches the free-reading line.
    /// </summary>
    private static void AppendReadingTextTypeDidacticGuidance(List<string> lines, AiTaskRequest request)
    {
        var contentType = string.Join(" ", new[] { request.UserInstructions, request.OutputFormat, GetParameter(request, "MaterialType"), GetParameter(request, "GeneratedMaterialType") });
        if (Regex.IsMatch(contentType, "argument|discussion|debate|claim|evidence|Erörter|Argument", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            lines.Add("- Argumentative text: highlight argument structure, linking words, claim/evidence relationships, and register.");
            return;
        }
        if (Regex.IsMatch(contentType, "model text|writing example|sample text|Modelltext|Schreibbeispiel", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            lines.Add("- Model text / writing example: highlight organization, useful language choices, model formulations, and transferable structures.");
            return;
        }
        if (!LooksLikeLanguageSubject(request.Subject) || Regex.IsMatch(contentType, "explain|explanation|Sachtext|informative|factual", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            lines.Add("- Subject/factual text: highlight key concepts and technical terms, deliberate simplifications, likely misconceptions, and conceptually important passages.");
            return;
        }
        lines.Add("- Free reading text: highlight grammar, vocabulary, comprehension demands, and concise ways to use the text in class.");
    }

    /// <summary>
    /// Fixed text that is independent of the request; the closing line tells the model not to echo
    /// the checklist.
    /// </summary>
    private static string BuildFinalPedagogicalCheckSection()
    {
        return string.Join(Environment.NewLine, new[]
        {
            "Before finalizing, silently check:",
            "- Replace unnecessarily advanced vocabulary with simpler natural expressions unless that vocabulary is itself a teaching target.",
            "- Check that sentence complexity matches the learner level.",
            "- Ensure the primary didactic target is clearly visible and functionally used.",
            "- Where a contrast is relevant, ensure several examples make that contrast easy to understand.",
            "- Preserve naturalness, coherence, and the teacher's explicit instructions.",
            "Do not output this check."
        });
    }

    /// <summary>
    /// An empty list adds nothing. Values are joined as given, without trimming or deduplication,
    /// so callers must pass cleaned lists.
    /// </summary>
    private static void AppendPedagogicalList(List<string> lines, string label, IReadOnlyList<string> values)
    {
        if (values.Count > 0) lines.Add($"- {label}: {string.Join(", ", values)}.");
    }

    /// <summary>
    /// Student instruction language from the final contract; throws if it is unresolved.
    /// </summary>
    private static string ResolveInstructionLanguageName(AiTaskRequest request)
    {
        return RequireFinalLanguageContract(request).StudentInstructionLanguage;
    }

    /// <summary>
    /// Teacher-facing language from the final contract; throws if it is unresolved.
    /// </summary>
    private static string ResolveTeacherLanguageName(AiTaskRequest request)
    {
        return RequireFinalLanguageContract(request).TeacherFacingLanguage;
    }

    /// <summary>
    /// Single guard for all language lookups: prompt construction must not start before the final
    /// language contract has been resolved onto the request.
    /// </summary>
    private static ResolvedLanguageContract RequireFinalLanguageContract(AiTaskRequest request)
    {
        return request.FinalResolvedLanguageContract
            ?? throw new InvalidOperationException("FinalResolvedLanguageContract must be resolved before prompt construction.");
    }

    /// <summary>
    /// Null, blank and placeholder descriptions such as "teacher language" or "source language" all
    /// resolve to "German", matched as substrings in any case. Any other value is trimmed and
    /// passed to the catalog, with "German" as its fallback.
    /// </summary>
    private static string ResolveReadableLanguageName(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized.Contains("classroom/school", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("classroom language", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("teacher language", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("source language", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("app/default", StringComparison.OrdinalIgnoreCase))
        {
            return "German";
        }

        // A subject name of history is mapped to German as well.
        if (normalized.Equals("history", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("geschichte", StringComparison.OrdinalIgnoreCase))
        {
            return "German";
        }

        return AiLanguageCatalog.ResolveDisplayName(normalized, "German");
    }

    /// <summary>
    /// The checks run in a fixed order. An explicit translation or bilingual request returns false
    /// before anything else, then the student task language must count as foreign, and only then is
    /// the exercise kind considered. For example, French material with a gap-fill task is true, but
    /// the same request with "translate" in the instructions is false. Without a recognized
    /// exercise type or task kind, any material keyword such as "reading" or "questions" is still
    /// enough.
    /// </summary>
    private static bool IsForeignLanguageExerciseRequest(AiTaskRequest request)
    {
        if (TeacherExplicitlyRequestedBilingualOrTranslationTask(request))
        {
            return false;
        }

        if (!IsForeignLanguageName(ResolveStudentTaskLanguageName(request)))
        {
            return false;
        }

        var exerciseKind = IsFillInTheGapRequest(request)
            || IsMultipleChoiceRequest(request)
            || IsTextComprehensionRequest(request);
        if (!exerciseKind)
        {
            exerciseKind = request.TaskKind is AiTaskKind.ExerciseGeneration or AiTaskKind.FillInTheGap;
        }

        return exerciseKind
            || ContainsAnyMaterialSignal(request,
                "fill-in",
                "gap",
                "cloze",
                "multiple choice",
                "matching",
                "true/false",
                "questions",
                "sequencing",
                "note-taking",
                "listening",
                "reading",
                "comprehension");
    }

    /// <summary>
    /// Plain substring checks, so any name containing "English", "Latin" and so on counts. German
    /// counts only when it is worded as a foreign language, because plain "German" or "Deutsch"
    /// matches none of the entries.
    /// </summary>
    private static bool IsForeignLanguageName(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return false;
        }

        return language.Contains("French", StringComparison.OrdinalIgnoreCase)
            || language.Contains("Spanish", StringComparison.OrdinalIgnoreCase)
            || language.Contains("Italian", StringComparison.OrdinalIgnoreCase)
            || language.Contains("Latin", StringComparison.OrdinalIgnoreCase)
            || language.Contains("English", StringComparison.OrdinalIgnoreCase)
            || language.Contains("German as foreign", StringComparison.OrdinalIgnoreCase)
            || language.Contains("Deutsch als Fremdsprache", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any name containing German or Deutsch matches, including "German as foreign", so a name can
    /// be both German and foreign under these two helpers.
    /// </summary>
    private static bool IsGermanLanguageName(string language)
    {
        return !string.IsNullOrWhiteSpace(language)
            && (language.Contains("German", StringComparison.OrdinalIgnoreCase)
                || language.Contains("Deutsch", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Joins level, group, instruction and objective fields and looks for beginner markers as plain
    /// case-insensitive substrings. The text "7." therefore matches anywhere, including inside a
    /// date or a numbered objective, and "A1" matches inside longer tokens.
    /// </summary>
    private static bool IsEarlyForeignLanguageLearnerRequest(AiTaskRequest request)
    {
        var searchable = string.Join(" ", new[]
        {
            request.GradeLevel,
            request.TargetGroup,
            request.ApproximateAgeRange,
            request.PerformanceLevel,
            request.DifficultyLevel,
            GetParameter(request, "ResolvedProficiencyProfileLabel"),
            GetParameter(request, "LearningYear"),
            request.UserInstructions,
            request.LearningObjective
        });
        return searchable.Contains("A1", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("beginner", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("Anfaenger", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("Anfänger", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("Grade 7", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("Klasse 7", StringComparison.OrdinalIgnoreCase)
            || searchable.Contains("7.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches only the teacher's text, the must-have list and two wizard parameters; MustNotHave
    /// is deliberately not among them here, so forbidding translation does not count as requesting
    /// it.
    /// </summary>
    private static bool TeacherExplicitlyRequestedBilingualOrTranslationTask(AiTaskRequest request)
    {
        return ContainsAnySignal(
            string.Join(" ", new[]
            {
                request.UserInstructions,
                request.ItemsText,
                request.MustHave,
                GetParameter(request, "MaterialType"),
                GetParameter(request, "WizardTitle")
            }),
            "translation",
            "translate",
            "uebersetzung",
            "übersetzung",
            "uebersetzen",
            "übersetzen",
            "mediation",
            "sprachmittlung",
            "bilingual",
            "zweisprach",
            "code-switch",
            "codeswitch",
            "German-French comparison",
            "Deutsch-Franzoesisch",
            "Deutsch-Französisch");
    }

    /// <summary>
    /// A blank subject returns false before the catalog is consulted.
    /// </summary>
    private static bool LooksLikeLanguageSubject(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return false;
        }

        var normalized = AiLanguageCatalog.ResolveDisplayName(subject.Trim(), string.Empty);
        // Exact comparison against the readable names the catalog returns; unrecognised subjects
        // get no fallback language and therefore do not count as a language subject.
        return normalized == "German"
            || normalized == "English"
            || normalized == "French"
            || normalized == "Spanish"
            || normalized == "Italian"
            || normalized == "Latin";
    }

    /// <summary>
    /// Both sides go through ResolveReadableLanguageName, so blank values, placeholders and history
    /// subjects all become "German". "teacher language" and "history" therefore count as the same
    /// language.
    /// </summary>
    private static bool SameLanguage(string left, string right)
    {
        return string.Equals(
            ResolveReadableLanguageName(left),
            ResolveReadableLanguageName(right),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Assembles the lesson-plan prompt as fixed headed blocks in order: teaching context, current
    /// lesson state, available materials, general context, source-grounding contract and output
    /// instructions. Optional scalar fields are skipped when absent through AppendLineIfPresent.
    /// The two list-like parameters, plan rows and materials, print an explicit "none available"
    /// line instead, so the model is told rather than left to infer their absence.
    /// </summary>
    private static string BuildLessonPlanDraftPrompt(AiTaskRequest request, ContextBundle contextBundle)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Task kind: LessonPlanDraft");
        builder.AppendLine();
        builder.AppendLine("Teaching context:");
        AppendLineIfPresent(builder, "Subject", request.Subject);
        AppendLineIfPresent(builder, "Grade level", request.GradeLevel);
        AppendLineIfPresent(builder, "Approximate age range", request.ApproximateAgeRange);
        AppendLineIfPresent(builder, "School year", request.SchoolYear);
        AppendLineIfPresent(builder, "Term", request.Term);
        AppendLineIfPresent(builder, "Institution type", request.InstitutionType);
        AppendLineIfPresent(builder, "Performance level", request.PerformanceLevel);
        AppendLineIfPresent(builder, "Classroom", request.ClassroomName);
        AppendCommunicationStyle(builder, request);
        AppendLineIfPresent(builder, "Sequence", request.SequenceTitle);
        AppendLineIfPresent(builder, "Lesson title", request.LessonTitle);
        AppendLineIfPresent(builder, "Lesson date", GetParameter(request, "LessonDate"));
        AppendLineIfPresent(builder, "Lesson length minutes", GetParameter(request, "LessonLengthMinutes"));
        AppendLineIfPresent(builder, "Learning objectives", request.LearningObjective);
        AppendLineIfPresent(builder, "Success criteria", GetParameter(request, "SuccessCriteria"));
        AppendLevelAndLanguageConstraints(builder, request, contextBundle);
        AppendSoldeRendsContract(builder, request);
        builder.AppendLine();

        builder.AppendLine("Current lesson state:");
        AppendLineIfPresent(builder, "Teacher notes / instructions", request.UserInstructions);
        AppendLineIfPresent(builder, "Selected sequence objectives", GetParameter(request, "SelectedSequenceObjectives"));
        AppendLineIfPresent(builder, "Selected lesson objectives", GetParameter(request, "SelectedLessonObjectives"));
        AppendHardConstraintSection(builder, request);
        // Existing plan rows arrive pre-formatted in a parameter and are inserted trimmed, without
        // re-parsing.
        var existingRows = GetParameter(request, "ExistingPlanRows");
        if (string.IsNullOrWhiteSpace(existingRows))
        {
            builder.AppendLine("Existing lesson plan rows: None.");
        }
        else
        {
            builder.AppendLine("Existing lesson plan rows:");
            builder.AppendLine(existingRows.Trim());
        }

        builder.AppendLine();
        builder.AppendLine("Available materials:");
        // The materials summary is likewise inserted as pre-formatted text; a blank summary yields
        // the bullet saying no excerpts are available.
        var availableMaterials = GetParameter(request, "AvailableMaterialsSummary");
        if (string.IsNullOrWhiteSpace(availableMaterials))
        {
            builder.AppendLine("- No material excerpts are available for this lesson plan.");
        }
        else
        {
            builder.AppendLine(availableMaterials.Trim());
        }

        builder.AppendLine();
        AppendContextSection(builder, contextBundle);
        builder.AppendLine();
        // The grounding contract is written directly before the "Output instructions:" header with
        // no blank line added here, so any separation depends on what that helper writes.
        AppendWorksheetSourceGroundingContract(builder, request);
        builder.AppendLine("Output instructions:");
        AppendLessonPlanDetailLevelPromptBlock(builder, request);
        AppendLessonPlanJsonOutputInstructions(builder);
        return builder.ToString();
    }
}
