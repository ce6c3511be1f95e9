/*
 * Derives a learner proficiency profile for AI generation from a task request and its context
 * bundle. Resolve starts from a score of 2 and moves it by the early-language policy, grade,
 * performance level, differentiation and keywords in the teacher's text. It then clamps the score
 * to 0–3 and maps it to one of four labels, and each label selects fixed instruction texts.
 * Alongside, it picks up to three context items whose metadata or preview carries curriculum or
 * vocabulary signals and summarizes them. Keyword tests run on text passed through Normalize,
 * which lowercases and strips accents so umlaut spellings match ASCII needles. The class keeps no
 * state between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class LearnerProficiencyProfileResolver
{
    /// <summary>
    /// Lowercase ASCII needles matched as substrings against normalized item metadata and preview;
    /// a hit on any one marks the item as a likely curriculum or vocabulary reference.
    /// </summary>
    private static readonly string[] ProficiencyContextSignals =
    [
        "vocabulary", "vocabulaire", "wortschatz", "grammar", "grammatik", "scope", "sequence", "curriculum",
        "proficiency", "language level", "lehrwerk", "inhalts", "lernstand", "vorjahr", "kompetenz",
        "known structures", "already learned"
    ];

    /// <summary>
    /// Score runs 0 VerySimple, 1 Simple, 2 Standard, 3 Advanced, and each adjustment appends a
    /// reason tag that ends up in ProfileResolutionDebug. Example: an early foreign-language
    /// learner in grade 6 drops to 0, weak performance makes -1, a "Förder" differentiation makes
    /// -2, and the clamp returns 0; a strong grade 11 learner with "Vertiefung" reaches 4 and
    /// clamps to 3, Advanced.
    /// </summary>
    public static LanguageAndCognitiveProficiencyProfile Resolve(AiTaskRequest request, ContextBundle contextBundle)
    {
        ResolvedLanguageContract contract = request.FinalResolvedLanguageContract;
        // The policy is told whether any included context item has preview text.
        GenerationLevelPolicyResult languagePolicy = GenerationLevelPolicy.Evaluate(request, HasUsableContext(contextBundle));
        // A resolved parameter wins over the request's DifficultyLevel; with neither, "Standard"
        // is used, which matches neither LooksEasier nor LooksHarder.
        string differentiation = FirstNonEmpty(GetParameter(request, "ResolvedDifferentiationProfile"), request.DifficultyLevel, "Standard");
        // An explicit LearningYear parameter wins; otherwise the year is guessed from the request
        // text and may be empty.
        string learningYear = FirstNonEmpty(GetParameter(request, "LearningYear"), ExtractLearningYear(request));
        // Null when GradeLevel has no digits, so every grade range test below is false for it.
        int? grade = ExtractFirstNumber(request.GradeLevel);
        List<string> reasons = ["Default=Standard"];
        int score = 2;

        // The three branches are exclusive; only early foreign-language learners can reach 0
        // before the later adjustments, and for them grades 5 to 8 count as lower grades.
        if (languagePolicy.IsEarlyForeignLanguageLearner)
        {
            score = Math.Min(score, 1);
            reasons.Add("EarlyForeignLanguage=Simple");
            if (LooksFirstLearningYear(learningYear, request) || grade is >= 5 and <= 8)
            {
                score = 0;
                reasons.Add("EarlyLearningYearOrLowerGrade=VerySimple");
            }
        }
        else if (!languagePolicy.IsForeignLanguageSubject && grade is > 0 and <= 5)
        {
            score = Math.Min(score, 1);
            reasons.Add("YoungNonLanguageLearners=Simple");
        }
        else if (grade is >= 10 && !LooksWeak(request.PerformanceLevel))
        {
            score = Math.Max(score, 2);
            reasons.Add("UpperGradeKeepsStandardOrHigher");
        }

        // Weak is tested before strong, so a value holding both kinds of keyword, such as
        // "support, high", counts as weak.
        if (LooksWeak(request.PerformanceLevel))
        {
            score--;
            reasons.Add("PerformanceLevelSimplified");
        }
        else if (LooksStrong(request.PerformanceLevel))
        {
            score++;
            reasons.Add("PerformanceLevelIncreased");
        }

        // Easier wins over harder when both match.
        if (LooksEasier(differentiation))
        {
            score--;
            reasons.Add("DifferentiationAdjustment=Easier");
        }
        else if (LooksHarder(differentiation))
        {
            score++;
            reasons.Add("DifferentiationAdjustment=Harder");
        }

        // Only teacher-entered text is scanned, joined with spaces and normalized, so "Kurze
        // Sätze" matches "kurze satze". Matching is by substring, so a needle such as "a1" also
        // hits inside longer tokens.
        string requestText = Normalize(Join(request.UserInstructions, request.ItemsText, request.MustHave, request.MustNotHave));
        if (ContainsAny(requestText, "very simple", "simple language", "easy language", "kurze satze", "einfache sprache", "sehr einfach", "a1"))
        {
            score--;
            reasons.Add("TeacherRequestedSimpleLanguage");
        }
        else if (ContainsAny(requestText, "advanced", "complex", "analysis", "interpretation", "anspruchsvoll", "komplex", "fortgeschritten"))
        {
            score++;
            reasons.Add("TeacherRequestedAdvancedLanguage");
        }

        // The adjustments can push the score anywhere from -3 to 5; the clamp keeps it in the
        // label range.
        score = Math.Clamp(score, 0, 3);
        string label = score switch
        {
            0 => "VerySimple",
            1 => "Simple",
            3 => "Advanced",
            _ => "Standard"
        };
        IReadOnlyList<ContextBundleItem> proficiencyContext = SelectProficiencyReferences(contextBundle);
        // Language fields prefer the resolved contract; when the contract or its value is null,
        // resolved parameters, then request and policy values, then a generic placeholder text are
        // tried in that order.
        return new LanguageAndCognitiveProficiencyProfile
        {
            Subject = request.Subject ?? string.Empty,
            TargetLanguage = contract?.MaterialContentLanguage ?? FirstNonEmpty(GetParameter(request, "ResolvedTargetLanguage"), languagePolicy.TargetLanguageContent, request.Subject, "subject/source language"),
            ClassroomLanguage = contract?.StudentInstructionLanguage ?? FirstNonEmpty(GetParameter(request, "ResolvedInstructionLanguage"), request.InstructionLanguage, languagePolicy.StudentInstructionLanguage, "classroom/school language"),
            GradeLevel = FirstNonEmpty(request.GradeLevel, request.TargetGroup, request.ApproximateAgeRange),
            ApproximateLearningYear = learningYear,
            PerformanceLevel = request.PerformanceLevel ?? string.Empty,
            DifferentiationLevel = differentiation,
            ResolvedProfileLabel = label,
            LanguageComplexityInstruction = BuildLanguageInstruction(label),
            SentenceComplexityInstruction = BuildSentenceInstruction(label),
            QuestionComplexityInstruction = BuildQuestionInstruction(label, languagePolicy.IsForeignLanguageSubject),
            AnswerComplexityInstruction = BuildAnswerInstruction(label),
            CognitiveDemandInstruction = BuildCognitiveInstruction(label),
            UseSourceVocabularyInstruction = "Reuse source vocabulary, classroom-known vocabulary, names, situations, and facts where possible. Do not introduce harder wording unless the teacher requests it.",
            TeacherConstraintInstruction = BuildTeacherConstraintInstruction(request),
            ContextReferenceSummary = BuildContextReferenceSummary(proficiencyContext),
            ProfileResolutionDebug = string.Join("; ", reasons),
            ProficiencyContextIncluded = proficiencyContext.Count > 0,
            ProficiencyContextItemCount = proficiencyContext.Count,
            ProficiencyContextTitles = proficiencyContext.Select(item => item.DisplayName).ToList(),
            ProficiencyContextBudgetTokens = EstimateTokens(string.Join("\n", proficiencyContext.Select(item => item.Preview))),
            ProficiencyContextSelectionReason = proficiencyContext.Count > 0
                ? "Matched active/eligible classroom-context proficiency signals in title, area, role, or excerpt."
                : "No active/eligible classroom proficiency reference matched v0 signals."
        };
    }

    /// <summary>
    /// Keeps items in bundle order that are explicitly selected or eligible, have preview text and
    /// carry a proficiency signal, and stops after the first three.
    /// </summary>
    private static IReadOnlyList<ContextBundleItem> SelectProficiencyReferences(ContextBundle contextBundle)
    {
        return contextBundle.Items
            .Where(item => item.InclusionDecision is var decision && decision is ContextInclusionDecision.ExplicitSelected or ContextInclusionDecision.EligibleIncluded or ContextInclusionDecision.EligibleMetadataOnly)
            .Where(item => !string.IsNullOrWhiteSpace(item.Preview))
            .Where(IsLikelyProficiencyReference)
            .Take(3)
            .ToList();
    }

    /// <summary>
    /// Metadata fields are joined and normalized before matching, so a signal in any single field
    /// is enough; the preview is checked on its own.
    /// </summary>
    private static bool IsLikelyProficiencyReference(ContextBundleItem item)
    {
        string metadata = Normalize(Join(item.DisplayName, item.Area, item.RubricKey, item.RoleHint, item.ContentStatus, item.Reason));
        string preview = Normalize(item.Preview);
        return ProficiencyContextSignals.Any(signal =>
            metadata.Contains(signal, StringComparison.OrdinalIgnoreCase) ||
            preview.Contains(signal, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns an empty string when nothing matched; otherwise one bullet line per item, with the
    /// trailing newline trimmed off.
    /// </summary>
    private static string BuildContextReferenceSummary(IReadOnlyList<ContextBundleItem> references)
    {
        if (references.Count == 0)
        {
            return string.Empty;
        }

        StringBuilder builder = new();
        foreach (ContextBundleItem reference in references)
        {
            // Previews are flattened to one line and cut to 520 characters, i.e. 517 plus "...".
            builder.AppendLine($"- {reference.DisplayName}: {Truncate(SingleLine(reference.Preview ?? string.Empty), 520)}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Each Build…Instruction method maps the four labels to fixed texts; any other label gets the
    /// Standard text.
    /// </summary>
    private static string BuildLanguageInstruction(string label)
    {
        return label switch
        {
            "VerySimple" => "Use very simple, familiar, concrete student-facing language. Prefer source/classroom vocabulary.",
            "Simple" => "Use simple classroom language with controlled vocabulary and clear wording.",
            "Advanced" => "Use more precise subject terminology and richer language when it supports the task.",
            _ => "Use normal clear classroom language appropriate to the subject and learner group."
        };
    }

    private static string BuildSentenceInstruction(string label)
    {
        return label switch
        {
            "VerySimple" => "Use very short sentences with one idea per sentence; avoid unnecessary subordinate clauses.",
            "Simple" => "Use short to medium sentences with simple connectors and controlled structures.",
            "Advanced" => "Varied syntax, abstraction, and subject terminology are allowed when useful.",
            _ => "Use varied but clear sentence patterns and avoid unnecessary complexity."
        };
    }

    /// <summary>
    /// Only VerySimple and Simple change with the foreign-language flag; Advanced and Standard
    /// ignore it.
    /// </summary>
    private static string BuildQuestionInstruction(string label, bool foreignLanguage)
    {
        return label switch
        {
            "VerySimple" when foreignLanguage => "Prefer simple question patterns, recognition tasks, sentence completions, and controlled prompts. Keep each question short, ask only one thing, use source vocabulary, and avoid complex question syntax unless the teacher requests it.",
            "VerySimple" => "Prefer concrete recall, recognition, matching, ordering, sentence completions, and short controlled prompts. Keep each question short and ask only one thing.",
            "Simple" when foreignLanguage => "Use simple, direct question patterns, recognition or short-answer formats, source vocabulary, and one clear demand per item. Avoid advanced literary or grammatical forms unless requested.",
            "Simple" => "Use simple, direct question forms and avoid avoidable syntactic complexity. Ask only one thing per item.",
            "Advanced" => "More complex question forms, inference, comparison, and interpretation are allowed when source-based.",
            _ => "Use question forms appropriate to the subject, source, and learner group."
        };
    }

    private static string BuildAnswerInstruction(string label)
    {
        return label switch
        {
            "VerySimple" => "Prefer recognition, short answers, names, times, places, one-word answers, or short phrases. Require full sentences only when requested.",
            "Simple" => "Prefer short controlled answers or simple sentences; keep production demands modest.",
            "Advanced" => "Explanation, justification, comparison, and interpretation are allowed where appropriate.",
            _ => "Match answer length and production demand to the task and teacher instructions."
        };
    }

    private static string BuildCognitiveInstruction(string label)
    {
        return label switch
        {
            "VerySimple" => "Focus on concrete recall, recognition, matching, ordering, and simple comprehension.",
            "Simple" => "Focus on concrete comprehension with limited inference and clear scaffolding.",
            "Advanced" => "Allow inference, explanation, evaluation, interpretation, transfer, and subject terminology.",
            _ => "Use normal classroom cognitive demand with clear alignment to the objective."
        };
    }

    /// <summary>
    /// Teacher constraints are quoted trimmed and marked mandatory; with none, the text says
    /// proficiency advice is guidance.
    /// </summary>
    private static string BuildTeacherConstraintInstruction(AiTaskRequest request)
    {
        List<string> constraints = [];
        if (!string.IsNullOrWhiteSpace(request.MustHave))
        {
            constraints.Add("Must-have constraints are mandatory: " + request.MustHave.Trim());
        }
        if (!string.IsNullOrWhiteSpace(request.MustNotHave))
        {
            constraints.Add("Must-not-have constraints are mandatory: " + request.MustNotHave.Trim());
        }

        return constraints.Count == 0
            ? "No explicit teacher must-have or must-not-have constraint was provided. Treat proficiency issues as guidance, not as rigid grammar bans."
            : string.Join(" ", constraints) + " If a constraint cannot be followed, add a warning instead of silently ignoring it.";
    }

    /// <summary>
    /// Returns "1", "2" or empty; first-year phrases are checked first, so text naming both years
    /// yields "1".
    /// </summary>
    private static string ExtractLearningYear(AiTaskRequest request)
    {
        string text = Normalize(Join(request.TargetGroup, request.GradeLevel, request.LearningObjective, request.UserInstructions, request.ItemsText));
        // "year 1" is matched as a whole number, so "year 10" and "year 12" do not read as year 1.
        if (ContainsAny(text, "1 lernjahr", "1. lernjahr", "erstes lernjahr", "first year") || Regex.IsMatch(text, @"\byear 1\b"))
        {
            return "1";
        }

        if (ContainsAny(text, "2 lernjahr", "2. lernjahr", "second year", "year 2", "learning year 2"))
        {
            return "2";
        }

        return string.Empty;
    }

    /// <summary>
    /// True when the resolved year is "1" or the request text itself names a first year, so a
    /// LearningYear parameter of "2" is still read as first year if the instructions say "first
    /// year".
    /// </summary>
    private static bool LooksFirstLearningYear(string learningYear, AiTaskRequest request)
    {
        string text = Normalize(Join(learningYear, request.UserInstructions, request.TargetGroup, request.ItemsText));
        return learningYear.Trim().Equals("1", StringComparison.OrdinalIgnoreCase) ||
               ContainsAny(text, "first year", "1 lernjahr", "1. lernjahr", "erstes lernjahr") ||
               Regex.IsMatch(text, @"\byear 1\b");
    }

    /// <summary>
    /// "förder" is matched on accent-kept text because Normalize would turn it into "forder".
    /// </summary>
    private static bool LooksEasier(string value)
    {
        return ContainsAny(Normalize(value), "easier", "easy", "einfach", "leicht", "support", "foundation", "weak") ||
               (value ?? string.Empty).Normalize(NormalizationForm.FormC).Contains("förder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Because "forder" is matched with umlauts kept, "Förder" does not count as harder while
    /// "Forder…" does.
    /// </summary>
    private static bool LooksHarder(string value)
    {
        return ContainsAny(Normalize(value), "harder", "challenge", "advanced", "difficult", "schwer", "vertiefung") ||
               (value ?? string.Empty).Normalize(NormalizationForm.FormC).Contains("forder", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksWeak(string value)
    {
        // "foerder" covers the "oe" spelling, and "forderung" covers "Förderung" once the umlaut
        // is stripped. LooksHarder matches "forder" only on the text before umlauts are stripped.
        return ContainsAny(Normalize(value), "weak", "lower", "support", "foundation", "schwach", "foerder", "forderung", "unterstutz", "niedrig");
    }

    /// <summary>
    /// Substring matching means "high" also hits words such as "higher".
    /// </summary>
    private static bool LooksStrong(string value)
    {
        return ContainsAny(Normalize(value), "strong", "advanced", "high", "leistungsstark", "fortgeschritten", "hoch");
    }

    /// <summary>
    /// Same inclusion filter as SelectProficiencyReferences without the signal test; the &amp;&amp;
    /// applies after the whole "is … or …" pattern.
    /// </summary>
    private static bool HasUsableContext(ContextBundle contextBundle)
    {
        return contextBundle.Items.Any(item =>
            item.InclusionDecision is ContextInclusionDecision.ExplicitSelected or ContextInclusionDecision.EligibleIncluded or ContextInclusionDecision.EligibleMetadataOnly &&
            !string.IsNullOrWhiteSpace(item.Preview));
    }

    /// <summary>
    /// Rough estimate of four characters per token: 1,000 characters give 250, and non-blank text
    /// under four characters still counts as 1.
    /// </summary>
    private static int EstimateTokens(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? 0 : Math.Max(1, value.Length / 4);
    }

    /// <summary>
    /// Takes only the first run of digits: "Klasse 7b" gives 7, "10/11" gives 10; no digits, or a
    /// run too long for int, gives null.
    /// </summary>
    private static int? ExtractFirstNumber(string text)
    {
        string digits = new string((text ?? string.Empty).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out int number)
            ? number
            : null;
    }

    private static string SingleLine(string value)
    {
        return value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// Cuts to maxLength - 3 characters plus "...", so the result stays within maxLength whenever
    /// maxLength is at least 3.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        string normalized = value.Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(0, maxLength - 3)] + "...";
    }

    /// <summary>
    /// Needles are normalized too, so accented needles compare on the same stripped form as the
    /// text.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles)
    {
        return needles.Any(needle => text.Contains(Normalize(needle), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank values count as missing, so FirstNonEmpty falls through to the next candidate.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    }

    private static string Join(params string?[] values)
    {
        return string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// FormD splits accented letters into base letter plus combining mark; dropping the marks and
    /// lowercasing turns "Übung" into "ubung" and "Sätze" into "satze" before recomposing.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        StringBuilder builder = new(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
