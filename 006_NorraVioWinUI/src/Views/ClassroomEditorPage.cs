/*
 * Code-behind for a classroom editing page. It connects buttons, flyouts and text boxes to a view
 * model taken from the app's service container, and to an AI execution boundary that runs a
 * request for a text box and applies the result to it. Inline AI actions resolve a control's Tag
 * string to one of two text boxes plus a field type, then build a request from view-model fields
 * and send it to the orchestrator through that boundary. Leaving the page cancels the boundary's
 * work. Save, delete, archive, subject-suggestion and context actions delegate to the view model
 * or other services, and delete and archive ask for confirmation first.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Views;

public sealed partial class ClassroomEditorPage : Page
{
    public ClassroomEditorViewModel ViewModel { get; }
    /// <summary>
    /// A single boundary is shared by every AI action on this page, so Cancel on navigation and
    /// TryUndo in the key handler act on the same instance that started the work.
    /// </summary>
    private readonly AiMicrointeractionExecutionBoundary _aiBoundary;

    public ClassroomEditorPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<ClassroomEditorViewModel>();
        _aiBoundary = new AiMicrointeractionExecutionBoundary(
            App.Services.GetRequiredService<IAppStatusMessageService>(),
            "Classrooms");
        // DataContext is assigned after ViewModel is resolved, so bindings evaluate against that
        // instance.
        DataContext = ViewModel;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing parameter, or one of another type, falls back to a default-constructed
        // parameter, so InitializeAsync always receives a non-null value.
        var parameter = e.Parameter as ClassroomEditorNavigationParameter ?? new ClassroomEditorNavigationParameter();
        await ViewModel.InitializeAsync(parameter);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancellation is signalled before base navigation handling, so the boundary is told to
        // stop work started from this page once the user leaves.
        _aiBoundary.Cancel();
        base.OnNavigatedFrom(e);
    }

    private async void AiAssist_Click(object sender, RoutedEventArgs e)
    {
        // The Button's Tag names the target field. A sender that is not a Button, or an unknown
        // tag, makes the click do nothing.
        if (sender is not Button { Tag: string target } || !TryResolveInlineTarget(target, out var textBox, out var fieldType))
            return;
        // A null transform asks for plain field assistance rather than a named transform.
        await RunInlineAsync(sender as Control, textBox, fieldType, null);
    }

    private void AiTransformFlyout_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string target }
            || !TryResolveInlineTarget(target, out var textBox, out var fieldType))
            return;
        // A new flyout is built on each click. Each item carries its transform in Tag and the
        // field name in CommandParameter, so AiTransform_Click can resolve the same text box
        // again.
        var flyout = new MenuFlyout();
        // DifferentiationNote maps to one semantic type value and every other field to the other.
        // The same mapping appears in RunArtifactTransformAsync, so both places must change
        // together.
        var semanticType = (AiArtifactSemanticType)(fieldType == AiAssistFieldType.DifferentiationNote ? 10 : 17);
        foreach (var transform in ArtifactSemanticCatalog.Get(semanticType).AllowedTransforms)
        {
            var item = new MenuFlyoutItem { Text = GetTransformLabel(transform), Tag = transform, CommandParameter = target };
            item.Click += AiTransform_Click;
            flyout.Items.Add(item);
        }
        flyout.ShowAt(sender as FrameworkElement);
    }

    private async void AiTransform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform, CommandParameter: string target }
            || !TryResolveInlineTarget(target, out var textBox, out var fieldType))
            return;
        await RunArtifactTransformAsync(sender as Control, textBox, fieldType, transform);
    }

    private async Task RunInlineAsync(Control? trigger, TextBox target, AiAssistFieldType fieldType, AiTextTransform? transform)
    {
        // The text is captured before the call, so the request uses the field as it was when
        // clicked even if it is edited while waiting.
        var original = target.Text;
        // The request carries a context string built from Name, Subject, GradeLevel and
        // SupportProfile. The section label is "Title" for the title field and "Differentiation"
        // for any other field.
        await _aiBoundary.ExecuteAndApplyAsync(trigger, target,
            token => App.Services.GetRequiredService<AiAssistOrchestrator>().FieldAssistAsync(new AiInlineAssistRequest(
                fieldType, original, ResolveInlineLanguage(ViewModel.InstructionLanguage, original), ViewModel.ClassroomId, null, null,
                ViewModel.Subject, ViewModel.GradeLevel,
                $"Classroom name: {ViewModel.Name}; subject: {ViewModel.Subject}; grade: {ViewModel.GradeLevel}; support profile: {ViewModel.SupportProfile}",
                transform, false, "ClassroomEditor", fieldType == AiAssistFieldType.Title ? "Title" : "Differentiation", "Classroom", BuildTeachingContext()), token));
    }

    private async Task RunArtifactTransformAsync(Control? trigger, TextBox target, AiAssistFieldType fieldType, AiTextTransform transform)
    {
        string? targetLanguage = null;
        // Translate first asks for a target language. If the chooser returns null, no request is
        // sent.
        if (transform == AiTextTransform.Translate)
        {
            targetLanguage = await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot);
            if (targetLanguage is null) return;
        }
        var artifactType = (AiArtifactSemanticType)(fieldType == AiAssistFieldType.DifferentiationNote ? 10 : 17);
        // Unlike RunInlineAsync, target.Text is read inside the lambda, so it reflects the box's
        // content when the boundary invokes it.
        var result = await _aiBoundary.ExecuteAndApplyAsync(
            trigger, target,
            token => App.Services.GetRequiredService<AiAssistOrchestrator>().ArtifactTransformAsync(
                new AiArtifactTransformRequest(artifactType, target.Text, transform,
                    ResolveInlineLanguage(ViewModel.InstructionLanguage, target.Text), targetLanguage,
                    ViewModel.ClassroomId, null, null, ViewModel.Subject, ViewModel.GradeLevel,
                    "ClassroomEditor", fieldType.ToString(), BuildTeachingContext()),
                token));
        // A successful result flagged not to replace the original text is shown in a read-only,
        // selectable dialog.
        if (result is { Success: true, ShouldReplaceOriginal: false })
        {
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Artifact evaluation", Content = new TextBlock { Text = result.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }, CloseButtonText = "Close" };
            await dialog.ShowAsync();
        }
    }

    /// <summary>
    /// SupportProfile is passed as the classroom description in the teaching context.
    /// </summary>
    private SparkleTeachingContext BuildTeachingContext() => new()
    {
        ClassroomName = ViewModel.Name, Subject = ViewModel.Subject, Grade = ViewModel.GradeLevel,
        ClassroomDescription = ViewModel.SupportProfile
    };
    private void InlineAssistUndo_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only TextBox senders are forwarded. The boundary decides whether this key event is an
        // undo of an applied AI result.
        if (sender is TextBox textBox) _aiBoundary.TryUndo(textBox, e);
    }

    /// <summary>
    /// Only "ClassroomName" and "SupportProfile" are recognised. For any other name, target is a
    /// null-forgiven placeholder and false is returned, so callers must check the result before
    /// using target.
    /// </summary>
    private bool TryResolveInlineTarget(string targetName, out TextBox target, out AiAssistFieldType fieldType)
    {
        if (targetName == "ClassroomName")
        {
            target = ClassroomNameBox;
            fieldType = AiAssistFieldType.Title;
            return true;
        }
        if (targetName == "SupportProfile")
        {
            target = SupportProfileBox;
            fieldType = AiAssistFieldType.DifferentiationNote;
            return true;
        }
        target = null!;
        fieldType = AiAssistFieldType.Title;
        return false;
    }

    /// <summary>
    /// Example: configured "French" returns "French". Configured empty or "Same as UI" with text
    /// "Größe" returns "German" because of 'ö' and 'ß'. With text "Hello", the result is "English"
    /// under an en-US UI culture and "German" under de-DE.
    /// </summary>
    private static string ResolveInlineLanguage(string configuredLanguage, string text)
    {
        if (!string.IsNullOrWhiteSpace(configuredLanguage)
            && !configuredLanguage.Contains("same as", StringComparison.OrdinalIgnoreCase))
            return configuredLanguage;
        if (text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß'))
            return "German";
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase)
            ? "German" : "English";
    }

    /// <summary>
    /// Supplies the flyout menu labels. Any transform not listed is shown as "Improve".
    /// </summary>
    private static string GetTransformLabel(AiTextTransform transform) => transform switch
    {
        AiTextTransform.Rephrase => "Rephrase",
        AiTextTransform.GrammarSpelling => "Grammar & Spelling",
        AiTextTransform.Simplify => "Simplify",
        AiTextTransform.Shorten => "Shorten",
        AiTextTransform.Expand => "Expand",
        AiTextTransform.MakeEasier => "Make easier",
        AiTextTransform.MakeHarder => "Make harder",
        AiTextTransform.Translate => "Translate into…",
        AiTextTransform.Evaluate => "Evaluate",
        AiTextTransform.Vary => "Vary",
        AiTextTransform.Differentiate => "Differentiate",
        AiTextTransform.AdaptToLearningLevel => "Adapt to learning level",
        _ => "Improve"
    };

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The boolean that SaveAsync returns is not used here; any outcome feedback comes from the
        // view model.
        await ViewModel.SaveAsync();
    }

    private async void SaveAndCreateSequence_Click(object sender, RoutedEventArgs e)
    {
        // The handler stops if the save reports failure. It navigates only when the classroom has
        // an id that equals the active classroom id (case-insensitive); otherwise the page stays
        // with no further action.
        if (!await ViewModel.SaveAsync()) return;
        var activeContext = App.Services.GetRequiredService<ActiveTeachingContextService>();
        if (!string.IsNullOrWhiteSpace(ViewModel.ClassroomId)
            && string.Equals(activeContext.ActiveClassroomId, ViewModel.ClassroomId, StringComparison.OrdinalIgnoreCase))
        {
            App.Services.GetRequiredService<ShellNavigationService>().NavigateToNewSequence(ViewModel.ClassroomId);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.Cancel();
    }

    private void Clone_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ClonePlaceholder();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // DefaultButton is Close, so pressing Enter dismisses the dialog instead of deleting.
        var dialog = new ContentDialog
        {
            Title = "Delete classroom?",
            Content = $"Delete \"{ViewModel.Name}\" from the database?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Only the Primary result deletes. Closing or dismissing the dialog leaves the classroom
        // intact.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.DeleteAsync();
        }
    }

    private async void ArchiveSchoolYear_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Archive this school year?",
            Content = new TextBlock
            {
                Text = "NorraVio will create and validate a permanent Main DB archive "
                    + "before this classroom is archived. Student Vault data is not included. "
                    + "If you want to back up student data, create a separate protected Student Vault export.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Archive School Year",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Any result other than Primary, including dismissal, abandons the archive before the view
        // model is called.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        var result = await ViewModel.ArchiveSchoolYearAsync();
        // Only failure is reported here, using the result's SafeMessage. A successful archive
        // shows no dialog from this handler.
        if (!result.Success)
        {
            await new ContentDialog
            {
                Title = "School year was not archived",
                Content = new TextBlock { Text = result.SafeMessage, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "Close",
                XamlRoot = XamlRoot
            }.ShowAsync();
        }
    }

    private void ContextSlotPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // The action is the button's displayed Content text. A sender that is not a Button, or
        // null content, gives an empty string, which falls to the default branch.
        var action = (sender as Button)?.Content?.ToString() ?? "";
        ApplyContextAction("classroom", action);
    }

    private void ApplyContextAction(string pageTag, string action)
    {
        var contextState = App.Services.GetRequiredService<ContextManagerViewModel>();
        // The active page is set before the action runs, so the context manager applies it to the
        // "classroom" area.
        contextState.SetActivePage(pageTag);

        switch (action)
        {
            case "New":
                contextState.AddPlaceholderItem();
                ViewModel.StatusText = "New classroom context item created.";
                break;
            case "Open":
                contextState.IsOpen = true;
                ViewModel.StatusText = "Classroom context opened.";
                break;
            case "Generate":
                contextState.AddPlaceholderItem();
                ViewModel.StatusText = "Generated a classroom context placeholder for review.";
                break;
            case "Eject":
                contextState.EjectSelectedItem();
                ViewModel.StatusText = "Selected context item ejected from the current area.";
                break;
            // Any unrecognised label, including the empty string, behaves the same as "Open".
            default:
                contextState.IsOpen = true;
                ViewModel.StatusText = "Classroom context opened.";
                break;
        }
    }

    private void ManageStudents_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.OpenStudentManagement();
    }

    private void SubjectBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Suggestions refresh only on user typing. Programmatic changes, such as setting Text in
        // SuggestionChosen, do not reopen the list.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            ViewModel.UpdateSubjectSuggestions(sender.Text);
            // The list opens only when at least one suggestion matches, and closes otherwise.
            sender.IsSuggestionListOpen = ViewModel.SubjectSuggestions.Count > 0;
        }
    }

    private void SubjectBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is string subject)
        {
            ViewModel.SelectSubject(subject);
            // The view model is updated and the box's text is set to the chosen string. That text
            // change is programmatic, so TextChanged does not rebuild the suggestions.
            sender.Text = subject;
        }
    }

    private void SubjectBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // The submitted query text is taken as the subject, whether it was typed freely or came
        // from a suggestion.
        ViewModel.SelectSubject(args.QueryText);
    }
}
