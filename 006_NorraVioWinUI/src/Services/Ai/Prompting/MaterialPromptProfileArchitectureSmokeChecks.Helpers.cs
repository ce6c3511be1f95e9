/*
 * Supplies the fixed inputs and assertion helpers that the material prompt profile smoke checks
 * run against. The inputs are canned student pages with numbered questions and lettered options,
 * context bundles in three shapes (a single source transcript, a metadata-only file, or a
 * transcript plus generated materials), and AiTaskRequest instances. Requests are built by
 * BuildMaterialSkeletonRequest, which fills wizard parameters and then applies resolved German
 * classroom language settings. The repair and multilingual helpers add their own parameters to
 * that request before passing it to AiPromptBuilder.BuildPrompt, and the checks then inspect the
 * built prompt. Require turns any unmet expectation into an InvalidOperationException, so the
 * first failing condition ends the run.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Profiles;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services;
using Microsoft.UI.Dispatching;
using AngleSharp.Css;
using AngleSharp.Dom;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public static partial class MaterialPromptProfileArchitectureSmokeChecks
{
    /// <summary>
    /// Eight questions with three options (A to C) each, using CRLF line endings and a blank line
    /// between question blocks.
    /// </summary>
    private static string BuildEightQuestionStudentPage()
        => "Choose.\r\n\r\n" +
           "1. Question 1?\r\nA) Option A1\r\nB) Option B1\r\nC) Option C1\r\n\r\n" +
           "2. Question 2?\r\nA) Option A2\r\nB) Option B2\r\nC) Option C2\r\n\r\n" +
           "3. Question 3?\r\nA) Option A3\r\nB) Option B3\r\nC) Option C3\r\n\r\n" +
           "4. Question 4?\r\nA) Option A4\r\nB) Option B4\r\nC) Option C4\r\n\r\n" +
           "5. Question 5?\r\nA) Option A5\r\nB) Option B5\r\nC) Option C5\r\n\r\n" +
           "6. Question 6?\r\nA) Option A6\r\nB) Option B6\r\nC) Option C6\r\n\r\n" +
           "7. Question 7?\r\nA) Option A7\r\nB) Option B7\r\nC) Option C7\r\n\r\n" +
           "8. Question 8?\r\nA) Option A8\r\nB) Option B8\r\nC) Option C8";

    /// <summary>
    /// Four questions with four options (A to D) each, in the same CRLF layout as the
    /// eight-question page.
    /// </summary>
    private static string BuildFourQuestionStudentPage()
        => "Choose.\r\n\r\n" +
           "1. Question 1?\r\nA) Option A1\r\nB) Option B1\r\nC) Option C1\r\nD) Option D1\r\n\r\n" +
           "2. Question 2?\r\nA) Option A2\r\nB) Option B2\r\nC) Option C2\r\nD) Option D2\r\n\r\n" +
           "3. Question 3?\r\nA) Option A3\r\nB) Option B3\r\nC) Option C3\r\nD) Option D3\r\n\r\n" +
           "4. Question 4?\r\nA) Option A4\r\nB) Option B4\r\nC) Option C4\r\nD) Option D4";

    /// <summary>
    /// Builds a one-item bundle whose single source item carries whichever transcript variant takes
    /// precedence.
    /// </summary>
    private static ContextBundle BuildSectionedTranscriptContext(
        string? aiTranscript,
        string? extractedText,
        string? teacherReviewedTranscript)
    {
        // The text falls through only on null, while the kind below falls through on null or
        // whitespace, so the two can pick different sources when an argument is blank. For
        // example, teacherReviewedTranscript "" with extractedText "X" gives text "" but kind
        // "ExtractedText".
        var text = teacherReviewedTranscript ?? extractedText ?? aiTranscript ?? string.Empty;
        // Precedence is teacher-reviewed text, then extracted text, then AI transcript.
        // AiTranscript is also the kind when all three are blank.
        var kind = !string.IsNullOrWhiteSpace(teacherReviewedTranscript)
            ? "TeacherReviewedTranscript"
            : !string.IsNullOrWhiteSpace(extractedText)
                ? "ExtractedText"
                : "AiTranscript";
        return new ContextBundle
        {
            Items =
            {
                new ContextBundleItem
                {
                    // The token estimate is a quarter of the character count, floored at 1: 10
                    // characters give 2, and empty text gives 1. Only the AiTranscript kind is
                    // flagged as AI-generated and needing teacher review.
                    ContextItemId = "source-transcript",
                    DisplayName = "Image transcript",
                    RubricKey = "Sources",
                    Area = "Lesson",
                    ContentStatus = "ExtractedContent",
                    RoleHint = "Source transcript",
                    InclusionDecision = ContextInclusionDecision.ExtractedContent,
                    EstimatedTokens = Math.Max(1, text.Length / 4),
                    Reason = "Included: active original source context.",
                    Preview = text,
                    FullSourceText = text,
                    SourceTextKind = kind,
                    IsAiGeneratedTranscript = kind == "AiTranscript",
                    RequiresTeacherReview = kind == "AiTranscript"
                }
            }
        };
    }

    /// <summary>
    /// Has no Preview or FullSourceText, and uses a fixed estimate of 50 tokens, so only the item's
    /// metadata is available to the prompt.
    /// </summary>
    private static ContextBundle BuildSectionedMetadataOnlyContext()
        => new()
        {
            Items =
            {
                new ContextBundleItem
                {
                    ContextItemId = "metadata-only",
                    DisplayName = "Metadata scan",
                    RubricKey = "Sources",
                    Area = "Lesson",
                    ContentStatus = "MetadataOnly",
                    RoleHint = "Metadata-only file",
                    InclusionDecision = ContextInclusionDecision.MetadataOnly,
                    EstimatedTokens = 50,
                    Reason = "File is registered as metadata-only context."
                }
            }
        };

    /// <summary>
    /// Each tuple becomes one generated-material item. A null SummaryText means the item gets no
    /// summary metadata.
    /// </summary>
    private static ContextBundle BuildSectionedSupportingMaterialContext(
        params (string Id, string Name, string Text, string? SummaryText)[] materials)
    {
        // Starts from an extracted-text transcript, so the primary source item always comes first,
        // ahead of any supporting materials.
        var bundle = BuildSectionedTranscriptContext(
            aiTranscript: null,
            extractedText: "Primary source text stays full and factual. Anna bestellt Suppe. Ben nimmt Wasser.",
            teacherReviewedTranscript: null);
        foreach (var material in materials)
        {
            // Summary text is escaped for backslashes first and quotes second, so the backslashes
            // added for quotes are not doubled again. For example, a"b\c becomes a\"b\\c. No other
            // characters are escaped before the text is embedded in the JSON.
            bundle.Items.Add(new ContextBundleItem
            {
                ContextItemId = material.Id,
                DisplayName = material.Name,
                RubricKey = "Materials",
                Area = "Material",
                ContentStatus = "GeneratedMaterial",
                RoleHint = "Existing generated material",
                InclusionDecision = ContextInclusionDecision.Summary,
                EstimatedTokens = Math.Max(1, material.Text.Length / 4),
                Reason = "Included: related generated material.",
                Preview = material.Text,
                FullSourceText = material.Text,
                SourceTextKind = "MaterialText",
                MetadataJson = material.SummaryText is null
                    ? null
                    : "{\"materialSummaryV0\":{\"summaryText\":\"" + material.SummaryText.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"}}"
            });
        }

        // Items are in insertion order: the source transcript first, then the materials in
        // argument order.
        return bundle;
    }

    /// <summary>
    /// Each scenario writes the target language in German inside the user instructions and expects
    /// the builder to resolve its English name.
    /// </summary>
    private static void RunMultilingualOutputLanguageChecks(List<string> results)
    {
        foreach (var scenario in new[]
                 {
                     ("Bitte erstelle das Produkt auf Niederländisch.", "Dutch"),
                     ("Bitte erstelle das Produkt auf Griechisch.", "Greek"),
                     ("Bitte erstelle das Produkt auf Chinesisch.", "Chinese")
                 })
        {
            // A fresh request is built for each scenario, because the checks below read values
            // that building writes back into request.Parameters.
            var request = BuildMaterialSkeletonRequest("timeline-v0", "Timeline", "History", 3);
            request.UserInstructions = scenario.Item1;
            // An empty bundle keeps source material out, so any language name found in the prompt
            // can only come from the language contract.
            var package = new AiPromptBuilder().BuildPrompt(request, new ContextBundle());
            var prompt = package.UserPrompt;
            // The resolved language must be written to the request parameters with an exact,
            // case-sensitive match.
            Require(string.Equals(request.Parameters["ExplicitOutputLanguage"], scenario.Item2, StringComparison.Ordinal), $"AI product prompt did not resolve {scenario.Item2}.");
            // The override flag is compared case-insensitively against "True", so "true" also
            // passes.
            Require(string.Equals(request.Parameters["OutputLanguageOverrideApplied"], bool.TrueString, StringComparison.OrdinalIgnoreCase), $"AI product prompt did not apply {scenario.Item2} override.");
            // The language must appear in both the user prompt text and the package's
            // ExplicitOutputLanguage.
            Require(prompt.Contains(scenario.Item2, StringComparison.Ordinal) && package.ExplicitOutputLanguage == scenario.Item2, $"AI product prompt omitted {scenario.Item2} output contract.");
            // The language must also be the teacher-facing language, and it must appear in the
            // full preview, which covers more than the user prompt.
            Require(package.TeacherFacingLanguageResolved == scenario.Item2 && package.FullPromptPreview.Contains(scenario.Item2, StringComparison.Ordinal), $"AI product prompt omitted complete {scenario.Item2} product instruction.");
        }
        // This result is recorded only after all three scenarios pass; any failure throws before
        // this point.
        results.Add("Shared language catalog resolves Dutch, Greek, and Chinese for general AI product prompts.");
    }

    /// <summary>
    /// Builds a repair-mode prompt for the subject "German" and returns the full preview, so checks
    /// can search the whole rendered prompt.
    /// </summary>
    private static string BuildStudentPageRepairPrompt(
        string skeletonId,
        string wizardTitle,
        string repairReasons,
        string previousInvalidOutput,
        int? secondaryItemCount = null)
    {
        var request = BuildMaterialSkeletonRequest(skeletonId, wizardTitle, "German", 3, secondaryItemCount);
        request.IsRepairAttempt = true;
        request.Parameters["TextComprehensionRepairReasons"] = repairReasons;
        request.Parameters["PreviousInvalidMaterialOutput"] = previousInvalidOutput;
        return new AiPromptBuilder()
            .BuildPrompt(request, new ContextBundle())
            .FullPromptPreview;
    }

    private static AiTaskRequest BuildMaterialSkeletonRequest(
        string skeletonId,
        string wizardTitle,
        string subject,
        int requestedItemCount,
        int? secondaryItemCount = null)
    {
        // WizardId is the lowercased title with spaces replaced by hyphens, so "Text
        // Comprehension" becomes "text-comprehension". The skeleton id fills both
        // IntendedSkeletonId and SourceRegistryMicroWizardId.
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = subject,
            GradeLevel = "Grade 1",
            InstructionLanguage = "German",
            RequestedItemCount = requestedItemCount,
            SecondaryItemCount = secondaryItemCount,
            IncludeSolutions = true,
            IncludeDidacticRemarks = true,
            ProduceDidacticRemarks = true,
            Parameters =
            {
                ["WizardTitle"] = wizardTitle,
                ["WizardId"] = wizardTitle.ToLowerInvariant().Replace(" ", "-"),
                ["IntendedSkeletonId"] = skeletonId,
                ["SourceRegistryMicroWizardId"] = skeletonId,
                ["MaterialType"] = wizardTitle,
                ["GeneratedMaterialType"] = wizardTitle,
                ["ResolvedInstructionLanguage"] = "German",
                ["ResolvedTeacherLanguage"] = "German"
            }
        };
        // Resolves a classroom with country code DE, the given subject, and "de" as the classroom
        // language input.
        var resolvedClassroom = ClassroomLanguageSettingsResolver.ResolveClassroom(
            new Classroom { CountryCode = "DE" },
            subject,
            "de");
        // Passing no overrides means the material language settings follow the resolved classroom.
        var resolvedMaterial = ClassroomLanguageSettingsResolver.ResolveMaterial(
            resolvedClassroom,
            yourOverride: null,
            studentInstructionOverride: null,
            targetOverride: null);
        // Runs after the initializer, so it receives a request that already carries the wizard
        // parameters and the explicit German language values.
        ClassroomLanguageSettingsResolver.ApplyToRequest(request, resolvedClassroom, resolvedMaterial);
        return request;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Counts non-overlapping, case-sensitive ordinal matches.
    /// </summary>
    private static int CountOccurrences(string value, string needle)
    {
        var count = 0;
        var index = 0;
        while (true)
        {
            index = value.IndexOf(needle, index, StringComparison.Ordinal);
            if (index < 0)
            {
                return count;
            }

            count++;
            // Jumping past the whole match keeps matches from overlapping: "aaaa" with needle "aa"
            // counts 2, not 3.
            index += needle.Length;
        }
    }
}
