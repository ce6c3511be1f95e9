/*
 * Maps an activity request to scoring criteria, a point value and a hint text. Get trims and
 * lowercases each request field, then tests rules in a fixed order and returns the first match.
 * Activity category is checked first, together with the subtype for reading, vocabulary and
 * writing, then the subject id, then a general fallback. Every branch computes Points through
 * PointsByDifficulty with a base of 5, so points depend only on difficulty and range from 3 to 8.
 */
namespace NorraVio.Services;

public sealed class EvaluationCriteriaRequest
{
    public string? ActivityCategory { get; init; }
    public string? ActivitySubtype { get; init; }
    public string? SubjectId { get; init; }
    public string? DifficultyLevel { get; init; }
}

public sealed class EvaluationCriteriaResult
{
    public IReadOnlyList<string> Criteria { get; init; } = Array.Empty<string>();
    public int Points { get; init; }
    public string ScoringHintText { get; init; } = "";
}

public sealed class CriteriaProvider : ICriteriaProvider
{
    public EvaluationCriteriaResult Get(EvaluationCriteriaRequest request)
    {
        // Normalizing first lets input like " Reading " or "READING" match the lowercase literals
        // below; null fields become empty strings and so match no specific rule.
        var activityCategory = Normalize(request.ActivityCategory);
        var activitySubtype = Normalize(request.ActivitySubtype);
        var subjectId = Normalize(request.SubjectId);
        var difficulty = Normalize(request.DifficultyLevel);

        // Reading
        if (activityCategory == "reading" && activitySubtype == "comprehension")
        {
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "correctness", "comprehension" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for accurate understanding and relevance to the text."
            };
        }

        // Vocabulary
        if (activityCategory == "vocabulary" && activitySubtype == "keyword_extraction")
        {
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "relevance", "coverage", "accuracy" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for selecting relevant keywords and explaining them accurately."
            };
        }

        // Writing
        if (activityCategory == "writing" &&
            (activitySubtype == "short_text" || activitySubtype == "reflection"))
        {
            // Writing with any other subtype, such as "essay", skips this branch and falls through
            // to the later checks.
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "task_completion", "clarity", "language_use" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for task completion, coherence, and appropriate language use."
            };
        }

        // Speaking
        if (activityCategory == "speaking")
        {
            // Speaking, grammar and listening match on category alone, whatever the subtype is.
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "task_completion", "fluency", "appropriateness" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for completing the speaking task clearly and appropriately."
            };
        }

        // Grammar
        if (activityCategory == "grammar")
        {
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "accuracy", "form", "usage" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for grammatical correctness and appropriate use of the target form."
            };
        }

        // Listening
        if (activityCategory == "listening")
        {
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "correctness", "comprehension" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for accurate listening comprehension and relevance to the audio input."
            };
        }

        // Math
        if (subjectId == "subj_math")
        {
            // Subject rules run only after every category rule misses, so a math request with
            // category "grammar" gets the grammar criteria, not these.
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "correctness", "method", "completeness" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for mathematical correctness, appropriate method, and completeness."
            };
        }

        // History
        if (subjectId == "subj_hist" || subjectId == "subj_history")
        {
            // Both the short and the long subject id are accepted here, as with geography below.
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "accuracy", "contextualization", "argumentation" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for factual accuracy, contextual understanding, and historical reasoning."
            };
        }

        // Geography
        if (subjectId == "subj_geo" || subjectId == "subj_geography")
        {
            return new EvaluationCriteriaResult
            {
                Criteria = new[] { "accuracy", "application", "interpretation" },
                Points = PointsByDifficulty(difficulty, 5),
                ScoringHintText = "Score for correct geographic understanding and meaningful interpretation."
            };
        }

        // Default fallback
        return new EvaluationCriteriaResult
        {
            Criteria = new[] { "correctness", "completeness" },
            Points = PointsByDifficulty(difficulty, 5),
            ScoringHintText = "Score for overall correctness and completeness."
        };
    }

    /// <summary>
    /// Null becomes an empty string before trimming, so the result is never null.
    /// </summary>
    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Difficulty arrives already normalized, so " B2 " becomes "b2" and yields 6. "b1", an empty
    /// string or any unknown level returns the fallback. With the fallback of 5 that Get passes,
    /// points run 3, 4, 5, 6, 7, 8 from a1 to c2.
    /// </summary>
    private static int PointsByDifficulty(string difficulty, int fallback)
    {
        return difficulty switch
        {
            "a1" => 3,
            "a2" => 4,
            "b1" => fallback,
            "b2" => 6,
            "c1" => 7,
            "c2" => 8,
            _ => fallback
        };
    }
}
