/*
 * Runs manual checks on the fill-in-the-gap structured-draft path. Drafts whose sentences mark the
 * gap target as [[target]] are either built in memory or ingested from JSON text, then rendered by
 * FillInTheGapStructuredDraftRenderer into final material, and some results are then passed
 * through a guardrail service. Every check adds its own name to one shared failures list instead
 * of stopping, so a single run reports every broken expectation. RunAll runs the inline render
 * checks first and then the three ingestion checks. It throws if any name was collected; otherwise
 * it returns one pass message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Holds no state: every helper receives the failures list as an argument, so checks cannot affect
/// each other except through the drafts they build.
/// </summary>
internal static class FillInTheGapStructuredDraftManualTests
{
    /// <summary>
    /// Either throws or returns the single pass message; it never returns partial results, so
    /// callers treat a normal return as full success.
    /// </summary>
    public static IReadOnlyList<string> RunAll()
    {
        // Shared accumulator; each Expect helper appends the check's name here when its condition
        // fails.
        var failures = new List<string>();

        // One-item render with the default NoHints mode: the marker is expected to become five
        // underscores, and numbering starts at 1 on both the student page and the solution.
        var markerRender = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Der [[Imperialismus]] verschaerfte den Wettbewerb um Kolonien.",
            Answer = "Imperialismus"
        });
        ExpectContains("Renderer replaces marker", markerRender.Output?.StudentPage, "1. Der _____ verschaerfte den Wettbewerb um Kolonien.", failures);
        ExpectContains("Renderer solution", markerRender.Output?.Solution, "1. Imperialismus", failures);

        // With an empty Answer, the solution is expected to fall back to the marked text
        // "Nationalismus", and a warning containing "answer was inferred" must appear (matched
        // case-insensitively).
        var emptyAnswerRender = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Der [[Nationalismus]] verstaerkte die Rivalitaet.",
            Answer = ""
        });
        ExpectContains("Answer inferred", emptyAnswerRender.Output?.Solution, "1. Nationalismus", failures);
        ExpectWarning("Answer inferred warning", emptyAnswerRender, "answer was inferred", failures);

        // Here Answer "Sarajevo" is only part of the marked "Attentat von Sarajevo". The marked
        // text is expected to win in the solution and to produce a warning, and the full target
        // must not remain visible on the student page.
        var mismatchRender = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Das [[Attentat von Sarajevo]] gilt als Ausloeser.",
            Answer = "Sarajevo"
        });
        ExpectContains("Mismatch uses marked target", mismatchRender.Output?.Solution, "1. Attentat von Sarajevo", failures);
        ExpectContains("Mismatch has blank", mismatchRender.Output?.StudentPage, "Das _____ gilt als Ausloeser.", failures);
        ExpectWarning("Mismatch warning", mismatchRender, "answer differed", failures);
        ExpectNotContains("Mismatch removes leakage", mismatchRender.Output?.StudentPage, "Attentat von Sarajevo", failures);

        // Without any [[ ]] marker the only item is rejected, so no Output is expected at all and
        // the valid count must be zero.
        var missingMarkerRender = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Der Imperialismus verschaerfte den Wettbewerb.",
            Answer = "Imperialismus"
        });
        Expect("Missing marker invalid", missingMarkerRender.Output is null && missingMarkerRender.ValidItemCount == 0, failures);

        // BaseForm and TargetDescription are set, but NoHints is expected to keep the student
        // sentence as a plain blank sentence.
        var grammarRender = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Marie [[parle]] avec son frere.",
            Answer = "parle",
            BaseForm = "parler",
            TargetDescription = "present, third person singular"
        });
        ExpectContains("Grammar no hints student item", grammarRender.Output?.StudentPage, "1. Marie _____ avec son frere.", failures);
        ExpectContains("Grammar solution", grammarRender.Output?.Solution, "1. parle", failures);

        // The same item in ParentheticalHintAfterSentence mode is expected to append the base form
        // in parentheses after the sentence.
        var hinted = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Marie [[parle]] avec son frere.",
            Answer = "parle",
            BaseForm = "parler",
            TargetDescription = "present, third person singular"
        }, hintMode: "ParentheticalHintAfterSentence");
        ExpectContains("Grammar parenthetical hint", hinted.Output?.StudentPage, "1. Marie _____ avec son frere. (parler)", failures);

        // In BaseFormBank mode the base form, not the answer, is expected to appear after "Word
        // bank: ".
        var baseFormRender = Render(new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = "Marie [[parle]] avec son frere.",
            Answer = "parle",
            BaseForm = "parler"
        }, hintMode: "BaseFormBank");
        ExpectContains("BaseFormBank uses base form", baseFormRender.Output?.StudentPage, "Word bank: parler", failures);

        // Ten candidates: the second has no marker and the fifth has two markers, so exactly eight
        // are valid.
        var draft = new FillInTheGapStructuredDraft
        {
            Title = "Lueckentext",
            StudentInstruction = "Ergaenze die Luecken.",
            Items = new List<FillInTheGapStructuredItemDraft>
            {
                Valid("A [[alpha]] sentence.", "alpha"),
                new() { SentenceWithTarget = "No marker here.", Answer = "missing" },
                Valid("A [[beta]] sentence.", "beta"),
                Valid("A [[gamma]] sentence.", "gamma"),
                new() { SentenceWithTarget = "Two [[delta]] and [[epsilon]] markers.", Answer = "delta" },
                Valid("A [[zeta]] sentence.", "zeta"),
                Valid("A [[eta]] sentence.", "eta"),
                Valid("A [[theta]] sentence.", "theta"),
                Valid("A [[iota]] sentence.", "iota"),
                Valid("A [[kappa]] sentence.", "kappa")
            }
        };

        // Requesting 8 traces as follows: alpha, beta, gamma, zeta, eta, theta, iota and kappa are
        // the eight valid items, so item 8 is kappa, the tenth candidate. This proves numbering
        // skips rejected candidates, and the two rejected ones must be counted.
        var eightItems = Render(draft, requestedItemCount: 8);
        Expect("Renderer selects first eight valid candidates", eightItems.ValidItemCount == 8, failures);
        ExpectContains("Renderer consecutive item 8", eightItems.Output?.StudentPage, "8. A _____ sentence.", failures);
        ExpectContains("Renderer solution 8", eightItems.Output?.Solution, "8. kappa", failures);
        Expect("Renderer tracks invalid candidates", eightItems.InvalidItemCount == 2, failures);

        // Reuses the first render, whose draft came from the single-item Render wrapper, which
        // supplies the "Didactic note." remark checked below.
        var output = markerRender.Output;
        Expect("Final schema has title", !string.IsNullOrWhiteSpace(output?.Title), failures);
        Expect("Final schema has studentPage", !string.IsNullOrWhiteSpace(output?.StudentPage), failures);
        Expect("Final schema has solution", !string.IsNullOrWhiteSpace(output?.Solution), failures);
        ExpectContains("Didactic remarks preserved", output?.DidacticRemarks, "Didactic note.", failures);
        Expect("Final schema has warnings array", output?.Warnings is not null, failures);

        // Has FocusItems and ItemNotes and asks for teacher notes. The focus items are expected to
        // be joined with ", " into TeacherNotes, and the item note is expected to surface as a
        // renderer warning.
        var teacherNotesSafe = new FillInTheGapStructuredDraft
        {
            Title = "Lueckentext",
            StudentInstruction = "Ergaenze die Luecken.",
            DidacticRemarks = "Trains causal vocabulary.",
            Warnings = new List<string>(),
            FocusItems = new List<string> { "causes", "consequences" },
            ItemNotes = new List<string> { "Item 1 uses a deliberately common confusion point." },
            Items = new List<FillInTheGapStructuredItemDraft>
            {
                Valid("A [[cause]] matters.", "cause")
            }
        };
        var teacherNotesResult = Render(teacherNotesSafe, requestedItemCount: 1, includeTeacherNotes: true);
        ExpectContains("FocusItems mapped safely when teacher notes exist", teacherNotesResult.Output?.TeacherNotes, "Focus items: causes, consequences", failures);
        ExpectWarning("ItemNotes mapped to warning", teacherNotesResult, "common confusion point", failures);
        // Calls the renderer directly, without the wrapper, so neither the hint-mode parameter nor
        // ProduceDidacticRemarks is set. With empty remarks and German as the resolved teacher
        // language, the fallback text must be German and not the English one.
        var missingDidacticDraft = new FillInTheGapStructuredDraft
        {
            Title = "Lueckentext",
            StudentInstruction = "Ergaenze die Luecke.",
            DidacticRemarks = "",
            Warnings = new List<string>(),
            Items = new List<FillInTheGapStructuredItemDraft>
            {
                Valid("Marie [[parle]] avec Jean.", "parle")
            }
        };
        var missingDidacticResult = FillInTheGapStructuredDraftRenderer.Render(
            missingDidacticDraft,
            new AiTaskRequest
            {
                TaskKind = AiTaskKind.FillInTheGap,
                RequestedItemCount = 1,
                IncludeStudentPage = true,
                IncludeSolutions = true,
                IncludeDidacticRemarks = true,
                Parameters =
                {
                    ["ResolvedTeacherLanguage"] = "German"
                }
            });
        ExpectContains("Missing didactic remarks get German fallback", missingDidacticResult.Output?.DidacticRemarks, "Die Uebung trainiert", failures);
        ExpectNotContains("German didactic fallback is not English", missingDidacticResult.Output?.DidacticRemarks, "The exercise practices", failures);

        // The draft has two items while BuildValidationRequest asks for one; the supplied didactic
        // remarks are still expected to pass through unchanged.
        var topUpCombined = new FillInTheGapStructuredDraft
        {
            Title = "Lueckentext",
            StudentInstruction = "Ergaenze die Luecken.",
            DidacticRemarks = "Die Uebung trainiert zielgenaue Verbformen im Satzzusammenhang.",
            Warnings = new List<string>(),
            Items = new List<FillInTheGapStructuredItemDraft>
            {
                Valid("Marie [[parle]] avec Jean.", "parle"),
                Valid("Pierre [[regarde]] le tableau.", "regarde")
            }
        };
        var topUpCombinedResult = FillInTheGapStructuredDraftRenderer.Render(topUpCombined, BuildValidationRequest());
        ExpectContains("Top-up-style combined draft preserves didactic remarks", topUpCombinedResult.Output?.DidacticRemarks, "zielgenaue Verbformen", failures);

        // Three of the four answers are base forms that differ from the marked conjugated forms, a
        // 3/4 mismatch rate. This is expected to raise a rate warning that also restates that the
        // answer must equal the marked text.
        var frenchMismatch = new FillInTheGapStructuredDraft
        {
            Title = "Lueckentext",
            StudentInstruction = "Ergaenze die Luecken.",
            DidacticRemarks = "Didactic note.",
            Warnings = new List<string>(),
            Items = new List<FillInTheGapStructuredItemDraft>
            {
                new() { SentenceWithTarget = "Marie [[parla]] avec Jean.", Answer = "parler" },
                new() { SentenceWithTarget = "Pierre [[regarda]] le tableau.", Answer = "regarder" },
                new() { SentenceWithTarget = "Elle [[arriva]] tard.", Answer = "arriver" },
                Valid("Ils [[finirent]] vite.", "finirent")
            }
        };
        var mismatchRateResult = Render(frenchMismatch, requestedItemCount: 4);
        ExpectWarning("High mismatch rate warning", mismatchRateResult, "high answer/marker mismatch rate", failures);
        ExpectWarning("High mismatch warning restates marker contract", mismatchRateResult, "answer must equal it", failures);

        // Each of these records its own failures and returns early only from itself, so later
        // checks still run.
        ExpectRawStructuredDraftRendersBeforeValidation(failures);
        ExpectFencedStructuredDraftParses(failures);
        ExpectDirectSchemaFallbackStillValidates(failures);

        // All failure names go into one exception message, joined by "; ".
        if (failures.Count > 0)
        {
            throw new InvalidOperationException("FillInTheGapStructuredDraftManualTests failed: " + string.Join("; ", failures));
        }

        return new[] { "FillInTheGapStructuredDraftManualTests passed." };
    }

    /// <summary>
    /// Wraps one item in a minimal draft with a fixed title, instruction and didactic remark, and
    /// requests exactly one item.
    /// </summary>
    private static FillInTheGapStructuredDraftRenderResult Render(
        FillInTheGapStructuredItemDraft item,
        string hintMode = "NoHints")
    {
        var draft = new FillInTheGapStructuredDraft
        {
            Title = "Lueckentext",
            StudentInstruction = "Ergaenze die Luecken.",
            DidacticRemarks = "Didactic note.",
            TeacherNotes = "",
            Warnings = new List<string>(),
            Items = new List<FillInTheGapStructuredItemDraft> { item }
        };

        return Render(draft, requestedItemCount: 1, hintMode: hintMode);
    }

    /// <summary>
    /// The hint mode travels as the "FillInTheGapHintMode" request parameter.
    /// ProduceDidacticRemarks is set here, unlike in the direct renderer calls in RunAll.
    /// </summary>
    private static FillInTheGapStructuredDraftRenderResult Render(
        FillInTheGapStructuredDraft draft,
        int requestedItemCount,
        string hintMode = "NoHints",
        bool includeTeacherNotes = false)
    {
        // Student page, solutions and didactic remarks are always requested, so every check can
        // inspect all three outputs.
        return FillInTheGapStructuredDraftRenderer.Render(
            draft,
            new AiTaskRequest
            {
                TaskKind = AiTaskKind.FillInTheGap,
                RequestedItemCount = requestedItemCount,
                IncludeStudentPage = true,
                IncludeSolutions = true,
                IncludeDidacticRemarks = true,
                ProduceDidacticRemarks = true,
                IncludeTeacherNotes = includeTeacherNotes,
                Parameters =
                {
                    ["FillInTheGapHintMode"] = hintMode
                }
            });
    }

    /// <summary>
    /// Only builds the item; it is valid only if the caller gives exactly one marker whose text
    /// equals the answer.
    /// </summary>
    private static FillInTheGapStructuredItemDraft Valid(string sentenceWithTarget, string answer)
    {
        return new FillInTheGapStructuredItemDraft
        {
            SentenceWithTarget = sentenceWithTarget,
            Answer = answer
        };
    }

    /// <summary>
    /// Exercises ingest, then render, then validate in that order, because the guardrail validates
    /// the rendered output and not the raw draft.
    /// </summary>
    private static void ExpectRawStructuredDraftRendersBeforeValidation(List<string> failures)
    {
        var ingestion = new AiOutputIngestionService();
        // The JSON has empty didacticRemarks and one itemNotes entry, so the later checks cover
        // both the remark fallback and the note-to-warning mapping on ingested data.
        const string structuredDraftJson = """
            {
              "title": "Lueckentext",
              "studentInstruction": "Ergaenze die Luecke.",
              "focusItems": ["Imperialismus"],
              "items": [
                {
                  "sentenceWithTarget": "Der [[Imperialismus]] verschaerfte den Wettbewerb um Kolonien.",
                  "answer": "Imperialismus",
                  "baseForm": "",
                  "targetDescription": ""
                }
              ],
              "didacticRemarks": "",
              "itemNotes": ["Teacher should review source alignment."],
              "warnings": []
            }
            """;
        var ingested = ingestion.Ingest<FillInTheGapStructuredDraft>(
            structuredDraftJson,
            AiTaskKind.FillInTheGap);

        Expect("Raw structured draft parses as FillInTheGapStructuredDraft", ingested.Success && ingested.Value is not null, failures);
        // Stops here because rendering needs a non-null draft; the parse failure has already been
        // recorded above.
        if (!ingested.Success || ingested.Value is null)
        {
            return;
        }

        var request = BuildValidationRequest();
        var renderResult = FillInTheGapStructuredDraftRenderer.Render(ingested.Value, request);

        Expect("Raw structured draft renders final material", renderResult.Output is not null, failures);
        ExpectWarning("Raw structured draft preserves itemNotes safely", renderResult, "source alignment", failures);

        // Without Output there is nothing to validate; the render failure has already been
        // recorded.
        if (renderResult.Output is null)
        {
            return;
        }

        // A fresh guardrail service is built for each check, so no guardrail state is carried
        // between checks.
        var guardrail = BuildGuardrailService().Validate(renderResult.Output, request);
        Expect("Rendered structured draft validates", guardrail.IsValid, failures);
        // Besides overall validity, each named reason code must be absent from both the advisory
        // and the blocking lists.
        ExpectNoReason("Rendered structured draft no MissingStudentPage", guardrail, "MissingStudentPage", failures);
        ExpectNoReason("Rendered structured draft no MissingVisibleBlanks", guardrail, "MissingVisibleBlanks", failures);
        ExpectNoReason("Rendered structured draft no MissingSolution", guardrail, "MissingSolution", failures);
    }

    /// <summary>
    /// The same JSON is wrapped once in a fence tagged json and once in an untagged fence. Both
    /// must parse, and both must report WasMarkdownFenced.
    /// </summary>
    private static void ExpectFencedStructuredDraftParses(List<string> failures)
    {
        // Environment.NewLine separates the fence lines from the JSON body, so the fence markers
        // sit on lines of their own.
        string jsonFence =
            "```json" + Environment.NewLine +
            """
            {
              "title": "Lueckentext",
              "studentInstruction": "Ergaenze die Luecke.",
              "items": [
                {
                  "sentenceWithTarget": "Marie [[parle]] avec Jean.",
                  "answer": "parle",
                  "baseForm": "parler",
                  "targetDescription": "present tense"
                }
              ],
              "didacticRemarks": "Trains present tense forms.",
              "warnings": []
            }
            """ + Environment.NewLine +
            "```";

        string plainFence =
            "```" + Environment.NewLine +
            """
            {
              "title": "Lueckentext",
              "studentInstruction": "Ergaenze die Luecke.",
              "items": [
                {
                  "sentenceWithTarget": "Marie [[parle]] avec Jean.",
                  "answer": "parle",
                  "baseForm": "parler",
                  "targetDescription": "present tense"
                }
              ],
              "didacticRemarks": "Trains present tense forms.",
              "warnings": []
            }
            """ + Environment.NewLine +
            "```";

        var ingestion = new AiOutputIngestionService();
        var jsonFenced = ingestion.Ingest<FillInTheGapStructuredDraft>(
            jsonFence,
            AiTaskKind.FillInTheGap);
        var plainFenced = ingestion.Ingest<FillInTheGapStructuredDraft>(
            plainFence,
            AiTaskKind.FillInTheGap);

        Expect("Structured draft parses from json code fence", jsonFenced.Success && jsonFenced.Value is not null && jsonFenced.WasMarkdownFenced, failures);
        Expect("Structured draft parses from plain code fence", plainFenced.Success && plainFenced.Value is not null && plainFenced.WasMarkdownFenced, failures);
    }

    /// <summary>
    /// Ingests a payload already in the final material shape, with studentPage and solution,
    /// straight into AiStructuredMaterialOutput. This skips the renderer and confirms the
    /// guardrails still accept that shape.
    /// </summary>
    private static void ExpectDirectSchemaFallbackStillValidates(List<string> failures)
    {
        var ingestion = new AiOutputIngestionService();
        const string directSchemaJson = """
            {
              "title": "Lueckentext",
              "studentPage": "Ergaenze die Luecke.\n\n1. Der _____ verschaerfte den Wettbewerb um Kolonien.",
              "solution": "1. Imperialismus",
              "didacticRemarks": "",
              "teacherNotes": "",
              "vocabulary": [],
              "warnings": []
            }
            """;
        // The target type here is the final output model, not the draft, so no marker handling is
        // involved.
        var ingested = ingestion.Ingest<AiStructuredMaterialOutput>(
            directSchemaJson,
            AiTaskKind.FillInTheGap);

        Expect("Old direct schema fallback parses", ingested.Success && ingested.Value is not null, failures);
        if (!ingested.Success || ingested.Value is null)
        {
            return;
        }

        var guardrail = BuildGuardrailService().Validate(ingested.Value, BuildValidationRequest());
        Expect("Old direct schema fallback validates", guardrail.IsValid, failures);
        ExpectNoReason("Old direct schema fallback no MissingStudentPage", guardrail, "MissingStudentPage", failures);
        ExpectNoReason("Old direct schema fallback no MissingVisibleBlanks", guardrail, "MissingVisibleBlanks", failures);
        ExpectNoReason("Old direct schema fallback no MissingSolution", guardrail, "MissingSolution", failures);
    }

    /// <summary>
    /// A fixed German history request for one item, shared by the top-up check, the raw-draft check
    /// and the final-schema check.
    /// </summary>
    private static AiTaskRequest BuildValidationRequest()
    {
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.FillInTheGap,
            Subject = "History",
            InstructionLanguage = "German",
            RequestedItemCount = 1,
            IncludeStudentPage = true,
            IncludeSolutions = true,
            IncludeDidacticRemarks = true,
            Parameters =
            {
                ["MaterialType"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["ResolvedStudentTaskLanguage"] = "German",
                ["ResolvedTeacherLanguage"] = "German"
            }
        };
    }

    /// <summary>
    /// Combines three guardrails, in this order, into one service, so each validation covers
    /// fill-in-the-gap, student-language and generic draft quality rules together.
    /// </summary>
    private static AiOutputQualityGuardrailService BuildGuardrailService()
    {
        return new AiOutputQualityGuardrailService(new IAiOutputQualityGuardrail[]
        {
            new FillInTheGapOutputQualityGuardrail(),
            new ForeignLanguageStudentTaskLanguageGuardrail(),
            new GenericMaterialDraftQualityGuardrail()
        });
    }

    /// <summary>
    /// Adds the name only when the condition is false.
    /// </summary>
    private static void Expect(
        string name,
        bool condition,
        List<string> failures)
    {
        if (!condition)
        {
            failures.Add(name);
        }
    }

    /// <summary>
    /// A null value counts as a failure, because the null-conditional call yields null and null !=
    /// true.
    /// </summary>
    private static void ExpectContains(
        string name,
        string? value,
        string expected,
        List<string> failures)
    {
        if (value?.Contains(expected, StringComparison.Ordinal) != true)
        {
            failures.Add(name);
        }
    }

    /// <summary>
    /// A null value passes here, because null == true is false.
    /// </summary>
    private static void ExpectNotContains(
        string name,
        string? value,
        string unexpected,
        List<string> failures)
    {
        if (value?.Contains(unexpected, StringComparison.Ordinal) == true)
        {
            failures.Add(name);
        }
    }

    /// <summary>
    /// Passes if any warning contains the fragment, ignoring case; an empty warning list always
    /// fails.
    /// </summary>
    private static void ExpectWarning(
        string name,
        FillInTheGapStructuredDraftRenderResult result,
        string expectedFragment,
        List<string> failures)
    {
        if (!result.Warnings.Any(warning =>
            warning.Contains(expectedFragment, StringComparison.OrdinalIgnoreCase)))
        {
            failures.Add(name);
        }
    }

    /// <summary>
    /// Checks the advisory ReasonCodes and the BlockingReasonCodes, both case-insensitively, so a
    /// code in either list fails the check.
    /// </summary>
    private static void ExpectNoReason(
        string name,
        AiOutputQualityGuardrailResult result,
        string reason,
        List<string> failures)
    {
        if (result.ReasonCodes.Contains(reason, StringComparer.OrdinalIgnoreCase) ||
            result.BlockingReasonCodes.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(name);
        }
    }
}
