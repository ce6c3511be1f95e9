namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Second declarations of private prompt records that the builder declares once elsewhere, from the
/// first commit; kept out of the build.
/// </summary>
public sealed partial class AiPromptBuilder
{
    private sealed record SectionedPlainTextSourceCandidate(string Kind, string Text, string Note);

    private sealed record PromptSection(string Name, string Content);
}
