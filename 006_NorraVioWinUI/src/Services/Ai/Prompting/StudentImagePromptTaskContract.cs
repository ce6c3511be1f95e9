/*
 * Holds one fixed instruction for a student task: writing and justifying an image-generation
 * prompt for the lesson, with model examples kept in teacher solutions.
 */
namespace NorraVio.WinUI.Services.Ai.Prompting;

public static class StudentImagePromptTaskContract
{
    public const string Prompt = "Students formulate an image-generation prompt to illustrate the selected lesson/source. Ask them to specify subject, composition, accurate educational details, style and constraints; justify their choices and review whether an AI-generated image supports the source. Keep model examples in teacher solutions.";
}
