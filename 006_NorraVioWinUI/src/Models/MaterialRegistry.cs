/*
 * Validates and normalizes material identifier text and holds the built-in identifier constants.
 * MaterialIdNormalizer is the one rule that every wrapper constructor and TryCreate applies. The
 * static classes below build their fields through those constructors, so each literal is checked
 * when its class is first used, and an invalid literal would make that first access fail with a
 * TypeInitializationException.
 */
using System;

namespace NorraVio.WinUI.Models;

public static class MaterialIdNormalizer
{
    /// <summary>
    /// Throwing counterpart of TryNormalize, used by the wrapper constructors. The parameterName
    /// passed in is the wrapper's type name, so the exception says which kind of id was rejected.
    /// </summary>
    public static string NormalizeRequired(string? value, string parameterName)
    {
        if (!TryNormalize(value, out var normalized))
        {
            throw new ArgumentException(
                "Material identifiers must contain lowercase ASCII letters/digits separated by single hyphens.",
                parameterName);
        }

        return normalized;
    }

    public static bool TryNormalize(string? value, out string normalized)
    {
        // Trimming and lowercasing come before the checks, so " Gap-Fill " is accepted as
        // "gap-fill", while null becomes the empty string and fails the length test. The out value
        // is assigned even when false is returned, and then it is not a valid id.
        normalized = (value?.Trim() ?? string.Empty).ToLowerInvariant();
        // Leading and trailing hyphens are rejected here, so the loop only has to catch doubled
        // ones.
        if (normalized.Length == 0 ||
            normalized[0] == '-' ||
            normalized[^1] == '-')
        {
            return false;
        }

        // Remembers whether the last character was a hyphen: in "gap--fill" the second hyphen
        // finds the flag set and the method returns false.
        var previousWasHyphen = false;
        foreach (var character in normalized)
        {
            if (character == '-')
            {
                if (previousWasHyphen)
                {
                    return false;
                }

                previousWasHyphen = true;
                continue;
            }

            previousWasHyphen = false;
            // Any character other than a-z or 0-9 fails, including inner spaces and non-ASCII
            // letters such as "é" that lowercasing leaves in place.
            if (!char.IsAsciiLetterLower(character) && !char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shared by every wrapper's TryCreate; the factory runs only with a string that has already
    /// passed validation.
    /// </summary>
    internal static bool TryCreate<T>(string? value, Func<string, T> factory, out T id)
    {
        if (TryNormalize(value, out var normalized))
        {
            id = factory(normalized);
            return true;
        }

        // A default struct skips the field initializer, so this id's Value is null rather than
        // empty; callers should ignore id whenever false is returned.
        id = default!;
        return false;
    }
}

/// <summary>
/// Seven of these share their text with MaterialRouteIds, while claim-check-against-source,
/// question-cards and summary-task have no route constant.
/// </summary>
public static class MaterialTypeIds
{
    public static readonly MaterialTypeId MultipleChoice = new("multiple-choice");
    public static readonly MaterialTypeId GapFill = new("fill-in-the-gap");
    public static readonly MaterialTypeId Matching = new("matching");
    public static readonly MaterialTypeId CreateText = new("create-text");
    public static readonly MaterialTypeId TextComprehension = new("text-comprehension");
    public static readonly MaterialTypeId ListeningComprehension = new("listening-comprehension");
    public static readonly MaterialTypeId QuestionsToText = new("questions-to-text");
    public static readonly MaterialTypeId ClaimCheckAgainstSource = new("claim-check-against-source");
    public static readonly MaterialTypeId QuestionCards = new("question-cards");
    public static readonly MaterialTypeId SummaryTask = new("summary-task");
}

public static class MaterialRouteIds
{
    public static readonly MaterialRouteId MultipleChoice = new("multiple-choice");
    public static readonly MaterialRouteId GapFill = new("fill-in-the-gap");
    public static readonly MaterialRouteId Matching = new("matching");
    public static readonly MaterialRouteId CreateText = new("create-text");
    public static readonly MaterialRouteId QuestionsToText = new("questions-to-text");
    public static readonly MaterialRouteId TextComprehension = new("text-comprehension");
    public static readonly MaterialRouteId ListeningComprehension = new("listening-comprehension");
}

/// <summary>
/// Version suffixes such as -v0 or -v1 are ordinary digits and hyphens to the normalizer and have
/// no special meaning.
/// </summary>
public static class MaterialSkeletonIds
{
    public static readonly MaterialSkeletonId MultipleChoice = new("multiple-choice-v0");
    public static readonly MaterialSkeletonId MultipleChoiceTest = new("multiple-choice-test-plain-v0");
    public static readonly MaterialSkeletonId GapFill = new("gap-fill-cloze-v0");
    public static readonly MaterialSkeletonId Matching = new("matching-v0");
    public static readonly MaterialSkeletonId QuestionsToText = new("questions-to-text-v1");
    public static readonly MaterialSkeletonId ClaimCheck = new("claim-check-v0");
    public static readonly MaterialSkeletonId QuestionCards = new("question-cards-v0");
    public static readonly MaterialSkeletonId SummaryTask = new("summary-task-v0");
}

public static class MaterialPromptProfileIds
{
    public static readonly MaterialPromptProfileId MultipleChoice = new("multiple-choice-json-prompt-profile-v1");
    public static readonly MaterialPromptProfileId FillInTheGap = new("fill-in-the-gap-prompt-profile-v1");
    public static readonly MaterialPromptProfileId Matching = new("matching-json-prompt-profile-v1");
    public static readonly MaterialPromptProfileId Legacy = new("legacy-material-prompt-profile");
    public static readonly MaterialPromptProfileId QuestionsToText = new("questions-to-text-json-prompt-profile-v1");
}

/// <summary>
/// Several subtypes share a prefix like question-cards-, but equality is exact string comparison,
/// so the prefix forms no hierarchy.
/// </summary>
public static class MaterialTaskSubtypeIds
{
    public static readonly MaterialTaskSubtypeId QuestionsGeneral = new("questions-general");
    public static readonly MaterialTaskSubtypeId QuestionsShortAnswer = new("questions-short-answer");
    public static readonly MaterialTaskSubtypeId QuestionsOpen = new("questions-open");
    public static readonly MaterialTaskSubtypeId ClaimCheckAgainstSource = new("claim-check-against-source");
    public static readonly MaterialTaskSubtypeId QuestionCards = new("question-cards");
    public static readonly MaterialTaskSubtypeId QuestionCardsSourceBased = new("question-cards-source-based");
    public static readonly MaterialTaskSubtypeId QuestionCardsDiscussion = new("question-cards-discussion");
    public static readonly MaterialTaskSubtypeId QuestionCardsRevision = new("question-cards-revision");
    public static readonly MaterialTaskSubtypeId SummaryTask = new("summary-task");
    public static readonly MaterialTaskSubtypeId GapFillWithWordBank = new("gap-fill-with-word-bank");
    public static readonly MaterialTaskSubtypeId GapFillWithoutWordBank = new("gap-fill-without-word-bank");
    public static readonly MaterialTaskSubtypeId GapFillGrammarFocus = new("gap-fill-grammar-focus");
    public static readonly MaterialTaskSubtypeId CorrectStatementGap = new("correct-statement-gap");
    public static readonly MaterialTaskSubtypeId SequencePutInOrder = new("sequence-put-in-order");
    public static readonly MaterialTaskSubtypeId SentencePutInOrder = new("sentence-put-in-order");
}
