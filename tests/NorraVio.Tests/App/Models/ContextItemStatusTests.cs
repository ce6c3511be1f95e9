using NorraVio.WinUI.Models;
using Xunit;

namespace NorraVio.Tests.App.Models;

/// <summary>
/// The Context Manager shows each item's content state from these rules; the planner's view of
/// usable text must win over the stored processing state.
/// </summary>
public sealed class ContextItemStatusTests
{
    [Theory]
    [InlineData(ContextProcessingState.Ready, "notes.pdf", null, "Content: Metadata only")]
    [InlineData(ContextProcessingState.Failed, "notes.pdf", null, "Content: Processing failed")]
    [InlineData(ContextProcessingState.Failed, "notes.pdf", "Extracted photosynthesis text.", "Content: Text available for generation")]
    [InlineData(ContextProcessingState.Pending, "notes.txt", null, "Content: Not processed")]
    public void ContentStatus_FollowsStateAndText(ContextProcessingState state, string file, string? text, string expected)
    {
        var item = new ContextItem
        {
            SourceKind = ContextSourceKind.LocalFile,
            FilePath = file,
            DisplayName = file,
            ProcessingState = state,
            ExtractedText = text
        };

        Assert.Equal(expected, item.ContentStatusText);
    }
}
