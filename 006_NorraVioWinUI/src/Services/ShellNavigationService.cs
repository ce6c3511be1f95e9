/*
 * Sends the shell's navigation requests to one WinUI Frame. It maps short string tags to page
 * types and builds typed parameters for the editor and studio pages. Initialize must receive the
 * frame before any navigation, and until then every navigate method returns false and does
 * nothing. Methods that create a new item fill any missing classroom, sequence, lesson or
 * worksheet ids from ActiveTeachingContextService, while the edit methods pass only the item id.
 * After a successful navigation the Navigated event carries a section tag so that listeners can
 * update their selection.
 */
using Microsoft.UI.Xaml.Controls;
using System;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Views;

namespace NorraVio.WinUI.Services;

public sealed class ShellNavigationService
{
    /// <summary>
    /// Supplies the active classroom, sequence, lesson and worksheet ids. They are read when each
    /// method runs, so the defaults match whatever is active at the moment of navigation.
    /// </summary>
    private readonly ActiveTeachingContextService _activeTeachingContextService;

    public ShellNavigationService(ActiveTeachingContextService activeTeachingContextService)
    {
        _activeTeachingContextService = activeTeachingContextService;
    }
    /// <summary>
    /// Assigned by Initialize and null before that, which is why every navigation method checks it
    /// first.
    /// </summary>
    private Frame? _frame;

    /// <summary>
    /// The tag names a shell section and not always the page actually shown. For example,
    /// NavigateToMaterialWizard raises "material" while showing MaterialWizardPage, not the
    /// MaterialPage that the "material" route opens.
    /// </summary>
    public event EventHandler<string>? Navigated;

    /// <summary>
    /// Raised only through RequestQuickTeachingContext; this class takes no other action for it.
    /// </summary>
    public event EventHandler? QuickTeachingContextRequested;

    /// <summary>
    /// Lookup table for NavigateTo, using the dictionary's default case-sensitive comparer.
    /// "evaluation" and "student-work" both open EvaluationPage, and a tag that is not listed makes
    /// NavigateTo return false.
    /// </summary>
    private readonly Dictionary<string, Type> _routes = new()
    {
        ["home"] = typeof(HomePage),
        ["classroom"] = typeof(ClassroomPage),
        ["sequence"] = typeof(SequencePage),
        ["lesson"] = typeof(LessonPage),
        ["material"] = typeof(MaterialPage),
        ["worksheet"] = typeof(WorksheetPage),
        ["evaluation"] = typeof(EvaluationPage),
        ["student-work"] = typeof(EvaluationPage),
        ["report"] = typeof(ReportPage),
        ["free-chat"] = typeof(FreeChatPage),
        ["creative"] = typeof(CreativeStudioPage),
        ["settings"] = typeof(SettingsPage)
    };

    /// <summary>
    /// The three handlers only log the page type name when a navigation starts, completes or fails;
    /// they never cancel or change a navigation.
    /// </summary>
    public void Initialize(Frame frame)
    {
        _frame = frame;
        frame.Navigating += (_, e) => ApplicationLifecycleDiagnostics.NavigationRequested(e.SourcePageType.Name);
        frame.Navigated += (_, e) => ApplicationLifecycleDiagnostics.Write("navigation-completed", sourcePageType: e.SourcePageType.Name);
        frame.NavigationFailed += (_, e) => ApplicationLifecycleDiagnostics.Write("navigation-failed", sourcePageType: e.SourcePageType.Name, exception: e.Exception);
    }

    /// <summary>
    /// When the frame already shows the page type for the tag and forceReload is false,
    /// Frame.Navigate is skipped but the method still returns true and raises Navigated. For
    /// example, NavigateTo("home") while HomePage is shown only raises Navigated, and
    /// NavigateTo("home", true) creates a fresh navigation. The same applies across tags that share
    /// a page, such as "student-work" while EvaluationPage is showing.
    /// </summary>
    public bool NavigateTo(string tag, bool forceReload = false)
    {
        if (_frame is null || !_routes.TryGetValue(tag, out var pageType))
        {
            return false;
        }

        // The runtime types are compared exactly. Null Content, when nothing has been shown yet,
        // never matches, so the first navigation always goes through.
        var navigated = forceReload || _frame.Content?.GetType() != pageType
            ? _frame.Navigate(pageType)
            : true;
        if (navigated)
        {
            Navigated?.Invoke(this, tag);
        }

        return navigated;
    }

    /// <summary>
    /// Passes a target value that SettingsPage receives as its navigation parameter. Unlike
    /// NavigateTo("settings"), it navigates even when SettingsPage is already shown.
    /// </summary>
    public bool NavigateToStudentVaultExport()
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(SettingsPage), SettingsNavigationTarget.StudentVaultExport);
        if (navigated)
        {
            Navigated?.Invoke(this, "settings");
        }

        return navigated;
    }

    public void RequestQuickTeachingContext()
    {
        QuickTeachingContextRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// If MaterialRouteId.TryCreate rejects the id, RouteId stays null but WizardId still holds the
    /// raw string. Only the matching wizard, compared case-insensitively, also gets the skeleton
    /// ids and the "CanonicalRoute" intent source. The context ids come straight from the active
    /// context and are not trimmed.
    /// </summary>
    public bool NavigateToMaterialWizard(string wizardId)
    {
        var isMatching = string.Equals(wizardId, MaterialRouteIds.Matching.Value, StringComparison.OrdinalIgnoreCase);
        return NavigateToMaterialWizard(new MaterialWizardNavigationParameter
        {
            RouteId = MaterialRouteId.TryCreate(wizardId, out var routeId) ? routeId : null,
            SkeletonId = isMatching ? MaterialSkeletonIds.Matching : null,
            WizardId = wizardId,
            IntendedSkeletonId = isMatching ? MaterialSkeletonIds.Matching.Value : null,
            SkeletonIntentSource = isMatching ? "CanonicalRoute" : null,
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            LessonId = _activeTeachingContextService.ActiveLessonId
        });
    }

    /// <summary>
    /// Opens a saved material in the text wizard, for editing or as a copy.
    /// </summary>
    public bool NavigateToMaterialWizardForMaterial(string materialId, bool openAsCopy = false)
    {
        // ForSavedMaterial builds the parameter. The overload below fills in the active context
        // only when it finds no material, classroom, sequence or lesson id in it.
        return NavigateToMaterialWizard(MaterialWizardNavigationParameter.ForSavedMaterial(materialId, openAsCopy));
    }

    /// <summary>
    /// The parameter object is changed in place. Active context is copied in only when all four ids
    /// are blank; if any one is set, the others stay as given. For example, a parameter with only a
    /// LessonId keeps an empty ClassroomId.
    /// </summary>
    public bool NavigateToMaterialWizard(MaterialWizardNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(parameter.MaterialId)
            && string.IsNullOrWhiteSpace(parameter.ClassroomId)
            && string.IsNullOrWhiteSpace(parameter.SequenceId)
            && string.IsNullOrWhiteSpace(parameter.LessonId))
        {
            parameter.ClassroomId = _activeTeachingContextService.ActiveClassroomId;
            parameter.SequenceId = _activeTeachingContextService.ActiveSequenceId;
            parameter.LessonId = _activeTeachingContextService.ActiveLessonId;
        }

        var navigated = _frame.Navigate(typeof(MaterialWizardPage), parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "material");
        }

        return navigated;
    }

    /// <summary>
    /// FirstNonEmpty gives the explicit id precedence and trims it. A blank or whitespace argument
    /// falls back to the active classroom, and if both are blank ClassroomId is null.
    /// </summary>
    public bool NavigateToNewSequence(string? classroomId = null)
    {
        return NavigateToSequenceEditor(new SequenceEditorNavigationParameter
        {
            ClassroomId = FirstNonEmpty(classroomId, _activeTeachingContextService.ActiveClassroomId)
        });
    }

    /// <summary>
    /// Unlike NavigateToNewSequence, no active-context defaults are added and the id is passed
    /// untrimmed.
    /// </summary>
    public bool NavigateToEditSequence(string sequenceId)
    {
        return NavigateToSequenceEditor(new SequenceEditorNavigationParameter
        {
            SequenceId = sequenceId
        });
    }

    public bool NavigateToSequenceEditor(SequenceEditorNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(SequenceEditorPage), parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "sequence");
        }

        return navigated;
    }

    /// <summary>
    /// Classroom and sequence each fall back to the active context independently, and initialDate
    /// passes through unchanged.
    /// </summary>
    public bool NavigateToNewLesson(string? classroomId = null, string? sequenceId = null, DateTime? initialDate = null)
    {
        return NavigateToLessonStudio(new LessonStudioNavigationParameter
        {
            ClassroomId = FirstNonEmpty(classroomId, _activeTeachingContextService.ActiveClassroomId),
            SequenceId = FirstNonEmpty(sequenceId, _activeTeachingContextService.ActiveSequenceId),
            InitialDate = initialDate
        });
    }

    public bool NavigateToEditLesson(string lessonId)
    {
        return NavigateToLessonStudio(new LessonStudioNavigationParameter
        {
            LessonId = lessonId
        });
    }

    public bool NavigateToLessonStudio(LessonStudioNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(LessonStudioPage), parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "lesson");
        }

        return navigated;
    }

    /// <summary>
    /// Each id falls back on its own. A caller that passes only sequenceId still receives the
    /// active classroom and lesson ids next to it.
    /// </summary>
    public bool NavigateToNewWorksheet(
        string? classroomId = null,
        string? sequenceId = null,
        string? lessonId = null,
        DateTime? initialDate = null,
        string? initialWorksheetType = null)
    {
        return NavigateToWorksheetStudio(new WorksheetStudioNavigationParameter
        {
            ClassroomId = FirstNonEmpty(classroomId, _activeTeachingContextService.ActiveClassroomId),
            SequenceId = FirstNonEmpty(sequenceId, _activeTeachingContextService.ActiveSequenceId),
            LessonId = FirstNonEmpty(lessonId, _activeTeachingContextService.ActiveLessonId),
            InitialDate = initialDate,
            InitialWorksheetType = initialWorksheetType
        });
    }

    public bool NavigateToEditWorksheet(string worksheetId)
    {
        return NavigateToWorksheetStudio(new WorksheetStudioNavigationParameter
        {
            WorksheetId = worksheetId
        });
    }

    public bool NavigateToWorksheetStudio(WorksheetStudioNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(WorksheetStudioPage), parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "worksheet");
        }

        return navigated;
    }

    /// <summary>
    /// Classroom, sequence, worksheet and lesson fall back to their active values, but materialId,
    /// the dates and the mode strings have no fallback.
    /// </summary>
    public bool NavigateToNewEvaluation(
        string? classroomId = null,
        string? sequenceId = null,
        string? worksheetId = null,
        string? lessonId = null,
        string? materialId = null,
        DateTime? initialDate = null,
        string? initialEvaluationType = null,
        string? initialEvaluationMode = null)
    {
        return NavigateToEvaluationStudio(new EvaluationStudioNavigationParameter
        {
            ClassroomId = FirstNonEmpty(classroomId, _activeTeachingContextService.ActiveClassroomId),
            SequenceId = FirstNonEmpty(sequenceId, _activeTeachingContextService.ActiveSequenceId),
            WorksheetId = FirstNonEmpty(worksheetId, _activeTeachingContextService.ActiveWorksheetId),
            LessonId = FirstNonEmpty(lessonId, _activeTeachingContextService.ActiveLessonId),
            MaterialId = materialId,
            InitialDate = initialDate,
            InitialEvaluationType = initialEvaluationType,
            InitialEvaluationMode = initialEvaluationMode
        });
    }

    /// <summary>
    /// Sets only the active classroom and sequence ids, untrimmed, together with the material id.
    /// No lesson or worksheet id is set, so the review is tied to the material alone.
    /// </summary>
    public bool NavigateToTeachingMaterialReviewForMaterial(string materialId)
    {
        return NavigateToEvaluationStudio(new EvaluationStudioNavigationParameter
        {
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            MaterialId = materialId,
            InitialEvaluationMode = "TeachingMaterialReview"
        });
    }

    /// <summary>
    /// Repeats the body of NavigateToEvaluationStudio so that Navigated reports "student-work"
    /// instead of "evaluation", even though the page type is the same.
    /// </summary>
    public bool NavigateToStudentWorkReview()
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(EvaluationStudioPage), new EvaluationStudioNavigationParameter
        {
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            InitialEvaluationMode = "StudentWorkReview"
        });
        if (navigated)
        {
            Navigated?.Invoke(this, "student-work");
        }

        return navigated;
    }

    /// <summary>
    /// A blank worksheet id starts a new review in which every context id, worksheet included,
    /// comes from the active context. Otherwise only the classroom and sequence come from it.
    /// </summary>
    public bool NavigateToTeachingMaterialReviewForWorksheet(string worksheetId)
    {
        return string.IsNullOrWhiteSpace(worksheetId)
            ? NavigateToNewEvaluation(initialEvaluationMode: "TeachingMaterialReview")
            : NavigateToEvaluationStudio(new EvaluationStudioNavigationParameter
            {
                ClassroomId = _activeTeachingContextService.ActiveClassroomId,
                SequenceId = _activeTeachingContextService.ActiveSequenceId,
                WorksheetId = worksheetId,
                InitialEvaluationMode = "TeachingMaterialReview"
            });
    }

    /// <summary>
    /// Follows the same rule as the worksheet variant, with the lesson id taking the worksheet id's
    /// role.
    /// </summary>
    public bool NavigateToTeachingMaterialReviewForLesson(string lessonId)
    {
        return string.IsNullOrWhiteSpace(lessonId)
            ? NavigateToNewEvaluation(initialEvaluationMode: "TeachingMaterialReview")
            : NavigateToEvaluationStudio(new EvaluationStudioNavigationParameter
            {
                ClassroomId = _activeTeachingContextService.ActiveClassroomId,
                SequenceId = _activeTeachingContextService.ActiveSequenceId,
                LessonId = lessonId,
                InitialEvaluationMode = "TeachingMaterialReview"
            });
    }

    /// <summary>
    /// contextItemId is not checked, so a blank value still opens the review with that value as the
    /// target.
    /// </summary>
    public bool NavigateToTeachingMaterialReviewForContextItem(string contextItemId)
    {
        return NavigateToEvaluationStudio(new EvaluationStudioNavigationParameter
        {
            ClassroomId = _activeTeachingContextService.ActiveClassroomId,
            SequenceId = _activeTeachingContextService.ActiveSequenceId,
            InitialEvaluationMode = "TeachingMaterialReview",
            InitialReviewTargetContextItemId = contextItemId
        });
    }

    public bool NavigateToEditEvaluation(string evaluationId)
    {
        return NavigateToEvaluationStudio(new EvaluationStudioNavigationParameter
        {
            EvaluationId = evaluationId
        });
    }

    public bool NavigateToEvaluationStudio(EvaluationStudioNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(EvaluationStudioPage), parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "evaluation");
        }

        return navigated;
    }

    /// <summary>
    /// The ??= fills ClassroomId only when it is null, not when it is empty or whitespace, which
    /// differs from the FirstNonEmpty rule. A CombineFeedback report type opens CombineFeedbackPage
    /// and any other opens NewReportPage; both raise "report".
    /// </summary>
    public bool NavigateToNewReport(NewReportNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        parameter.ClassroomId ??= _activeTeachingContextService.ActiveClassroomId;
        var pageType = parameter.ReportType == NorraVio.Models.ReportType.CombineFeedback
            ? typeof(CombineFeedbackPage)
            : typeof(NewReportPage);
        var navigated = _frame.Navigate(pageType, parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "report");
        }

        return navigated;
    }

    /// <summary>
    /// A blank id returns false before the frame is checked. Otherwise NavigateToNewReport also
    /// fills ClassroomId from the active context and picks the page from the ReportType of the new
    /// parameter object.
    /// </summary>
    public bool NavigateToEditReport(string reportProjectId)
    {
        if (string.IsNullOrWhiteSpace(reportProjectId))
        {
            return false;
        }

        return NavigateToNewReport(new NewReportNavigationParameter
        {
            ReportProjectId = reportProjectId
        });
    }

    /// <summary>
    /// Rejects a missing frame or a blank id. Unlike the edit path, no classroom id is added.
    /// </summary>
    public bool NavigateToReportReview(string reportProjectId)
    {
        if (_frame is null || string.IsNullOrWhiteSpace(reportProjectId))
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(ReportReviewPage), new ReportReviewNavigationParameter
        {
            ReportProjectId = reportProjectId
        });
        if (navigated)
        {
            Navigated?.Invoke(this, "report");
        }

        return navigated;
    }

    /// <summary>
    /// Sends an empty parameter with no active-context defaults.
    /// </summary>
    public bool NavigateToNewClassroom()
    {
        return NavigateToClassroomEditor(new ClassroomEditorNavigationParameter());
    }

    public bool NavigateToEditClassroom(string classroomId)
    {
        return NavigateToClassroomEditor(new ClassroomEditorNavigationParameter { ClassroomId = classroomId });
    }

    public bool NavigateToClassroomEditor(ClassroomEditorNavigationParameter parameter)
    {
        if (_frame is null)
        {
            return false;
        }

        var navigated = _frame.Navigate(typeof(ClassroomEditorPage), parameter);
        if (navigated)
        {
            Navigated?.Invoke(this, "classroom");
        }

        return navigated;
    }

    /// <summary>
    /// Argument order sets the precedence. The first value that is not null, empty or whitespace is
    /// returned trimmed: (" ", " c1 ") gives "c1" and (null, null) gives null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
