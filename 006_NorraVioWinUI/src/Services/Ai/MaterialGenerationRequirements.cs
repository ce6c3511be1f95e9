/*
 * Derives two sets of flags from an AI task request's kind, parameters and free-text fields. The
 * first is which student parts (questions, tasks, solution) generation needs. The second is a
 * fuller output contract that fixes the artifact's pedagogical role, which optional parts are
 * enabled, and which follow-up actions are offered. Each Resolve only reads the request. Each
 * ApplyToRequest calls Resolve and stores the results in the request's Parameters as
 * "True"/"False" strings, overwriting earlier values under the same keys. Intent is detected by
 * case-insensitive substring matching on English and German keywords.
 */
namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Whether a generation request requires student questions, student tasks and a
/// solution, resolved from the typed request and its resolved parameters.
/// </summary>
public sealed record MaterialGenerationRequirements(
    bool RequiresStudentQuestions,
    bool RequiresStudentTasks,
    bool RequiresSolution,
    string ResolutionReason);

public static class MaterialGenerationRequirementsResolver
{
    /// <summary>
    /// Returns all-false flags with reason "PureReadingText" when the request is a reading text
    /// that either shows no task intent or explicitly refuses tasks. Otherwise it takes the
    /// student-page and solution choices from AiOutputPartOptions and reports "TaskAndOutputParts".
    /// A null request throws ArgumentNullException.
    /// </summary>
    public static MaterialGenerationRequirements Resolve(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request counts as a reading text if its kind is CreateText or if any of three
        // parameters names it, compared case-insensitively; missing or blank parameters never
        // match.
        bool readingText = request.TaskKind == NorraVio.WinUI.Models.Ai.AiTaskKind.CreateText
            || EqualsParameter(request, "ResolvedGenerationContract", "ReadingText")
            || EqualsParameter(request, "GeneratedMaterialType", "ReadingText")
            || EqualsParameter(request, "WizardId", "create-text");
        // string.Join turns null fields into empty strings, so ContainsAny always receives a
        // non-null string; matching is by substring, so "fragen" also hits inside "keine fragen".
        bool taskIntent = ContainsAny(
            string.Join(" ", request.UserInstructions, request.ItemsText, request.MustHave),
            "question", "questions", "frage", "fragen", "aufgabe", "tasks");
        // Negations are read from the instructions, MustNotHave and the QuestionPolicy parameter.
        // Example: instructions "Text, keine Fragen" make taskIntent true via "fragen" and
        // explicitlyNoTasks true via "keine fragen", so the check below still chooses a pure
        // reading text.
        bool explicitlyNoTasks = ContainsAny(
            string.Join(" ", request.UserInstructions, request.MustNotHave, GetParameter(request, "QuestionPolicy")),
            "no questions", "without questions", "keine fragen", "ohne fragen", "no questions/tasks",
            "no tasks", "without tasks", "keine aufgaben", "ohne aufgaben");
        // The negation only matters for reading texts; for any other request the resolution below
        // does not look at explicitlyNoTasks.
        if (readingText && (!taskIntent || explicitlyNoTasks))
        {
            return new MaterialGenerationRequirements(false, false, false, "PureReadingText");
        }

        AiOutputPartOptions parts = AiOutputPartOptions.FromRequest(request);
        // Student tasks follow the student page alone, while questions also need task intent or a
        // question-style kind or parameter. A solution needs both IncludeSolutions and the student
        // page. Example: for a non-reading request with student page and solutions on, no task
        // words and MaterialType "matching", all three flags are true.
        bool wantsStudentPart = parts.IncludeStudentPage;
        return new MaterialGenerationRequirements(
            wantsStudentPart && (taskIntent || IsQuestionStyleRequest(request)),
            wantsStudentPart,
            parts.IncludeSolutions && wantsStudentPart,
            "TaskAndOutputParts");
    }

    public static void ApplyToRequest(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        // Resolve runs first, so a null request throws before Parameters is touched.
        MaterialGenerationRequirements requirements = Resolve(request);
        request.Parameters["RequiresStudentQuestions"] = requirements.RequiresStudentQuestions.ToString();
        request.Parameters["RequiresStudentTasks"] = requirements.RequiresStudentTasks.ToString();
        request.Parameters["RequiresSolution"] = requirements.RequiresSolution.ToString();
        request.Parameters["MaterialGenerationRequirementsReason"] = requirements.ResolutionReason;
    }

    private static bool IsQuestionStyleRequest(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        // Joins TaskKind's name with four parameters, where missing ones add only empty text, then
        // matches anywhere in that string, so a value such as "multiple-choice-quiz" qualifies.
        return ContainsAny(
            string.Join(" ", request.TaskKind, GetParameter(request, "WizardId"), GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"), GetParameter(request, "TextComprehensionTaskType")),
            "question", "multiple-choice", "multiple choice", "comprehension", "listening", "matching", "true/false");
    }
    private static bool EqualsParameter(NorraVio.WinUI.Models.Ai.AiTaskRequest request, string key, string value)
        => string.Equals(GetParameter(request, key), value, StringComparison.OrdinalIgnoreCase);
    private static bool ContainsAny(string value, params string[] needles) => Array.Exists(needles, needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    private static string? GetParameter(NorraVio.WinUI.Models.Ai.AiTaskRequest request, string key)
    {
        // Whitespace-only values are treated like absent keys, so a blank parameter neither
        // matches EqualsParameter nor adds text to a keyword search.
        return request.Parameters.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    }
}

public static class MaterialOutputContractResolver
{
    /// <summary>
    /// The Material role is chosen only for a reading text without task intent; every other request
    /// is an Exercise. Exercise turns on student response and solution support. Teacher version,
    /// didactic remarks and focus are always supported here, so their Enabled flags depend only on
    /// AiOutputPartOptions. A null request throws ArgumentNullException.
    /// </summary>
    public static NorraVio.WinUI.Models.Ai.MaterialOutputContract Resolve(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        AiOutputPartOptions parts = AiOutputPartOptions.FromRequest(request);
        bool readingText = IsReadingText(request);
        string text = string.Join(" ", request.UserInstructions, request.ItemsText, request.MustHave);
        // Unlike the requirements resolver, any negation phrase here cancels task intent outright,
        // the word list also accepts "exercise", "task" and "worksheet", and MustNotHave is not
        // consulted. Example: "write a text, no tasks" finds a negation, so taskIntent is false
        // and a reading text becomes Material.
        bool taskIntent = !ContainsAny(text, "no questions", "without questions", "no tasks", "without tasks", "keine fragen", "ohne fragen", "keine aufgaben", "ohne aufgaben")
            && ContainsAny(text, "question", "questions", "frage", "fragen", "exercise", "exercises", "task", "tasks", "aufgabe", "aufgaben", "worksheet");
        NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole role = readingText && !taskIntent
            ? NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole.Material
            : NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole.Exercise;
        bool exercise = role == NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole.Exercise;
        bool requiresStudentResponse = exercise;
        bool supportsSolution = exercise;
        bool supportsTeacherVersion = true;
        bool supportsDidacticRemarks = true;
        bool supportsFocus = true;
        // Materials are offered actions that build tasks from the text, while exercises are
        // offered variations, graded versions and solutions.
        string[] followUp = role == NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole.Material
            ? ["Create Task", "Create Questions", "Create Worksheet", "Create Vocabulary Exercise", "Create Grammar Exercise", "Create Discussion Task", "Vary", "Simplify", "Extend"]
            : ["Vary", "Create Easier Version", "Create Harder Version", "Create Parallel Exercise", "Create Follow-up Task", "Create Model Solution", "Create Assessment Version"];
        return new NorraVio.WinUI.Models.Ai.MaterialOutputContract(
            PedagogicalRole: role,
            RequiresStudentResponse: requiresStudentResponse,
            SupportsSolution: supportsSolution,
            SupportsTeacherVersion: supportsTeacherVersion,
            SupportsDidacticRemarks: supportsDidacticRemarks,
            SupportsFocus: supportsFocus,
            CanCreateTaskFromArtifact: role == NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole.Material,
            StudentVersionEnabled: parts.IncludeStudentPage,
            SolutionEnabled: exercise && parts.IncludeSolutions,
            TeacherVersionEnabled: supportsTeacherVersion && parts.IncludeTeacherNotes,
            DidacticRemarksEnabled: supportsDidacticRemarks && parts.ShouldProduceDidacticRemarks,
            FocusEnabled: supportsFocus && parts.IncludeFocus,
            FocusVisibleToStudents: parts.FocusVisibleToStudents,
            SuggestedFollowUpActions: followUp,
            ResolutionReason: role == NorraVio.WinUI.Models.Ai.ArtifactPedagogicalRole.Material ? "SourceArtifactWithoutStudentResponse" : "StudentTaskRequiresResponse");
    }

    public static void ApplyToRequest(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        // The contract is resolved from the request's current part options before any property
        // below is overwritten.
        NorraVio.WinUI.Models.Ai.MaterialOutputContract contract = Resolve(request);
        request.IncludeStudentPage = contract.StudentVersionEnabled;
        request.IncludeSolutions = contract.SolutionEnabled;
        request.IncludeTeacherNotes = contract.TeacherVersionEnabled;
        request.IncludeDidacticRemarks = contract.DidacticRemarksEnabled;
        request.IncludeFocus = contract.FocusEnabled;
        request.FocusVisibleToStudents = contract.FocusVisibleToStudents;
        // True when either the teacher version or didactic remarks is enabled; the last Parameters
        // entry copies this property, so it must be assigned before that entry is written.
        request.ProduceDidacticRemarks = contract.TeacherVersionEnabled || contract.DidacticRemarksEnabled;
        request.Parameters["ArtifactPedagogicalRole"] = contract.PedagogicalRole.ToString();
        request.Parameters["RequiresStudentResponse"] = contract.RequiresStudentResponse.ToString();
        request.Parameters["SupportsSolution"] = contract.SupportsSolution.ToString();
        request.Parameters["SupportsTeacherVersion"] = contract.SupportsTeacherVersion.ToString();
        request.Parameters["SupportsDidacticRemarks"] = contract.SupportsDidacticRemarks.ToString();
        request.Parameters["SupportsFocus"] = contract.SupportsFocus.ToString();
        request.Parameters["CanCreateTaskFromArtifact"] = contract.CanCreateTaskFromArtifact.ToString();
        // The follow-up list is stored as one string separated by " | ", for example "Vary |
        // Simplify | Extend" for part of the Material list.
        request.Parameters["AvailableArtifactActions"] = string.Join(" | ", contract.SuggestedFollowUpActions);
        request.Parameters["MaterialOutputContractReason"] = contract.ResolutionReason;
        request.Parameters["IncludeStudentPage"] = contract.StudentVersionEnabled.ToString();
        request.Parameters["IncludeSolutions"] = contract.SolutionEnabled.ToString();
        // The solution flag is stored under both "IncludeSolutions" and "IncludeSolution", and
        // further down the focus flag is also stored under "IncludeVocabulary", so all of these
        // keys carry the same values.
        request.Parameters["IncludeSolution"] = contract.SolutionEnabled.ToString();
        request.Parameters["IncludeTeacherNotes"] = contract.TeacherVersionEnabled.ToString();
        request.Parameters["IncludeDidacticRemarks"] = contract.DidacticRemarksEnabled.ToString();
        request.Parameters["IncludeFocus"] = contract.FocusEnabled.ToString();
        request.Parameters["IncludeVocabulary"] = contract.FocusEnabled.ToString();
        request.Parameters["FocusVisibleToStudents"] = contract.FocusVisibleToStudents.ToString();
        request.Parameters["ProduceDidacticRemarks"] = request.ProduceDidacticRemarks.ToString();
    }

    private static bool IsReadingText(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
        => request.TaskKind == NorraVio.WinUI.Models.Ai.AiTaskKind.CreateText || EqualsParameter(request, "ResolvedGenerationContract", "ReadingText") || EqualsParameter(request, "GeneratedMaterialType", "ReadingText") || EqualsParameter(request, "WizardId", "create-text");
    private static bool EqualsParameter(NorraVio.WinUI.Models.Ai.AiTaskRequest request, string key, string value)
        => string.Equals(GetParameter(request, key), value, StringComparison.OrdinalIgnoreCase);
    private static bool ContainsAny(string value, params string[] needles) => needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    private static string? GetParameter(NorraVio.WinUI.Models.Ai.AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
