/*
 * Raw model text is fed to the ingestion service, which parses it into a structured material or
 * lesson-plan value and reports whether it succeeded, why it failed and whether a markdown fence
 * was removed. The parsed value then goes to one of three places: the guardrail service, the
 * lesson-plan mapper or the text-comprehension repair. The GapFill and GapFillRequest helpers
 * build a fill-in-the-gap answer and its matching request, so the ingestion and guardrail tests
 * share one shape.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// A model answer goes through AiOutputIngestionService and then the registered output
/// guardrails before it becomes material or lesson-plan rows.
/// </summary>
public sealed class OutputIngestionGuardrailTests
{
    private readonly AiOutputIngestionService _ingestion = new();
    /// <summary>
    /// Only the fill-in-the-gap guardrail is registered, so it is the one validator a passing
    /// result can list in ValidatorsRun.
    /// </summary>
    private readonly AiOutputQualityGuardrailService _guardrails = new([new FillInTheGapOutputQualityGuardrail()]);

    [Fact]
    public void WellFormedFillInTheGapAnswerIsIngestedAndPassesTheGuardrail()
    {
        // The JSON is wrapped in a ```json fence to check that ingestion strips it. Each blank is
        // a run of five underscores, and there are two numbered items to match GapFillRequest(2).
        var ingested = _ingestion.Ingest<AiStructuredMaterialOutput>(
            "```json\n" + GapFill("1. Der _____ verschaerfte den Wettbewerb.\\n2. Die _____ wuchsen schnell.", "1. Imperialismus\\n2. Kolonien") + "\n```",
            AiTaskKind.FillInTheGap);

        // TechnicalError is the failure message, so a parse failure shows its cause.
        Assert.True(ingested.Success, ingested.TechnicalError);
        Assert.True(ingested.WasMarkdownFenced);
        var result = _guardrails.Validate(ingested.Value!, GapFillRequest(2));
        // The reason codes are joined into the message so a failure shows which checks fired.
        Assert.True(result.IsValid, string.Join("; ", result.ReasonCodes));
        Assert.Contains("FillInTheGap", result.ValidatorsRun);
    }

    [Fact]
    public void FillInTheGapAnswerWithoutBlanksIsRejectedByTheGuardrail()
    {
        // These are the same sentences with the answers written in, so no blank remains. There is
        // no fence, and ingestion still succeeds, so the rejection below comes from the guardrail
        // alone.
        var ingested = _ingestion.Ingest<AiStructuredMaterialOutput>(
            GapFill("1. Der Imperialismus verschaerfte den Wettbewerb.\\n2. Die Kolonien wuchsen schnell.", "1. Imperialismus\\n2. Kolonien"),
            AiTaskKind.FillInTheGap);

        Assert.True(ingested.Success, ingested.TechnicalError);
        var result = _guardrails.Validate(ingested.Value!, GapFillRequest(2));
        Assert.False(result.IsValid);
        Assert.NotEmpty(result.BlockingReasonCodes);
    }

    [Fact]
    public void TruncatedJsonIsNotAcceptedAsMaterial()
    {
        // The JSON breaks off inside the studentPage string, and no solution field is ever
        // reached.
        var ingested = _ingestion.Ingest<AiStructuredMaterialOutput>("{\"title\": \"Lueckentext\", \"studentPage\": \"1. Der _____ ver", AiTaskKind.FillInTheGap);

        // Ingestion may either fail or return a value. What is ruled out is a successful result
        // whose solution is not blank.
        Assert.False(ingested.Success && !string.IsNullOrWhiteSpace(ingested.Value?.Solution));
    }

    [Fact]
    public void WellFormedLessonPlanBecomesTimedRowsAndMalformedOneDoesNot()
    {
        // The two phases last 10 and 15 minutes. The second one has no teacherActivity.
        const string plan = """
            {"title":"Rivers","lessonGoal":"Name rivers","estimatedDurationMinutes":25,
             "phases":[{"phaseType":"Warm-up","durationMinutes":10,"teacherActivity":"Shows a map","studentActivity":"Name rivers"},
                       {"phaseType":"Practice","durationMinutes":15,"studentActivity":"Label the map"}],
             "homework":"Find one river near home.","warnings":[]}
            """;
        var ingested = _ingestion.Ingest<AiStructuredLessonPlanOutput>(plan, AiTaskKind.LessonPlanDraft);
        // This is prose with no JSON in it.
        var malformed = _ingestion.Ingest<AiStructuredLessonPlanOutput>("Here is your lesson: warm-up, practice, homework.", AiTaskKind.LessonPlanDraft);

        Assert.True(ingested.Success, ingested.TechnicalError);
        var rows = new LessonPlanAiOutputMapper().MapStructuredOutput(ingested.Value!, "lesson-1", 0);
        // Time marks add up across phases: the first runs 0 to 10, and the second runs 10 to
        // 10+15=25. The homework row that follows has an empty mark.
        Assert.Equal(["0-10 min", "10-25 min", ""], rows.Select(row => row.TimeMark));
        Assert.Equal("Homework", rows[^1].Stage);
        // The malformed answer must either fail or yield no phases.
        Assert.False(malformed.Success && malformed.Value?.Phases.Count > 0);
    }

    [Fact]
    public void TextComprehensionQuestionsMovedOutOfTheSolutionKeepTheReadingText()
    {
        const string reading = "The Danube rises in the Black Forest and flows east through ten countries. Vienna, Budapest and Belgrade lie on its banks, and ships carry grain and steel along the river. Near the Black Sea it splits into a wide delta where many birds live.";
        // The student page holds only the reading text, while the solution carries both questions
        // with their answers, separated by an escaped line break.
        var ingested = _ingestion.Ingest<AiStructuredMaterialOutput>(
            "{\"title\":\"The Danube\",\"studentPage\":\"" + reading + "\",\"solution\":\"1. Where does the Danube rise? In the Black Forest.\\n2. Which cities lie on its banks? Vienna, Budapest and Belgrade.\",\"didacticRemarks\":\"\",\"teacherNotes\":\"\",\"vocabulary\":[],\"warnings\":[]}",
            AiTaskKind.TextComprehension);
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.TextComprehension,
            Subject = "Geography",
            RequestedItemCount = 2,
            IncludeStudentPage = true,
            IncludeSolutions = true,
            Parameters = { ["MaterialType"] = "Text Comprehension" }
        };

        Assert.True(ingested.Success, ingested.TechnicalError);
        // The repair changes the ingested value in place, which is why the assertions below read
        // ingested.Value after the call.
        Assert.True(TextComprehensionFieldRepair.TrySplitQuestionsFromSolution(ingested.Value!, request));
        Assert.Contains(reading, ingested.Value!.StudentPage);
        Assert.Contains("2. Which cities lie on its banks?", ingested.Value.StudentPage);
        // Question text is copied to the student page, but the answers are not.
        Assert.DoesNotContain("Budapest and Belgrade.", ingested.Value.StudentPage);
    }

    /// <summary>
    /// The JSON is built by plain concatenation with no escaping. Arguments must therefore already
    /// be JSON-escaped, which is why callers write \\n. An instruction line and a blank line come
    /// before the given items.
    /// </summary>
    private static string GapFill(string studentPage, string solution)
        => "{\"title\":\"Lueckentext\",\"studentPage\":\"Ergaenze die Luecken.\\n\\n" + studentPage + "\",\"solution\":\"" + solution + "\",\"didacticRemarks\":\"Trains key terms.\",\"teacherNotes\":\"\",\"vocabulary\":[],\"warnings\":[]}";

    /// <summary>
    /// items is used as RequestedItemCount, so it should match the number of blanks in the answer
    /// under test.
    /// </summary>
    private static AiTaskRequest GapFillRequest(int items) => new()
    {
        TaskKind = AiTaskKind.FillInTheGap,
        Subject = "History",
        RequestedItemCount = items,
        IncludeStudentPage = true,
        IncludeSolutions = true,
        Parameters = { ["MaterialType"] = "Fill-in-the-Gap" }
    };
}
