/*
 * xUnit tests that run MaterialItemSelectionService on short German exercise texts and check the
 * returned texts, counts, flags and warnings. They cover the unchanged path when there is no
 * selection or limit, selection by limit and by syntax, and matching solution items by number.
 * They also cover placeholder removal, the fallback to full content, and how blank or invalid
 * selection strings defer to the limit.
 */
using NorraVio.WinUI.Services.Materials;
using Xunit;

namespace NorraVio.Tests.App.Services.Materials;

public sealed class MaterialItemSelectionServiceTests
{
    [Fact]
    public void ApplySelection_WithoutAnsweringSettings_KeepsFullText()
    {
        const string student = "1. Beantworte die Fragen.\nWann beginnt der Unterricht?\n2. Uebe Vokabeln.";
        const string solution = "1. erste Antwort\n\n2. zweite Antwort";

        // With both values null the early return applies and gives back the trimmed text; these
        // inputs have no outer whitespace, so they compare equal.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, null, null);

        Assert.Equal(student, result.StudentContent);
        Assert.Equal(solution, result.SolutionContent);
        Assert.Equal(0, result.SelectedItemCount);
    }

    [Fact]
    public void ApplySelection_WithTwoItemsAndStudent_LimitsStudentAndSolution()
    {
        const string student = "1. Beantworte die Fragen.\nWann beginnt der Unterricht?\n2. Uebe Vokabeln.";
        // The blank line after "Mehrzeilig" belongs to solution item 1 and is removed by the final
        // Trim.
        const string solution = "1. erste Antwort\nMehrzeilig\n\n2. zweite Antwort";

        // A limit of 1 keeps the first detected item. "Wann beginnt" is an unnumbered
        // continuation line, so it stays attached to item 1.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, 1, null);

        Assert.DoesNotContain("Uebe Vokabeln", result.StudentContent, StringComparison.Ordinal);
        Assert.Contains("Wann beginnt der Unterricht", result.StudentContent, StringComparison.Ordinal);
        Assert.Contains("Mehrzeilig", result.SolutionContent, StringComparison.Ordinal);
        Assert.DoesNotContain("zweite Antwort", result.SolutionContent, StringComparison.Ordinal);
        // True because solution item 1 matched the selected number.
        Assert.True(result.SolutionSubsetApplied);
    }

    [Fact]
    public void ApplySelection_IgnoresLastPlaceholderItemButKeepsOtherUncertainText()
    {
        // The trailing "..." has no number, so it is dropped as a dots-only line rather than
        // counted as a placeholder item.
        const string student = "1. Beantworte die Fragen.\nWann beginnt der Unterricht?\n2. Uebe Vokabeln.\n...";
        const string solution = "1. erste Antwort\nMehrzeilig\n\n2. zweite Antwort\n...";

        var result = MaterialItemSelectionService.ApplySelection(student, solution, 2, null);

        Assert.DoesNotContain("\n...", result.StudentContent, StringComparison.Ordinal);
        Assert.DoesNotContain("\n...", result.SolutionContent, StringComparison.Ordinal);
        // Items 1 and 2 are found on both sides, so nothing is reported.
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void ApplySelection_MatchesSolutionItemsByNumber_WhenLimitExceedsSolutionItems()
    {
        const string student = "1. aufgabe1\n2. aufgabe2\n3. aufgabe3\n4. aufgabe4";
        const string solution = "1. lösung1\n4. lösung4\n2. lösung2\n6. lösung6";

        // A limit of 4 requests items 1-4; the solution has 1, 2 and 4, so 3 is reported missing
        // and the count mismatch of 4 against 3 is warned as well. Item 6 is never requested.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, 4, null);

        Assert.Contains("1. aufgabe1", result.StudentContent, StringComparison.Ordinal);
        Assert.Contains("lösung1", result.SolutionContent, StringComparison.Ordinal);
        Assert.Contains("lösung2", result.SolutionContent, StringComparison.Ordinal);
        Assert.Contains("lösung4", result.SolutionContent, StringComparison.Ordinal);
        Assert.DoesNotContain("lösung6", result.SolutionContent, StringComparison.Ordinal);
        Assert.Contains("3", string.Join(" ", result.Warnings), StringComparison.Ordinal);
        Assert.Contains("found", string.Join(" ", result.Warnings), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ApplySelection_AppendsMissingSolutionItemsToWarnings()
    {
        const string student = "1. aufgabe1\n2. aufgabe2\n3. aufgabe3";
        // All on one line, so only solution item 1 is detected; "2. lösung2" sits mid-line and
        // does not open an item. Items 2 and 3 are reported missing.
        const string solution = "1. lösung1 2. lösung2";

        var result = MaterialItemSelectionService.ApplySelection(student, solution, 3, null);

        Assert.Contains("Solution items not found", string.Join(" ", result.Warnings), StringComparison.Ordinal);
        Assert.Contains("3", string.Join(" ", result.Warnings), StringComparison.Ordinal);
    }

    [Fact]
    public void ApplySelection_LeavesSolutionEmptyWhenNoMatchingSolutionItems()
    {
        const string student = "1. Aufgabe eins\n2. Aufgabe zwei";
        const string solution = "5. Lösung fünf\n6. Lösung sechs";

        // Selected numbers 1 and 2 do not occur among solution items 5 and 6, so the solution
        // comes back empty with SolutionSubsetApplied set, and a count mismatch of 2 against 0 is
        // also warned.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, 2, null);

        Assert.Equal("", result.SolutionContent);
        Assert.True(result.SolutionSubsetApplied);
        Assert.Contains("No matching solution items were found", string.Join(" ", result.Warnings), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The last case shows duplicates removed and numbers sorted, where the 2-4 range overlaps the
    /// single 3.
    /// </summary>
    [Theory]
    [InlineData("1,3,5", new[] { 1, 3, 5 })]
    [InlineData("4-7", new[] { 4, 5, 6, 7 })]
    [InlineData("1,3,4-7", new[] { 1, 3, 4, 5, 6, 7 })]
    [InlineData("3,1,3,2-4", new[] { 1, 2, 3, 4 })]
    public void ApplySelection_SupportsItemSelectionSyntax(string selection, int[] expected)
    {
        const string student = "1. eins\n2. zwei\n3. drei\n4. vier\n5. fünf\n6. sechs\n7. sieben";
        const string solution = "1. eins\n2. zwei\n3. drei\n4. vier\n5. fünf\n6. sechs\n7. sieben";

        Assert.True(MaterialItemSelectionService.IsValidSelectionSyntax(selection));
        Assert.Equal(expected, MaterialItemSelectionService.ParseSelectionNumbers(selection));

        var result = MaterialItemSelectionService.ApplySelection(student, solution, null, selection);

        // Student and solution hold the same seven items, so each selected number matches on both
        // sides.
        Assert.Equal(expected.Length, result.SelectedItemCount);
        Assert.Equal(expected.Length, result.StudentItemsSelected);
        Assert.Equal(expected.Length, result.SolutionItemsSelected);
        foreach (var number in expected)
        {
            // Checks only that each number followed by a period appears somewhere in the output.
            Assert.Contains($"{number}.", result.StudentContent, StringComparison.Ordinal);
            Assert.Contains($"{number}.", result.SolutionContent, StringComparison.Ordinal);
        }
    }

    [Fact]
    public void ApplySelection_WithItemSelection_ReturnsDetailedStudentAndSolutionMetadata()
    {
        const string student = "1. Antwort Alpha\n2. Antwort Beta\n3. Antwort Gamma";
        const string solution = "1. Lösung A\n2. Lösung B\n3. Lösung C\n4. Lösung D";

        // A limit of 3 selects all three student items; the solution has four, three of which
        // match, so the counts are 3 and 3 and no mismatch is flagged.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, 3, null);

        Assert.Equal(3, result.StudentItemsDetected);
        Assert.Equal(3, result.StudentItemsSelected);
        Assert.Equal(0, result.StudentPlaceholderItemsDropped);
        Assert.True(result.StudentSlicingApplied);
        Assert.Equal(4, result.SolutionItemsDetected);
        Assert.Equal(3, result.SolutionItemsSelected);
        Assert.True(result.SolutionSlicingApplied);
        Assert.False(result.CountMismatch);
    }

    [Fact]
    public void CountDetectedItems_CountsOrdinaryAndParentheticalItems()
    {
        // The "2)" and "3:" markers open items too, and "Notiz" is an unnumbered line attached to
        // item 3, so the count is 4.
        const string solution = "1. Lösung A\n2) Lösung B\n3: Lösung C\nNotiz\n4. Lösung D";

        Assert.Equal(4, MaterialItemSelectionService.CountDetectedItems(solution));
    }

    [Fact]
    public void ApplySelection_OutOfRangeItemSelection_FallsBackToFullContent()
    {
        const string student = "1. eins\n2. zwei";
        const string solution = "1. eins\n2. zwei";

        // "9" passes the syntax check, but no item 9 exists, so nothing matches and the full texts
        // are returned with ExtractionFailed set.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, null, "9");

        Assert.Equal(student, result.StudentContent);
        Assert.Equal(solution, result.SolutionContent);
        Assert.Equal(0, result.SelectedItemCount);
        Assert.True(result.ExtractionFailed);
    }

    [Fact]
    public void ApplySelection_BlankItemSelection_FallsBackToItemLimit()
    {
        const string student = "1. eins\n2. zwei\n3. drei";
        const string solution = "1. eins\n2. zwei\n3. drei";

        // A whitespace-only selection counts as absent, so the non-null limit picks the first two
        // items.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, 2, " ");

        Assert.DoesNotContain("\n3.", result.StudentContent, StringComparison.Ordinal);
        Assert.Equal(2, result.SelectedItemCount);
    }

    [Fact]
    public void ApplySelection_InvalidItemSelection_UsesItemLimitWhenAvailable()
    {
        const string student = "1. eins\n2. zwei\n3. drei";
        const string solution = "1. eins\n2. zwei\n3. drei";

        // "a,b" fails the syntax check, so the limit of 2 is used and an invalid-syntax warning is
        // added.
        var result = MaterialItemSelectionService.ApplySelection(student, solution, 2, "a,b");

        Assert.DoesNotContain("\n3.", result.StudentContent, StringComparison.Ordinal);
        Assert.Equal(2, result.SelectedItemCount);
        // A blank string counts as valid syntax.
        Assert.True(MaterialItemSelectionService.IsValidSelectionSyntax(" "));
        Assert.False(MaterialItemSelectionService.IsValidSelectionSyntax("a,b"));
    }
}
