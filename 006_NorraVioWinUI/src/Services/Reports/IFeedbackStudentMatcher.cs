/*
 * Links an imported feedback entry to one student profile by name. Match normalizes the entry's
 * name variants and each student's name forms, then tries exact equality first. Failing that, it
 * scores every student by the best Levenshtein similarity over all pairs of forms and picks a
 * status from fixed thresholds. ApplyMatch runs Match and writes the result onto the entry, unless
 * a still-valid manual match should be kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public sealed record FeedbackStudentMatch(
    string? StudentId,
    FeedbackMatchStatus Status,
    double Confidence,
    IReadOnlyList<FeedbackMatchCandidate> Candidates);

public sealed class FeedbackStudentMatcher : IFeedbackStudentMatcher
{
    public FeedbackStudentMatch Match(ImportedFeedbackEntry entry, IReadOnlyList<StudentProfile> students)
    {
        // With no students there is nothing to score, so the entry is Unmatched at confidence 0.
        if (students.Count == 0)
        {
            return new FeedbackStudentMatch(null, FeedbackMatchStatus.Unmatched, 0, []);
        }

        var importedForms = ImportedForms(entry)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var names = students.Select(BuildStudentName).ToList();
        // An exact hit means some normalized imported form equals one of the student's forms; two
        // students sharing such a form give Ambiguous rather than a guess.
        var exact = names.Where(student => importedForms.Any(imported => student.ExactForms.Contains(imported, StringComparer.Ordinal))).ToList();
        if (exact.Count == 1)
        {
            var candidate = Candidate(exact[0].Student, 1.0);
            return new FeedbackStudentMatch(exact[0].Student.Id, FeedbackMatchStatus.Exact, 1.0, [candidate]);
        }
        if (exact.Count > 1)
        {
            return new FeedbackStudentMatch(null, FeedbackMatchStatus.Ambiguous, 1.0, exact.Select(student => Candidate(student.Student, 1.0)).ToList());
        }

        var scored = names
            .Select(student => (Student: student.Student, Confidence: Score(importedForms, student.ExactForms)))
            .OrderByDescending(item => item.Confidence)
            .ThenBy(item => item.Student.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Candidates are up to five students scoring 0.55 or above, best first, with ties ordered
        // by display name ignoring case.
        var candidates = scored.Where(item => item.Confidence >= 0.55).Take(5).Select(item => Candidate(item.Student, item.Confidence)).ToList();
        if (scored.Count == 0 || scored[0].Confidence < 0.72)
        {
            return new FeedbackStudentMatch(null, FeedbackMatchStatus.Unmatched, scored.FirstOrDefault().Confidence, candidates);
        }

        var top = scored[0];
        var next = scored.Count > 1 ? scored[1].Confidence : 0;
        // Example: "jon smith" against "john smith" is one edit over length 10, similarity 0.9; a
        // runner-up at 0.8 leaves a gap of 0.1, giving HighConfidence. From 0.72 up, a gap under
        // 0.08 is Ambiguous, and 0.72 to 0.89 with a clear gap is NeedsReview. Only HighConfidence
        // returns a student id.
        if (top.Confidence >= 0.89 && top.Confidence - next >= 0.08)
        {
            return new FeedbackStudentMatch(top.Student.Id, FeedbackMatchStatus.HighConfidence, top.Confidence, candidates);
        }
        if (top.Confidence - next < 0.08)
        {
            return new FeedbackStudentMatch(null, FeedbackMatchStatus.Ambiguous, top.Confidence, candidates);
        }
        return new FeedbackStudentMatch(null, FeedbackMatchStatus.NeedsReview, top.Confidence, candidates);
    }

    public void ApplyMatch(ImportedFeedbackEntry entry, IReadOnlyList<StudentProfile> students, bool preserveManualMatch = true)
    {
        // A manual match is kept only while its student id is still among the given students;
        // otherwise every match field is recomputed and the manual flag cleared.
        if (preserveManualMatch && entry.IsManualMatch && !string.IsNullOrWhiteSpace(entry.MatchedStudentId) &&
            students.Any(student => student.Id == entry.MatchedStudentId))
        {
            return;
        }
        var match = Match(entry, students);
        entry.MatchedStudentId = match.StudentId;
        entry.MatchStatus = match.Status;
        entry.MatchConfidence = match.Confidence;
        entry.Candidates = match.Candidates.ToList();
        entry.IsManualMatch = false;
    }

    public static string NormalizeName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Folds with NFKC, lowercases, collapses whitespace including no-break spaces, and
        // replaces anything but letters, digits, whitespace, apostrophes and hyphens with a space,
        // then collapses and trims again; " O'Neil,  Ann! " becomes "o'neil ann".
        var normalized = value.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();
        normalized = Regex.Replace(normalized, @"[\s\u00A0]+", " ");
        normalized = Regex.Replace(normalized, @"[^\p{L}\p{N}\s'’\-]", " ");
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    private static IReadOnlyList<string> ImportedForms(ImportedFeedbackEntry entry)
    {
        var forms = new List<string>();
        if (!string.IsNullOrWhiteSpace(entry.ImportedFirstName) || !string.IsNullOrWhiteSpace(entry.ImportedLastName))
        {
            forms.Add(NormalizeName($"{entry.ImportedFirstName} {entry.ImportedLastName}"));
        }
        var raw = entry.ImportedStudentName ?? string.Empty;
        forms.Add(NormalizeName(raw));
        // A "Last, First" name adds a swapped form, so "Smith, Jane" also yields "jane smith".
        var commaIndex = raw.IndexOf(',');
        if (commaIndex >= 0)
        {
            forms.Add(NormalizeName($"{raw[(commaIndex + 1)..]} {raw[..commaIndex]}"));
        }
        return forms;
    }

    private static StudentName BuildStudentName(StudentProfile student)
    {
        var full = NormalizeName(student.DisplayName);
        var parts = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var first = parts.FirstOrDefault() ?? string.Empty;
        // Everything after the first token counts as the surname, so "Mary Ann Lee" gives first
        // "mary", last "ann lee" and reversed "ann lee mary"; preferred-name forms are added only
        // when such a surname exists.
        var last = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : string.Empty;
        var reversed = NormalizeName($"{last} {first}");
        var forms = new HashSet<string>(StringComparer.Ordinal) { full, reversed };
        if (!string.IsNullOrWhiteSpace(student.PreferredFirstName) && last.Length > 0)
        {
            forms.Add(NormalizeName($"{student.PreferredFirstName} {last}"));
            forms.Add(NormalizeName($"{last} {student.PreferredFirstName}"));
        }
        return new StudentName(student, full, reversed, first, last, forms.Where(value => value.Length > 0).ToList());
    }

    private static double Score(IReadOnlyList<string> importedForms, IReadOnlyList<string> studentForms)
    {
        double best = 0;
        foreach (var imported in importedForms)
        {
            foreach (var student in studentForms)
            {
                if (imported.Length == 0 || student.Length == 0) continue;
                var distance = Levenshtein(imported, student);
                // Distance is scaled by the longer string, so similarity runs from 0 to 1; the
                // best pair wins, and 0 comes back when no pair has two non-empty strings.
                var similarity = 1.0 - ((double)distance / Math.Max(imported.Length, student.Length));
                best = Math.Max(best, similarity);
            }
        }
        return best;
    }

    private static int Levenshtein(string left, string right)
    {
        // Keeps two rows of the edit-distance table and swaps them after each row, so the result
        // is read from previous; an empty left returns right's length.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            }
            (previous, current) = (current, previous);
        }
        return previous[right.Length];
    }

    /// <summary>
    /// Only candidate confidences are rounded to four places; the match's own Confidence stays
    /// unrounded.
    /// </summary>
    private static FeedbackMatchCandidate Candidate(StudentProfile student, double confidence) =>
        new()
        {
            StudentId = student.Id,
            StudentDisplayName = student.DisplayName,
            Confidence = Math.Round(confidence, 4)
        };

    private sealed record StudentName(
        StudentProfile Student,
        string Full,
        string Reversed,
        string First,
        string Last,
        IReadOnlyList<string> ExactForms);
}
