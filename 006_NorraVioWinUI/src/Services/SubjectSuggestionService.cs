/*
 * Supplies a fixed list of school subject names for suggestion lists, in the order written.
 */
namespace NorraVio.WinUI.Services;

public sealed class SubjectSuggestionService
{
    private static readonly string[] Suggestions =
    [
        "German",
        "English",
        "History",
        "Religion",
        "Ethics / Philosophy",
        "Geography",
        "Politics / Civics",
        "Mathematics",
        "Biology",
        "Computer Science",
        "Art",
        "Music",
        "DaZ / DaF",
        "French",
        "Spanish",
        "Latin",
        "Italian",
        "Literature",
        "Creative Writing",
        "Social Studies",
        "Economics",
        "Law",
        "Physics",
        "Chemistry",
        "Technology",
        "Natural Sciences",
        "Drama / Theatre",
        "Design",
        "Media Studies",
        "Physical Education",
        "Health Education",
        "Home Economics",
        "Career Orientation",
        "Study Skills",
        "Exam Preparation",
        "Inclusion / Differentiation",
        "Special Education",
        "Reading Support",
        "Writing Support",
        "Project Work",
        "Interdisciplinary Learning"
    ];

    /// <summary>
    /// Returns the same static array on every call, exposed as a read-only list, with no sorting or
    /// filtering.
    /// </summary>
    public IReadOnlyList<string> GetSuggestions() => Suggestions;
}
