/*
 * Checks AI text-transform output against simple per-transform rules, and builds the prompt for
 * transforming one existing text artifact. AiTransformOutputValidator collapses whitespace in
 * input and output, runs its checks in a fixed order and returns the first failing reason as a
 * short code, or the shared Pass result. ArtifactTransformPromptBuilder fills a fixed template
 * from the artifact contract, the transform semantics from TransformSemanticCatalog and filtered
 * teaching context. On a repair attempt it appends the earlier failure reason, so the retried
 * answer can address that specific failure. The partial AiTaskService section declares nested
 * records for context state and prompt-ready context items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai
{
    public sealed partial class AiTaskService : IMaterialGenerationService
    {
        internal sealed partial record OutputBudgetResolution
        {
        }

        /// <summary>
        /// Positional record holding one context item's identity, its availability, use, processing
        /// and scope states, its rubric key and whether it is selected.
        /// </summary>
        private sealed record ContextStateSnapshotItem(
            string Id,
            string DisplayName,
            string SourceKind,
            ContextAvailabilityState AvailabilityState,
            ContextUseMode UseMode,
            ContextProcessingState ProcessingState,
            ContextScopeKind ScopeKind,
            string RubricKey,
            bool IsSelected);

        /// <summary>
        /// Pairs the context items kept for a prompt with any warnings produced while choosing
        /// them.
        /// </summary>
        private sealed record PromptReadyContextItems(
            IReadOnlyList<ContextItem> IncludedItems,
            IReadOnlyList<string> Warnings);
    }

    public sealed record AiTransformValidationResult(bool IsValid, string Reason)
    {
        /// <summary>
        /// Every passing path returns this one shared instance, with the reason "pass".
        /// </summary>
        public static readonly AiTransformValidationResult Pass = new(true, "pass");
    }

    public sealed class AiTransformOutputValidator
    {
        /// <summary>
        /// Empty output fails first. Evaluate returns before any change or length checks, so a
        /// review is judged only on whether it reads as evaluative.
        /// </summary>
        public AiTransformValidationResult Validate(string input, string output, AiTextTransform transform, string? targetLanguage = null)
        {
            var normalizedInput = Normalize(input);
            var normalizedOutput = Normalize(output);
            if (string.IsNullOrWhiteSpace(normalizedOutput)) return new(false, "empty_output");
            if (transform == AiTextTransform.Evaluate)
            {
                if (!LooksEvaluative(normalizedOutput)) return new(false, "evaluation_not_evaluative");
                return AiTransformValidationResult.Pass;
            }
            // GrammarSpelling skips the meaningful-change check, so an output identical to its
            // input can pass for that transform.
            if (transform != AiTextTransform.GrammarSpelling && !SparkleTextTransformationComparer.IsMeaningfullyChanged(normalizedInput, normalizedOutput)) return new(false, "insufficient_transformation");
            if (transform == AiTextTransform.Shorten && !IsActuallyShorter(normalizedInput, normalizedOutput)) return new(false, "shorten_not_shorter");
            if (transform == AiTextTransform.Expand && !IsActuallyExpanded(normalizedInput, normalizedOutput)) return new(false, "expand_not_longer");
            if (transform == AiTextTransform.Translate)
            {
                // Translate fails without a target language even when the text changed.
                if (string.IsNullOrWhiteSpace(targetLanguage)) return new(false, "translate_target_language_missing");
                if (!LooksLikeTargetLanguage(normalizedOutput, targetLanguage)) return new(false, "translate_target_language_not_detected");
            }
            return AiTransformValidationResult.Pass;
        }

        private static bool IsActuallyShorter(string input, string output)
        {
            // Inputs under 24 characters only need fewer characters. Longer inputs must also drop
            // about a tenth of their words, at least one. For example, 50 input words allow at
            // most 45, 5 allow at most 4, and a single word allows 1.
            if (input.Length < 24) return output.Length < input.Length;
            var inputWords = WordCount(input);
            var outputWords = WordCount(output);
            return output.Length < input.Length && outputWords <= Math.Max(1, inputWords - Math.Max(1, inputWords / 10));
        }

        private static bool IsActuallyExpanded(string input, string output)
        {
            // Growth needed: a 30-character input needs 5 more characters, a 60-character input
            // needs 12 (the floor), and a 200-character input needs 20. The output must also have
            // strictly more words.
            var requiredGrowth = input.Length < 40 ? 5 : Math.Max(12, input.Length / 10);
            return output.Length >= input.Length + requiredGrowth && WordCount(output) > WordCount(input);
        }

        /// <summary>
        /// Needs at least 8 words and one English or German evaluative stem. \w* lets longer forms
        /// match, so "improvement" or "ambiguous" count.
        /// </summary>
        private static bool LooksEvaluative(string text) => WordCount(text) >= 8
            && Regex.IsMatch(text, @"(?i)\b(?:clarity|clear|unclear|strength|improve|appropriate|suitable|difficulty|alignment|complete|precise|ambigu|tone|structure|clarity|stärke|verbesser|geeignet|angemessen|schwierig|klar|unklar|präzis|struktur)\w*\b", RegexOptions.CultureInvariant);

        private static bool LooksLikeTargetLanguage(string text, string targetLanguage)
        {
            // Languages are matched by name or code. Any other value returns true, so only the
            // listed languages are checked. For a listed language, one common function word or one
            // characteristic accented letter is enough to pass. Italian has no letter alternative.
            var language = targetLanguage.Trim().ToLowerInvariant();
            return language is "german" or "de" or "deutsch" ? Regex.IsMatch(text, @"(?i)\b(?:der|die|das|und|ist|sind|mit|für|auf|eine|einer)\b|[äöüß]", RegexOptions.CultureInvariant)
                : language is "french" or "fr" or "français" or "francais" ? Regex.IsMatch(text, @"(?i)\b(?:le|la|les|des|est|sont|avec|pour|une|un)\b|[àâçéèêëîïôûùüÿœ]", RegexOptions.CultureInvariant)
                : language is "spanish" or "es" or "español" or "espanol" ? Regex.IsMatch(text, @"(?i)\b(?:el|la|los|las|es|son|con|para|una|un)\b|[áéíóúñ¿¡]", RegexOptions.CultureInvariant)
                : language is "italian" or "it" or "italiano" ? Regex.IsMatch(text, @"(?i)\b(?:il|la|gli|le|è|sono|con|per|una|un)\b", RegexOptions.CultureInvariant)
                : language is "english" or "en" ? Regex.IsMatch(text, @"(?i)\b(?:the|and|is|are|with|for|a|an|to)\b", RegexOptions.CultureInvariant)
                : true;
        }
        /// <summary>
        /// Counts runs of letters or decimal digits, so punctuation is ignored and "don't" counts
        /// as two words.
        /// </summary>
        private static int WordCount(string value) => Regex.Matches(value, @"[\p{L}\p{Nd}]+", RegexOptions.CultureInvariant).Count;
        /// <summary>
        /// Null becomes empty, and every whitespace run becomes one space. Length comparisons
        /// therefore ignore line breaks and indentation.
        /// </summary>
        private static string Normalize(string? value) => Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");
    }

    public sealed class ArtifactTransformPromptBuilder
    {
        public string Build(AiArtifactTransformRequest request, ArtifactSemanticSpec artifact, bool repairAttempt = false, string? validationReason = null)
        {
            var transform = TransformSemanticCatalog.Get(request.Transform);
            // The reason is shown in parentheses, for example "(shorten_not_shorter)". It stays
            // empty unless this is a repair attempt.
            var retry = repairAttempt ? $"\nFINAL CORRECTIVE RETRY: the previous result failed validation ({validationReason}). Correct that exact failure now." : string.Empty;
            // Only Shorten gets this terminology guard. For other transforms the template line
            // stays blank.
            var safeTransform = request.Transform == AiTextTransform.Shorten
                ? "When shortening, preserve established terminology. Do not invent technical terms or malformed compounds, and do not change factual or grammatical concepts merely to save words."
                : string.Empty;
            // $$ makes single braces literal, so expressions sit inside double braces. Translate
            // names the target language and other transforms keep the artifact language. Evaluate
            // asks for a review instead of replacement text.
            return $$"""
ARTIFACT TRANSFORM — DOUBLE SPARKLE
Work on one complete existing text artifact. Do not switch to full material generation.

ARTIFACT CONTRACT
artifactType: {{artifact.ArtifactType}}
semanticRole: {{artifact.SemanticRole}}
audience: {{artifact.Audience}}
purpose: {{artifact.Purpose}}
invariants: {{string.Join("; ", artifact.Invariants)}}

TRANSFORM CONTRACT
transformMode: {{transform.Mode}}
intent: {{transform.Intent}}
requiredChange: {{transform.RequiredChange}}
successCriteria: {{string.Join("; ", transform.SuccessCriteria)}}
{{(request.Transform == AiTextTransform.Translate ? $"Translate into the explicit target language: {Value(request.TargetLanguage)}." : $"Preserve the artifact language ({Value(request.Language)}); do not force the interface language onto it.")}}

RELEVANT TEACHING CONTEXT
{{BuildCompactContext(request)}}

COMPLETE ARTIFACT ({{request.CurrentText.Length}} characters)
{{request.CurrentText}}

{{(request.Transform == AiTextTransform.Evaluate ? $"Return a concise review under these criteria: {string.Join(", ", artifact.EvaluationCriteria)}. Do not return replacement prose." : "Return only the complete transformed artifact text, suitable to replace the original.")}}
{{safeTransform}}
Preserve paragraph and list structure where useful. Do not add a preamble, AI attribution or wrapper heading.{{retry}}
""";
        }

        /// <summary>
        /// Teaching-context values take precedence over the request's own subject and grade, and
        /// lesson objectives take precedence over sequence objectives. If nothing survives
        /// filtering, a fixed sentence is used instead.
        /// </summary>
        private static string BuildCompactContext(AiArtifactTransformRequest request)
        {
            var ctx = request.TeachingContext;
            var builder = new StringBuilder();
            Append(builder, "Subject", ctx?.Subject ?? request.Subject);
            Append(builder, "Grade", ctx?.Grade ?? request.GradeLevel);
            Append(builder, "Classroom", ctx?.ClassroomName);
            Append(builder, "Sequence", ctx?.SequenceTitle);
            Append(builder, "Lesson", ctx?.LessonTitle);
            Append(builder, "Objectives", ctx?.LessonLearningObjectives ?? ctx?.SequenceLearningObjectives);
            Append(builder, "Material type", ctx?.MaterialType);
            Append(builder, "Material title", ctx?.MaterialTitle);
            return builder.Length == 0 ? "No additional teaching context is required." : builder.ToString().TrimEnd();
        }
        private static void Append(StringBuilder builder, string label, string? value)
        {
            // Blank values and values flagged as internal application text are dropped. Kept
            // values are trimmed and end with a newline, which the caller removes with TrimEnd.
            if (!string.IsNullOrWhiteSpace(value) && !SparkleEducationalContextFilter.LooksLikeInternalApplicationText(value, null)) builder.AppendLine($"{label}: {value.Trim()}");
        }
        /// <summary>
        /// Missing languages are shown as "(not provided)" in the prompt.
        /// </summary>
        private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "(not provided)" : value.Trim();
    }
}
