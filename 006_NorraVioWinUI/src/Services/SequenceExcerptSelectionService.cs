/*
 * Ranks prepared material segments against a lesson query and cuts excerpts out of full text by
 * stored offsets. RankCandidates turns the title, request and objectives into one set of lowercase
 * terms. It keeps only content, method-guidance and reference segments, scores each with Score,
 * and orders them pinned first, then by score, then by sort order. HydrateExcerpt stands alone: it
 * returns the span named by a segment's offsets, or an empty string when they are missing or
 * invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed class SequenceExcerptSelectionService
{
    // Deterministic local retrieval keeps model context bounded without exposing the full Sequence corpus.
    public IReadOnlyList<RankedPreparedSegment> RankCandidates(
        IEnumerable<PreparedMaterialSegment> segments,
        string lessonTitle,
        string worksheetRequest,
        string learningObjectives,
        int maximumSegments = 6)
    {
        var queryTerms = Tokenize(string.Join(" ", lessonTitle, worksheetRequest, learningObjectives));
        // A pinned segment scoring 3 still outranks an unpinned one scoring 9, and equal scores
        // fall back to the lower SortOrder; the requested count is clamped, so 0 yields one
        // segment and 20 yields twelve.
        return segments
            .Where(segment => segment.Role is PreparedSegmentRole.ContentSource or PreparedSegmentRole.MethodGuidance or PreparedSegmentRole.References)
            .Select(segment => new RankedPreparedSegment
            {
                Segment = segment,
                Score = Score(segment, queryTerms)
            })
            .OrderByDescending(candidate => candidate.Segment.IsPinned)
            .ThenByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Segment.SortOrder)
            .Take(Math.Clamp(maximumSegments, 1, 12))
            .ToList();
    }

    // Only explicitly derived offsets may hydrate full text; unknown offsets remain deliberately unresolved.
    public string HydrateExcerpt(string fullText, PreparedMaterialSegment segment)
    {
        // Missing, negative or zero offsets and a start at or past the end all return an empty
        // excerpt rather than throwing.
        if (segment.TextStart is not { } start || segment.TextLength is not { } length || start < 0 || length <= 0 || start >= fullText.Length)
        {
            return "";
        }

        // A length running past the end is shortened: with 100 characters, start 90 and length 50,
        // the last 10 characters are returned.
        return fullText.Substring(start, Math.Min(length, fullText.Length - start));
    }

    private static double Score(PreparedMaterialSegment segment, HashSet<string> queryTerms)
    {
        var segmentTerms = Tokenize(string.Join(" ", new[]
        {
            segment.Title,
            segment.Summary,
            segment.LearningObjectiveHints
        }.Concat(segment.TopicTags).Concat(segment.ConceptTags)));
        // Both sides are sets, so a word appearing in both the title and a tag still counts as one
        // hit.
        var lexicalHits = segmentTerms.Count(queryTerms.Contains);
        var roleBoost = segment.Role == PreparedSegmentRole.ContentSource ? 3 : segment.Role == PreparedSegmentRole.MethodGuidance ? 2 : 1;
        // A teacher-edited ContentSource segment with two hits scores 3 + 2 × 2 + 0.5 = 7.5;
        // references get the base boost of 1.
        return roleBoost + lexicalHits * 2 + (segment.IsTeacherEdited ? 0.5 : 0);
    }

    /// <summary>
    /// Tokens are runs of three or more letters or digits, lowercased; shorter words and
    /// punctuation are dropped, and null input gives an empty set.
    /// </summary>
    private static HashSet<string> Tokenize(string value) =>
        Regex.Matches(value ?? "", @"[\p{L}\p{N}]{3,}").Select(match => match.Value.ToLowerInvariant()).ToHashSet();
}
