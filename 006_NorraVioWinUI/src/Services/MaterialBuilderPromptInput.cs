/*
 * Holds the lesson fields that the prompt templates fill in; each template reads only some of
 * them.
 */
namespace NorraVio.WinUI.Services;

public sealed record MaterialBuilderPromptInput(
    string Subject,
    string ClassLevel,
    string Topic,
    string LearningGoal,
    string Difficulty,
    string Language,
    string OriginalTask,
    string DesiredLength,
    string Purpose,
    string Style);
