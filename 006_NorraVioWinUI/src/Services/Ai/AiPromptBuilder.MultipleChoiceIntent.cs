/*
 * Builds the plain-text prompt sections for generated multiple-choice material and classifies what
 * kind of test the teacher wants. The content-rules builder asks ResolveMultipleChoiceTestIntent
 * for a classification. That method checks keywords in a fixed priority order, reading the
 * teacher's own fields separately from the learning-objective fields. The builder then turns the
 * result into conditional rule blocks and writes every decision back into request.Parameters as
 * strings, so this method changes the request as well as returning text. The teacher request,
 * focus and constraints builders each turn teacher input into one section and return an empty
 * string when there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiPromptBuilder
{
    private static string BuildSectionedPlainTextMultipleChoiceContentRulesSection(AiTaskRequest request, AiOutputPartOptions outputParts)
    {
        // Null and non-positive SecondaryItemCount both fall back to three options. This value
        // drives the option count in the student-page rule and the letter list in the
        // position-variation rule, so 4 gives "A, B, C, D" and the default gives "A, B, C".
        var optionCount = request.SecondaryItemCount is > 0 ? request.SecondaryItemCount.Value : 3;
        // A positive count such as 10 becomes "exactly 10 numbered multiple-choice questions".
        // Otherwise the phrase reads "exactly the requested number of numbered multiple-choice
        // questions", which leaves the count to other prompt sections.
        var count = request.RequestedItemCount > 0
            ? request.RequestedItemCount.ToString(CultureInfo.InvariantCulture)
            : "the requested number of";
        // The reason returned here is stored unchanged in StudentPageSourceReprintReason at the
        // end of the method, next to the boolean decision.
        var sourceReprintAllowed = IsSectionedPlainTextMultipleChoiceSourceReprintAllowed(request, out var sourceReprintReason);
        var rules = new List<string>
        {
            "- # Title contains one short classroom-ready material title.",
            $"- # Student Page contains a short student instruction, exactly {count} numbered multiple-choice questions when the source allows it, and exactly {optionCount} visible lettered options under every question.",
            "- Do not include answers, answer keys, or correct-answer marking in # Student Page.",
        };

        // The no-copy rule is added only when reprinting is not allowed, so an allowed reprint
        // simply removes the restriction instead of adding a rule that permits it.
        if (!sourceReprintAllowed)
        {
            rules.Add("- Use the primary source as the factual basis for the questions, but do not copy or reprint the source text in # Student Page unless the teacher explicitly requested a reading text or source excerpt.");
        }

        // Each optional output part adds either its content rule or an explicit omit rule, so the
        // model is told about every section in both cases.
        rules.Add(outputParts.IncludeSolutions
            ? "- # Solutions contains the same numbering and the correct option letter, with optional answer text if helpful."
            : "- Omit # Solutions because solutions were not requested.");
        rules.Add(outputParts.IncludeDidacticRemarks
            ? "- # Didactic Remarks must be practical classroom guidance, not just a description of what the test checks. Include a concrete use suggestion, such as individual work followed by pair comparison, asking students to justify answers with source evidence, discussing plausible distractors, and using focus words for vocabulary consolidation. Keep it about 3-6 concise sentences."
            : "- Omit # Didactic Remarks because didactic remarks were not requested.");
        rules.Add(outputParts.IncludeFocus
            ? "- # Focus Words contains one relevant item per line."
            : "- Omit # Focus Words because focus output was not requested.");
        rules.Add("- Each question has exactly one best answer unless the teacher requested multiple answers.");
        rules.Add("- Do not turn the task into gap-fill or matching.");
        rules.Add("- Use # Warnings only if there is a real limitation, conflict, missing source, source truncation, or uncertainty.");
        // Empty entries become blank lines when the list is joined with Environment.NewLine, which
        // separates the headed rule blocks in the prompt.
        rules.Add(string.Empty);
        rules.Add("OPTION QUALITY RULES");
        rules.Add("- Avoid duplicate or near-duplicate answer options within the same question.");
        rules.Add($"- Vary the correct option position across {string.Join(", ", Enumerable.Range(0, optionCount).Select(i => (char)('A' + i)))}.");
        rules.Add("- Distractors must be plausible but clearly wrong.");
        rules.Add("- Distractors should not all follow the same obvious pattern.");
        rules.Add("- For grammar tasks, the correct answer must be a real, idiomatic form. Distractors should be plausible learner errors, not invented impossible forms.");
        rules.Add("- Do not use characters, words, or scripts from unrelated languages unless they appear in the source or the teacher explicitly requested them.");

        var profile = LanguageSubjectProfileResolver.ResolveProfile(request);
        // The intent is resolved once, and both the rule blocks below and the diagnostic
        // parameters come from this single resolution, so they cannot disagree.
        var resolution = ResolveMultipleChoiceTestIntent(request);
        // Every diagnostic value is stored as a string by key, such as enum names from ToString
        // and "True"/"False" from bool, so readers of Parameters must parse them back.
        request.Parameters["MultipleChoiceTestIntent"] = resolution.Intent.ToString();
        request.Parameters["MultipleChoiceTestIntentReason"] = resolution.Reason;
        request.Parameters["TeacherInstructionPriorityApplied"] = bool.TrueString;
        request.Parameters["TeacherInstructionSpecificity"] = resolution.TeacherInstructionSpecificity.ToString();
        request.Parameters["SpecializedIntentSource"] = resolution.SpecializedIntentSource;
        request.Parameters["GrammarIntentIncluded"] = resolution.GrammarIntentIncluded.ToString();
        request.Parameters["GrammarIntentSuppressedReason"] = resolution.GrammarIntentSuppressedReason;
        request.Parameters["GrammarMultipleChoiceShape"] = resolution.GrammarShape.ToString();
        request.Parameters["GrammarShapeSource"] = resolution.GrammarShapeSource;
        request.Parameters["GrammarShapePromptFragment"] = resolution.GrammarShape.ToString();
        // "True" whenever any grammar shape was chosen, because choosing one shape means the rule
        // fragments for the other shape are left out of the prompt.
        request.Parameters["GrammarShapeConflictingFragmentsSuppressed"] = (resolution.GrammarShape != GrammarMultipleChoiceShape.None).ToString();
        // Records the opposite of the chosen shape as the suppressed fragment. When no shape was
        // chosen (None), nothing is suppressed and the value is empty.
        request.Parameters["SuppressedGrammarShapeFragments"] = resolution.GrammarShape switch
        {
            GrammarMultipleChoiceShape.SentenceBasedPractice => "TechnicalAnalysis",
            GrammarMultipleChoiceShape.TechnicalAnalysis => "SentenceBasedPractice",
            _ => string.Empty,
        };

        // Grammar intent is true only in three resolution paths: a specific grammar request from
        // the teacher, a grammar-focused wizard subtype, or a generic instruction with a clearly
        // grammar-focused objective.
        if (resolution.GrammarIntentIncluded)
        {
            rules.Add(string.Empty);
            // TechnicalAnalysis can come only from a teacher instruction classified as a specific
            // grammar task; the wizard and objective paths always give SentenceBasedPractice.
            if (resolution.GrammarShape == GrammarMultipleChoiceShape.TechnicalAnalysis)
            {
                rules.Add("GRAMMAR ANALYSIS MULTIPLE-CHOICE");
                rules.Add("Create grammar-analysis multiple-choice questions because the teacher explicitly requested analysis, grammatical identification, rule explanation, or terminology.");
                rules.Add("Ask students to identify constructions, forms, roles, cases, endings, or grammatical rules.");
                rules.Add("Question stems may use the resolved grammar/meta language.");
                rules.Add("Use concise examples and concise answer options.");
            }
            else
            {
                rules.Add("GRAMMAR PRACTICE MULTIPLE-CHOICE");
                rules.Add("Create sentence-based grammar practice, not technical grammar analysis.");
                rules.Add("Use short, natural sentence frames or short contextualized examples.");
                rules.Add("Students choose the correct form, phrase, or sentence.");
                rules.Add("Every correct option must produce a complete, grammatical, idiomatic sentence.");
                rules.Add("Respect verb complement patterns and required function words.");
                rules.Add("For reflexive verbs, include the required reflexive pronoun either in the sentence frame or in the answer option.");
                rules.Add("Avoid asking students to name endings, cases, constructions, or grammatical functions unless the teacher explicitly requested analysis.");
                rules.Add(string.Empty);
                rules.Add("SENTENCE-FRAME QUALITY");
                rules.Add("Only create sentence frames where the correct answer produces a complete, grammatical, idiomatic sentence.");
                rules.Add("Do not use a verb with the wrong complement pattern.");
                rules.Add("Do not omit required prepositions, particles, articles, reflexive pronouns, or agreement markers.");
                rules.Add("Do not create sentence frames that become grammatical only after adding words not shown in the item.");
                rules.Add("Do not create broken literal translations.");
            }

            // The classical-language block and the modern foreign-language block are mutually
            // exclusive. The modern block also needs the sentence-practice shape, so technical
            // analysis in a modern language gets no extra language block.
            if (profile.LanguageEducationMode == LanguageEducationMode.ClassicalLanguage)
            {
                rules.Add(string.Empty);
                if (resolution.GrammarShape == GrammarMultipleChoiceShape.TechnicalAnalysis)
                {
                    rules.Add("CLASSICAL LANGUAGE ANALYSIS");
                    rules.Add("- For Latin/Greek analysis tasks, use the classroom language for question stems and grammar explanations.");
                    rules.Add("- Use Latin/Greek in examples, forms, source excerpts, and answer options where appropriate.");
                    rules.Add("- Avoid word-order-only distinctions unless word order is explicitly the learning objective.");
                }
                else
                {
                    rules.Add("CLASSICAL LANGUAGE GRAMMAR PRACTICE");
                    rules.Add("- Do not use word order alone as the distinguishing criterion unless word order is explicitly the learning objective.");
                    rules.Add("- If several Latin word orders are grammatically possible, do not present them as only one correct answer.");
                    rules.Add("- For classical-language grammar practice, prefer short sentence-based form choices by default.");
                    rules.Add("- Use the classroom language for the short instruction if needed, but keep the exercise forms/examples in Latin or Greek.");
                    rules.Add("- Only ask construction-analysis questions when the teacher explicitly requested analysis.");
                    rules.Add("- For AcI practice, prefer compact sentence frames such as Marcus putat puellam ____ or Magister dicit discipulos ____.");
                }
            }
            else if (resolution.GrammarShape == GrammarMultipleChoiceShape.SentenceBasedPractice
                && (profile.IsModernForeignLanguage || profile.LanguageEducationMode == LanguageEducationMode.AdditionalLanguage))
            {
                rules.Add(string.Empty);
                rules.Add("MODERN FOREIGN-LANGUAGE PRACTICE");
                rules.Add("- Prefer immersive target-language sentence practice.");
                rules.Add("- Use short natural target-language sentences.");
                rules.Add("- Avoid teacher-language grammar terminology and technical question stems unless explicitly requested.");
                rules.Add("- Do not turn the task into translation unless the teacher explicitly requested translation, mediation, or bilingual practice.");
            }
        }

        // Only language-learning subjects get the quality block. Other subjects still have the
        // objective keys written in the else branch, so these keys are set on every call.
        if (profile.IsLanguageLearningSubject)
        {
            // The label is found from a wider signal than intent resolution uses; it also includes
            // the learning objective and the Focus parameter. A grammar word in the objective
            // alone can therefore produce a label without producing grammar intent.
            var grammarObjectiveLabel = DetectGrammarObjectiveLabel(request);
            request.Parameters["GrammarObjectiveDetected"] = (!string.IsNullOrWhiteSpace(grammarObjectiveLabel)).ToString();
            request.Parameters["GrammarObjectiveLabel"] = grammarObjectiveLabel;
            // The strict tense/form focus rule needs both a detected objective label and resolved
            // grammar intent. For example, a "passe simple" objective with a factual teacher
            // request takes the else branch.
            if (!string.IsNullOrWhiteSpace(grammarObjectiveLabel) && resolution.GrammarIntentIncluded)
            {
                rules.Add(string.Empty);
                rules.Add("LANGUAGE-LEARNING QUALITY RULES");
                rules.Add("If the learning objective or teacher request names a specific tense, form, or grammatical structure, use that form as the main practice focus in question stems, examples, and answer options where natural. Do not switch to another tense or structure as the main practice form unless the teacher requested comparison.");
                request.Parameters["GrammarObjectivePromptRuleIncluded"] = bool.TrueString;
            }
            else
            {
                // The header is still added in this branch because the correctness rules added
                // after this if/else always follow it, so the block is never empty.
                rules.Add(string.Empty);
                rules.Add("LANGUAGE-LEARNING QUALITY RULES");
                request.Parameters["GrammarObjectivePromptRuleIncluded"] = bool.FalseString;
                // When a grammar objective exists but grammar intent was not resolved, the
                // objective is downgraded to background guidance and at most one incidental
                // grammar item is allowed.
                if (!string.IsNullOrWhiteSpace(grammarObjectiveLabel))
                {
                    rules.Add("- Treat background grammar objectives as background language guidance only. Do not turn a factual/source task into grammar analysis unless the teacher explicitly requested grammar practice.");
                    rules.Add("- At most one incidental grammar-awareness item may appear if it naturally supports the teacher request and source.");
                }
            }

            // The no-translation rule is skipped when the teacher explicitly asked for bilingual
            // or translation work, so it cannot contradict that request.
            if ((profile.IsModernForeignLanguage || profile.LanguageEducationMode == LanguageEducationMode.AdditionalLanguage)
                && !TeacherExplicitlyRequestedBilingualOrTranslationTask(request))
            {
                rules.Add("- Do not turn the task into a translation exercise unless the teacher explicitly requested translation, mediation, bilingual practice, or vocabulary translation.");
            }
            rules.Add("- Before final output, check that all student-facing sentences are grammatically correct, idiomatic, and natural in the resolved student-facing exercise language.");
            rules.Add("- Do not output broken, literal, or unnatural learner-language sentences.");

            if (profile.IsBeginnerLanguageLearner)
            {
                rules.Add("- For beginner learners, use short, natural, grammatically correct sentences. Prefer simple sentence patterns.");
            }
        }
        else
        {
            // Explicit false and empty values for non-language subjects mean that anyone reading
            // Parameters finds these keys whichever branch ran.
            request.Parameters["GrammarObjectiveDetected"] = bool.FalseString;
            request.Parameters["GrammarObjectiveLabel"] = string.Empty;
            request.Parameters["GrammarObjectivePromptRuleIncluded"] = bool.FalseString;
        }
        request.Parameters["RepeatedRuleSuppressionApplied"] = bool.TrueString;
        request.Parameters["StudentPageSourceReprintAllowed"] = sourceReprintAllowed.ToString();
        request.Parameters["StudentPageSourceReprintReason"] = sourceReprintReason;

        // The rules are returned as one block with one rule per line; the empty entries added
        // above give the blank separator lines.
        return string.Join(Environment.NewLine, rules);
    }

    private static string DetectGrammarObjectiveLabel(AiTaskRequest request)
    {
        // The signal combines teacher fields, the objective and focus fields. string.Join treats
        // null elements as empty strings, so missing fields only add extra spaces.
        var signal = string.Join(" ", new[]
        {
            request.UserInstructions,
            request.LearningObjective,
            request.ItemsText,
            request.MustHave,
            GetParameter(request, "Topic"),
            GetParameter(request, "LearningObjective"),
            GetParameter(request, "Focus"),
            GetParameter(request, "RequestedActivityIntents")
        });

        // Patterns are tried in order and the first match wins, so specific labels come before the
        // broad catch-all. For example, "simple past tense" returns "simple past", not "grammar
        // form". "\bconjugat" and "\bdeclin" have no closing boundary, so they also match longer
        // word forms such as "conjugating".
        foreach (var (pattern, label) in new[]
        {
            (@"\bpass[eé]\s+simple\b", "passe simple"),
            (@"\bpass[eé]\s+compos[eé]\b", "passe compose"),
            (@"\bsimple past\b", "simple past"),
            (@"\bpresent tense\b|\bverbs? in the present\b", "present tense"),
            (@"\bconjugation\b|\bconjugat", "conjugation"),
            (@"\bdeclension\b|\bdeclin", "declension"),
            (@"\bcases?\b|\bcase endings?\b", "cases"),
            (@"\barticles?\b", "articles"),
            (@"\badjective endings?\b", "adjective endings"),
            (@"\bAcI\b|\binfinitive construction\b", "infinitive construction"),
            (@"\bagreement\b", "agreement"),
            (@"\btense\b|\bverb forms?\b|\bgrammar\b", "grammar form")
        })
        {
            // The match ignores case and uses invariant culture, so "Passé Simple" matches the
            // first pattern the same way as "passe simple".
            if (Regex.IsMatch(signal, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return label;
            }
        }

        // An empty string means no grammar objective; the caller tests it with IsNullOrWhiteSpace.
        return string.Empty;
    }

    /// <summary>
    /// The primary signal holds only the teacher's own fields and Topic; the supporting signal
    /// holds the objective fields. The branches below form a priority ladder: specific teacher
    /// categories first, then the wizard subtype, then the objective fallback, then source, then
    /// the factual default. For example, instruction "multiple choice" with an objective of
    /// "practice conjugation of verbs" and a non-grammar wizard subtype becomes
    /// GrammarFormRecognition from "LearningObjective" with SentenceBasedPractice.
    /// </summary>
    private static MultipleChoiceIntentResolution ResolveMultipleChoiceTestIntent(AiTaskRequest request)
    {
        var primarySignal = string.Join(" ", new[]
        {
            request.UserInstructions,
            request.ItemsText,
            request.MustHave,
            GetParameter(request, "Topic")
        });
        var supportingSignal = string.Join(" ", new[] { request.LearningObjective, GetParameter(request, "LearningObjective"), GetParameter(request, "RequestedActivityIntents") });
        var teacherSpecificity = ResolveTeacherInstructionSpecificity(request, primarySignal);
        var grammarIntentComesFromObjective = ContainsGrammarIntent(supportingSignal);
        var objectiveClearlyGrammar = ObjectiveClearlyGrammarPractice(supportingSignal);
        var sourceIsIncluded = SourceIncludedForMultipleChoice(request);
        // A factual or source request from the teacher wins over any grammar in the objective. The
        // suppressed reason records that the objective did carry grammar wording.
        if (teacherSpecificity == TeacherInstructionSpecificity.SpecificFactualOrSourceTask)
        {
            return new MultipleChoiceIntentResolution(
                ContainsSourceIntent(primarySignal) || sourceIsIncluded ? MultipleChoiceTestIntent.SourceInterpretation : MultipleChoiceTestIntent.FactualComprehension,
                "TeacherRequest",
                teacherSpecificity,
                "None",
                false,
                grammarIntentComesFromObjective ? "TeacherInstructionRequestedFactualTask" : "None",
                GrammarMultipleChoiceShape.None,
                "None");
        }

        // Only this branch passes allowTechnicalAnalysis as true, so it is the only way to get
        // GrammarConstructionAnalysisPractice.
        if (teacherSpecificity == TeacherInstructionSpecificity.SpecificGrammarTask)
        {
            var grammarShape = ResolveGrammarMultipleChoiceShape(primarySignal, true);
            return new MultipleChoiceIntentResolution(
                grammarShape == GrammarMultipleChoiceShape.TechnicalAnalysis ? MultipleChoiceTestIntent.GrammarConstructionAnalysisPractice : MultipleChoiceTestIntent.GrammarFormRecognition,
                "TeacherRequest",
                teacherSpecificity,
                "TeacherInstruction",
                true,
                "None",
                grammarShape,
                "TeacherInstruction");
        }

        if (teacherSpecificity == TeacherInstructionSpecificity.SpecificTranslationOrMediationTask)
        {
            return new MultipleChoiceIntentResolution(
                MultipleChoiceTestIntent.TranslationChoice,
                "TeacherRequest",
                teacherSpecificity,
                "TeacherInstruction",
                false,
                grammarIntentComesFromObjective ? "TeacherInstructionSpecificButNotGrammar" : "None",
                GrammarMultipleChoiceShape.None,
                "None");
        }

        if (teacherSpecificity == TeacherInstructionSpecificity.SpecificVocabularyTask)
        {
            return new MultipleChoiceIntentResolution(
                MultipleChoiceTestIntent.VocabularyRecognition,
                "TeacherRequest",
                teacherSpecificity,
                "TeacherInstruction",
                false,
                grammarIntentComesFromObjective ? "TeacherInstructionSpecificButNotGrammar" : "None",
                GrammarMultipleChoiceShape.None,
                "None");
        }

        // The wizard subtype is checked only after all specific teacher categories, so an explicit
        // factual, translation or vocabulary instruction overrides a grammar-flavoured wizard
        // choice.
        if (IsGrammarFocusedWizardSubtype(request))
        {
            return new MultipleChoiceIntentResolution(
                MultipleChoiceTestIntent.GrammarFormRecognition,
                "WizardSubtype",
                teacherSpecificity,
                "WizardSubtype",
                true,
                "None",
                GrammarMultipleChoiceShape.SentenceBasedPractice,
                "WizardSubtype");
        }

        // The objective fallback applies only to generic or empty instructions. A
        // SpecificOtherTask instruction never takes grammar intent from the objective.
        if (teacherSpecificity == TeacherInstructionSpecificity.EmptyOrGeneric && objectiveClearlyGrammar)
        {
            return new MultipleChoiceIntentResolution(
                MultipleChoiceTestIntent.GrammarFormRecognition,
                "LearningObjective",
                teacherSpecificity,
                "LearningObjectiveFallback",
                true,
                "None",
                GrammarMultipleChoiceShape.SentenceBasedPractice,
                "LearningObjectiveFallback");
        }

        // Source words in the primary signal can reach this point only when the instruction was
        // classified as generic, for example when they appear only in Topic. The reason is then
        // "TeacherRequest"; an included source alone gives "SourceType".
        if (ContainsSourceIntent(primarySignal) || sourceIsIncluded)
        {
            return new MultipleChoiceIntentResolution(
                MultipleChoiceTestIntent.SourceInterpretation,
                ContainsSourceIntent(primarySignal) ? "TeacherRequest" : "SourceType",
                teacherSpecificity,
                "None",
                false,
                grammarIntentComesFromObjective
                    ? (teacherSpecificity == TeacherInstructionSpecificity.EmptyOrGeneric ? "LearningObjectiveOnly" : "TeacherInstructionSpecificButNotGrammar")
                    : "None",
                GrammarMultipleChoiceShape.None,
                "None");
        }

        // The fallback is factual comprehension. Its reason is "TeacherRequest" only when the
        // teacher wrote a specific request that fits no category, and "Default" when the
        // instruction was empty or generic.
        return new MultipleChoiceIntentResolution(
            MultipleChoiceTestIntent.FactualComprehension,
            teacherSpecificity == TeacherInstructionSpecificity.SpecificOtherTask ? "TeacherRequest" : "Default",
            teacherSpecificity,
            "None",
            false,
            grammarIntentComesFromObjective
                ? (teacherSpecificity == TeacherInstructionSpecificity.EmptyOrGeneric ? "LearningObjectiveOnly" : "TeacherInstructionSpecificButNotGrammar")
                : "None",
            GrammarMultipleChoiceShape.None,
            "None");
    }

    /// <summary>
    /// Technical analysis needs both permission and analysis wording. For example, "ask students to
    /// identify the construction" with permission returns TechnicalAnalysis, and the same text
    /// without permission returns SentenceBasedPractice.
    /// </summary>
    private static GrammarMultipleChoiceShape ResolveGrammarMultipleChoiceShape(string signal, bool allowTechnicalAnalysis)
    {
        if (!allowTechnicalAnalysis || !ContainsTechnicalGrammarAnalysisIntent(signal))
        {
            return GrammarMultipleChoiceShape.SentenceBasedPractice;
        }

        return GrammarMultipleChoiceShape.TechnicalAnalysis;
    }

    /// <summary>
    /// The phrase list mixes English and German wording, so requests written in either language are
    /// recognised.
    /// </summary>
    private static bool ContainsTechnicalGrammarAnalysisIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "analyse", "analysis", "analysiere", "Analysefragen", "identify the construction", "identify construction", "construction analysis",
            "Konstruktion", "bestimme", "grammatical role", "grammatische Rolle", "grammatical function", "grammatische Funktion",
            "Funktion hat", "which construction", "welche Konstruktion", "which word is", "welches Wort",
            "accusative subject", "Akkusativ-Subjekt", "which ending", "welche Endung", "which case", "welcher Kasus",
            "Kasus, Numerus und Genus", "rule explanation", "Regel", "Erklaere", "Erkläre"
        });
    }

    /// <summary>
    /// Both grammar intent values count as grammar; the other intents do not.
    /// </summary>
    private static bool IsGrammarMultipleChoiceIntent(MultipleChoiceTestIntent intent)
    {
        return intent is MultipleChoiceTestIntent.GrammarConstructionAnalysisPractice or MultipleChoiceTestIntent.GrammarFormRecognition;
    }

    /// <summary>
    /// This list contains every entry of the form-intent list below, so any text that matches form
    /// intent also matches this check. Short entries such as "case" and "forms" make it broad.
    /// </summary>
    private static bool ContainsGrammarIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "Grammatik", "grammar", "AcI", "Akkusativ mit Infinitiv", "conjugation", "tense", "case",
            "Kasus", "declension", "forms", "form recognition", "present tense", "passe simple", "passé simple",
            "simple past", "article forms", "agreement", "infinitive", "construction"
        });
    }

    private static bool ContainsGrammarFormIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "conjugation", "tense", "case", "Kasus", "declension", "forms", "present tense", "passe simple", "passé simple",
            "simple past", "article forms", "agreement"
        });
    }

    /// <summary>
    /// "about the text" appears in both this list and the source list. Either one routes the
    /// teacher signal to the factual/source category, and the source list then selects
    /// SourceInterpretation.
    /// </summary>
    private static bool ContainsFactualIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "historische Fakten", "facts", "factual", "content questions", "about the text", "Sachfragen", "Inhaltsfragen"
        });
    }

    private static bool ContainsSourceIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "source-based", "source based", "Quellen", "Quelle", "Textgrundlage", "about the text", "from the text", "source interpretation"
        });
    }

    private static bool ContainsTranslationIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "translation", "translate", "uebersetzung", "Übersetzung", "mediation", "Sprachmittlung"
        });
    }

    private static bool ContainsVocabularyIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "vocabulary", "Vokabel", "word meaning", "Wortschatz"
        });
    }

    private static bool SourceIncludedForMultipleChoice(AiTaskRequest request)
    {
        // The second key is used only when the first lookup gives null. Anything bool.TryParse
        // rejects, including null, counts as not included.
        return bool.TryParse(GetParameter(request, "PrimarySourceIncluded") ?? GetParameter(request, "SectionedPlainTextSourceIncluded"), out var included) && included;
    }

    /// <summary>
    /// The order of checks sets precedence. For example, "grammar questions about the text" is a
    /// factual/source task, because "about the text" is tested before the grammar words.
    /// </summary>
    private static TeacherInstructionSpecificity ResolveTeacherInstructionSpecificity(AiTaskRequest request, string teacherSignal)
    {
        // An instruction counts as generic only when ItemsText and MustHave are also blank; filled
        // items or must-have text make the teacher signal count as specific.
        if (IsGenericTeacherInstruction(request.UserInstructions, GetParameter(request, "Topic")) && string.IsNullOrWhiteSpace(request.ItemsText) && string.IsNullOrWhiteSpace(request.MustHave))
        {
            return TeacherInstructionSpecificity.EmptyOrGeneric;
        }

        if (ContainsFactualIntent(teacherSignal) || ContainsSourceIntent(teacherSignal) || ContainsReadingComprehensionIntent(teacherSignal))
        {
            return TeacherInstructionSpecificity.SpecificFactualOrSourceTask;
        }

        if (ContainsGrammarIntent(teacherSignal) || ContainsTechnicalGrammarAnalysisIntent(teacherSignal))
        {
            return TeacherInstructionSpecificity.SpecificGrammarTask;
        }

        if (ContainsTranslationIntent(teacherSignal))
        {
            return TeacherInstructionSpecificity.SpecificTranslationOrMediationTask;
        }

        if (ContainsVocabularyIntent(teacherSignal))
        {
            return TeacherInstructionSpecificity.SpecificVocabularyTask;
        }

        // The joined signal always contains separator spaces, so IsNullOrWhiteSpace is true only
        // when every field is null or blank, which gives EmptyOrGeneric instead of
        // SpecificOtherTask.
        return string.IsNullOrWhiteSpace(teacherSignal)
            ? TeacherInstructionSpecificity.EmptyOrGeneric
            : TeacherInstructionSpecificity.SpecificOtherTask;
    }

    /// <summary>
    /// Returns true for a blank instruction, a bare multiple-choice label, a "create material for
    /// the topic:" template without intent words, or an instruction that only repeats the topic.
    /// </summary>
    private static bool IsGenericTeacherInstruction(string instruction, string topic)
    {
        var normalized = (instruction ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        // Lowercasing and collapsing whitespace make "Multiple   Choice" equal "multiple choice"
        // for the exact-match check below.
        var comparable = Regex.Replace(normalized.ToLowerInvariant(), @"\s+", " ").Trim();
        var topicComparable = (topic ?? string.Empty).Trim().ToLowerInvariant();
        // Only exact matches count, so "multiple choice quiz on verbs" is not generic here.
        if (comparable is "multiple-choice" or "multiple choice" or "multiple-choice test" or "multiple choice test" or "mc" or "mc test")
        {
            return true;
        }

        if (comparable.StartsWith("create material for the topic:", StringComparison.Ordinal)
            || comparable.StartsWith("create material for topic:", StringComparison.Ordinal))
        {
            // The template prefix counts as generic only when the rest of the text shows no
            // factual, source, grammar, vocabulary or translation wording. The checks run on the
            // trimmed original text, not the lowercased copy.
            return !ContainsFactualIntent(normalized)
                   && !ContainsSourceIntent(normalized)
                   && !ContainsGrammarIntent(normalized)
                   && !ContainsVocabularyIntent(normalized)
                   && !ContainsTranslationIntent(normalized);
        }

        // The topic is trimmed and lowercased but its inner whitespace is not collapsed. An empty
        // topic never matches, so an instruction such as "verbs" with no topic is not generic.
        return !string.IsNullOrWhiteSpace(topicComparable) && string.Equals(comparable, topicComparable, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The subtype-style parameters are joined into one string, so a grammar keyword in any one of
    /// them makes the subtype grammar-focused.
    /// </summary>
    private static bool IsGrammarFocusedWizardSubtype(AiTaskRequest request)
    {
        return ContainsGrammarIntent(string.Join(" ", new[]
        {
            GetParameter(request, "WizardSubtype"),
            GetParameter(request, "MultipleChoiceSubtype"),
            GetParameter(request, "RequestedTaskTypeRaw"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType")
        }));
    }

    /// <summary>
    /// An objective counts as clear grammar practice only when it has grammar wording, contains one
    /// of the practice phrases, and contains none of the mixed-background words. For example,
    /// "practice conjugation of verbs in a source" fails because of "source".
    /// </summary>
    private static bool ObjectiveClearlyGrammarPractice(string objectiveSignal)
    {
        if (string.IsNullOrWhiteSpace(objectiveSignal) || !ContainsGrammarIntent(objectiveSignal))
        {
            return false;
        }

        var mixedBackground = ContainsAnySignal(objectiveSignal, new[]
        {
            "history", "histor", "United States", "vocabulary", "Wortschatz", "Vokabel", "pronounce", "Aussprache",
            "reading comprehension", "Textverst", "source", "Quelle"
        });

        return ContainsAnySignal(objectiveSignal, new[]
        {
            "Grammatik", "grammar", "practice conjugation", "conjugation of", "Konjugation", "verb forms", "form practice",
            "AcI", "Akkusativ mit Infinitiv", "declension", "case endings", "article forms"
        }) && !mixedBackground;
    }

    private static bool ContainsReadingComprehensionIntent(string value)
    {
        return ContainsAnySignal(value, new[]
        {
            "reading comprehension", "Leseverstehen", "Textverstaendnis", "Textverständnis", "comprehension questions", "Verstaendnisfragen", "Verständnisfragen"
        });
    }

    /// <summary>
    /// The fixed preamble ranks the teacher instruction above inferred goals. The lines added after
    /// it carry the instruction itself plus the topic, type and count metadata.
    /// </summary>
    private static string BuildTeacherRequestSection(AiTaskRequest request)
    {
        var lines = new List<string>
        {
            "The following teacher instructions define what to create.",
            "Treat this as the primary task instruction.",
            "Do not override it with inferred grammar, vocabulary, differentiation, source-analysis, or learning-objective goals.",
            "Use learning objectives only as background guidance unless the teacher instruction explicitly asks to test or practice them."
        };

        AddPlainLine(lines, request.UserInstructions);
        AddLine(lines, "Topic", GetParameter(request, "Topic"));
        // MaterialType is passed before GeneratedMaterialType, and the task-type line passes the
        // two comprehension task-type keys in the same way.
        AddLine(lines, "Material type", FirstNonEmpty([
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType")
        ]));
        AddLine(lines, "Task type", FirstNonEmpty([
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType")
        ]));
        if (request.RequestedItemCount > 0)
        {
            lines.Add($"Requested count: {request.RequestedItemCount}.");
        }

        // The secondary count is shown without saying whether it means options or something else,
        // which matches its double use as the option count in the rules builder.
        if (request.SecondaryItemCount is > 0)
        {
            lines.Add($"Secondary count/options: {request.SecondaryItemCount.Value}.");
        }

        if (!string.IsNullOrWhiteSpace(request.LearningObjective))
        {
            lines.Add("Learning objective for background: " + request.LearningObjective.Trim() + ".");
        }
        lines.Add("Teacher ideas, word focus, and Focus elements override inferred lesson objectives when deciding the concrete task focus.");

        // Only the vocabulary, grammar and content focus values add a line; any other value leaves
        // the section without a focus statement.
        var gapFillFocus = ResolveGapFillFocus(request);
        if (gapFillFocus == GapFillFocus.Vocabulary)
        {
            lines.Add("This is a vocabulary exercise, not a pure grammar drill.");
            lines.Add("The lesson objective may provide context, but the teacher request defines the task focus.");
        }
        else if (gapFillFocus == GapFillFocus.Grammar)
        {
            lines.Add("This is a grammar-focused gap-fill exercise. Keep the requested grammar target consistent across items.");
        }
        else if (gapFillFocus == GapFillFocus.Content)
        {
            lines.Add("This is a content-focused gap-fill exercise. The missing words should test meaningful topic knowledge and vocabulary in context.");
        }

        // Blank or whitespace-only lines are dropped before joining, so the helper calls above may
        // add empty entries without leaving gaps.
        return string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    private static string BuildTeacherFocusSection(AiTaskRequest request)
    {
        // With no items, or none parsed from the text, the section is an empty string.
        if (string.IsNullOrWhiteSpace(request.ItemsText))
        {
            return string.Empty;
        }

        var focusItems = ParseCompactFocusItems(request.ItemsText);
        if (focusItems.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("These Items Tested entries are mandatory. In free text, make each one a central, meaningful element; in an exercise/task, test each one explicitly. Do not replace them with inferred lesson targets.");
        // At most the first 16 parsed items are listed, so with 20 entries the last four are not
        // sent.
        foreach (var item in focusItems.Take(16))
        {
            sb.AppendLine($"- {item}");
        }

        return sb.ToString();
    }

    private static string BuildTeacherConstraintsSection(AiTaskRequest request)
    {
        // The dedicated request fields come before the parameter keys in each list, and must-avoid
        // also takes the ForbiddenContent key into account.
        var mustInclude = FirstNonEmpty([request.MustHave, GetParameter(request, "MustInclude")]);
        var mustAvoid = FirstNonEmpty([request.MustNotHave, GetParameter(request, "MustNotInclude"), GetParameter(request, "ForbiddenContent")]);
        // Returns an empty section when there is neither an include nor an avoid constraint.
        if (string.IsNullOrWhiteSpace(mustInclude) && string.IsNullOrWhiteSpace(mustAvoid))
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("Treat these constraints as mandatory. If one cannot be followed, add a real warning.");
        if (!string.IsNullOrWhiteSpace(mustInclude))
        {
            sb.AppendLine();
            sb.AppendLine("Must include:");
            // When parsing gives no items, DefaultIfEmpty prints the whole trimmed text as a
            // single bullet, so a constraint that cannot be split is still passed on.
            foreach (var item in ParseCompactFocusItems(mustInclude).DefaultIfEmpty(mustInclude.Trim()))
            {
                sb.AppendLine($"- {item}");
            }
        }

        if (!string.IsNullOrWhiteSpace(mustAvoid))
        {
            sb.AppendLine();
            sb.AppendLine("Must avoid:");
            foreach (var item in ParseCompactFocusItems(mustAvoid).DefaultIfEmpty(mustAvoid.Trim()))
            {
                sb.AppendLine($"- {item}");
            }
        }

        return sb.ToString();
    }
}
