/*
 * Code-behind for a material-creation wizard page: it resolves its view model and services from
 * the application's service provider, validates the route and capability passed at navigation, and
 * then loads context, saved material or a session draft once the page is loaded. Most button
 * handlers delegate directly to the view model. The AI handlers route work through one execution
 * boundary, which applies results to a target text box and can cancel or undo them. A preflight
 * hook installed on the view model during navigation can stop generation when a needed source has
 * no readable text. Dropped context items and files are added to the Sources rubric.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Provenance;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;
using global::Windows.ApplicationModel.DataTransfer;
using global::Windows.Storage;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Navigation;

namespace NorraVio.WinUI.Views
{
    public sealed partial class MaterialWizardPage : Page
    {
        /// <summary>
        /// Custom drag-data format that marks a drag as carrying a context item id rather than
        /// files; HasContextItemId and ContextDropTarget_Drop both read it.
        /// </summary>
        private const string ContextItemIdDragFormat = "NorraVio.ContextItemId";
        /// <summary>
        /// Shared by every AI assist on this page, so cancelling it in OnNavigatedFrom stops all
        /// pending AI work at once.
        /// </summary>
        private readonly AiMicrointeractionExecutionBoundary _aiBoundary;
        /// <summary>
        /// True between OnNavigatedTo and OnNavigatedFrom. The generation preflight checks it after
        /// its dialog closes, so a page left mid-dialog does not start generation.
        /// </summary>
        private bool _isActive;

        public MaterialViewModel ViewModel { get; }

        private ContextManagerViewModel ContextManager { get; }

        private FileIntakeService FileIntakeService { get; }

        private IMaterialCapabilityRegistry CapabilityRegistry { get; }

        private ShellNavigationService NavigationService { get; }

        /// <summary>
        /// Starts as an empty parameter so MaterialWizardPage_Loaded can read it even if navigation
        /// supplied nothing usable.
        /// </summary>
        private MaterialWizardNavigationParameter _navigationParameter = new();
        /// <summary>
        /// Tracks editors that already have the selection toolbar attached; HashSet.Add returning
        /// false stops a second attach when Loaded fires again for the same editor.
        /// </summary>
        private readonly HashSet<TextBox> _selectionEditors = [];

        public MaterialWizardPage()
        {
            InitializeComponent();
            ViewModel = App.Services.GetRequiredService<MaterialViewModel>();
            ContextManager = App.Services.GetRequiredService<ContextManagerViewModel>();
            FileIntakeService = App.Services.GetRequiredService<FileIntakeService>();
            CapabilityRegistry = App.Services.GetRequiredService<IMaterialCapabilityRegistry>();
            NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
            // Status messages raised by the boundary are tagged with the "Materials" source area.
            _aiBoundary = new(App.Services.GetRequiredService<IAppStatusMessageService>(), "Materials");
            DataContext = ViewModel;
            // The debug-preview flag is filled in asynchronously after load, so it is false until
            // the entitlement check completes.
            Loaded += async (_, _) => ViewModel.DeveloperDebugAuthorized =
                await AiDebugPreviewAccess.IsAuthorizedAsync(App.Services.GetRequiredService<IEffectiveEntitlementService>());
            // This handler reads _navigationParameter, which OnNavigatedTo has already stored by
            // the time a navigated page raises Loaded.
            Loaded += MaterialWizardPage_Loaded;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _isActive = true;
            // The view model calls this delegate before generating; OnNavigatedFrom clears it, so
            // the page is only consulted while it is shown.
            ViewModel.GenerationPreflightAsync = RunGenerationPreflightAsync;
            // Accepts a full parameter object or a bare wizard id string; anything else, including
            // null, becomes an empty parameter with no ids set.
            _navigationParameter = e.Parameter switch
            {
                MaterialWizardNavigationParameter parameter => parameter,
                string wizardId => new MaterialWizardNavigationParameter { WizardId = wizardId },
                _ => new MaterialWizardNavigationParameter(),
            };
            // The id is taken from RouteId first, then LiveWizardId, then WizardId. For example,
            // navigating with the string "quiz" leaves the first two null, so "quiz" is resolved.
            var requestedId = _navigationParameter.RouteId?.Value ?? _navigationParameter.LiveWizardId ?? _navigationParameter.WizardId;
            // Both the id syntax and the registry lookup must succeed; failing either ends
            // navigation handling without initializing the wizard.
            if (!MaterialRouteId.TryCreate(requestedId, out var routeId) ||
                !CapabilityRegistry.TryResolveRoute(routeId, out var definition))
            {
                LogUnknownMaterialCapability(requestedId, "MaterialWizardPage.Route");
                ViewModel.MarkUnknownMaterialCapability(requestedId);
                // Returning here skips ApplyNavigationParameter and InitializeWizard, but
                // _navigationParameter stays stored and is still used by the Loaded handler.
                return;
            }

            // An explicit capability id is optional; when present it is only validated, and the
            // wizard is still built from the route's definition.
            if (_navigationParameter.CapabilityId.HasValue &&
                !CapabilityRegistry.TryResolve(_navigationParameter.CapabilityId.Value, out _))
            {
                LogUnknownMaterialCapability(_navigationParameter.CapabilityId.Value.Value, "MaterialWizardPage.Capability");
                ViewModel.MarkUnknownMaterialCapability(_navigationParameter.CapabilityId.Value.Value);
                return;
            }

            // The parameter is applied before the wizard is initialized from the resolved
            // definition.
            ViewModel.ApplyNavigationParameter(_navigationParameter);
            ViewModel.InitializeWizard(definition);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Cancelling pending AI work and clearing _isActive come first, so continuations
            // finishing after this point see the page as inactive.
            _aiBoundary.Cancel();
            _isActive = false;
            ViewModel.RequestStopGeneration();
            ViewModel.GenerationPreflightAsync = null;
            // Called after generation is stopped and the preflight hook removed, so the preserved
            // draft reflects the final editor state.
            ViewModel.PreserveDraftIfUnsaved();
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// A formatted output view exposes its underlying source editor; forwarding it gives the
        /// markdown view the same selection toolbar as a plain editor.
        /// </summary>
        private void OutputFormattedEditor_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is MarkdownTextBlock markdown)
            {
                OutputSourceEditor_Loaded(markdown.SourceEditor, e);
            }
        }

        private void OutputSourceEditor_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox editor && _selectionEditors.Add(editor))
            {
                SelectionAssistToolbar.Attach(editor, transform => RunOutputSelectionAssistAsync(editor, transform));
            }
        }

        /// <summary>
        /// Runs an AI transform on the selected text of an output editor and writes the result back
        /// over that selection range.
        /// </summary>
        private async Task RunOutputSelectionAssistAsync(TextBox editor, AiTextTransform transform)
        {
            // Selection text and offsets are captured before any await, because the language
            // chooser dialog can take focus and change the editor's selection.
            var selected = editor.SelectedText;
            if (string.IsNullOrWhiteSpace(selected)) return;
            var start = editor.SelectionStart;
            var length = editor.SelectionLength;
            var language = ResolveInlineLanguage(selected);
            // Only Translate asks for a target language; closing the chooser without a choice
            // yields null and abandons the request.
            var targetLanguage = transform == AiTextTransform.Translate
                ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
            if (transform == AiTextTransform.Translate && targetLanguage is null) return;
            // The editor is passed as both the triggering control and the target, and start and
            // length limit the replacement to the captured selection.
            await _aiBoundary.ExecuteAndApplyAsync(
                editor,
                editor,
                async token => await App.Services.GetRequiredService<AiAssistOrchestrator>()
                    .SelectionAssistAsync(new AiSelectionAssistRequest(
                        selected,
                        transform,
                        language,
                        targetLanguage,
                        Surface: "MaterialWizard",
                        FieldId: "OutputSelection"), token),
                start,
                length);
        }

        /// <summary>
        /// The clicked button's Tag names the field to assist; tags that TryResolveInlineTarget
        /// does not know are ignored and nothing runs.
        /// </summary>
        private async void AiAssist_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string targetName } &&
                TryResolveInlineTarget(targetName, out var target, out var fieldType))
            {
                // A null transform asks for general field assistance rather than one named
                // transform.
                await RunInlineAsync(sender as Control, target, fieldType, null);
            }
        }

        /// <summary>
        /// Builds a per-part transform menu next to the clicked button; only the transforms the
        /// part's artifact type allows are offered.
        /// </summary>
        private void AiMaterialTransformFlyout_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not AiTransformButton transformButton)
            {
                return;
            }

            // The target editor is found by layout: a TextBox in the button's parent Grid, then a
            // TextBox in that Grid's parent StackPanel, then the source editor of the first
            // MarkdownTextBlock in that StackPanel.
            var target = (transformButton.Parent as Grid)?.Children.OfType<TextBox>().FirstOrDefault()
                ?? (((transformButton.Parent as Grid)?.Parent) as StackPanel)?.Children.OfType<TextBox>().FirstOrDefault()
                ?? ((((transformButton.Parent as Grid)?.Parent) as StackPanel)?.Children.OfType<MarkdownTextBlock>()
                    .FirstOrDefault()?.SourceEditor);
            // Transforms need existing text, so an empty or whitespace-only editor only gets a
            // status hint.
            if (target is null || string.IsNullOrWhiteSpace(target.Text))
            {
                ViewModel.StatusText = "Enter or generate content before applying an AI transformation.";
                return;
            }

            // The part comes from Tag first and then DataContext; when both are absent, a null
            // part kind is passed to the catalog.
            var part = transformButton.Tag as MaterialPart ?? transformButton.DataContext as MaterialPart;
            var artifactType = ArtifactSemanticCatalog.FromMaterialPartKind(part?.PartKind);
            var flyout = new MenuFlyout();
            foreach (var transform in ArtifactSemanticCatalog.Get(artifactType).AllowedTransforms)
            {
                var item = new MenuFlyoutItem { Text = GetTransformLabel(transform), Tag = transform };
                // Each menu item carries the editor, part and artifact type in its
                // CommandParameter, so the click handler needs no second lookup.
                item.CommandParameter = new MaterialPartTransformTarget(target, part, artifactType);
                item.Click += AiMaterialTransform_Click;
                flyout.Items.Add(item);
            }
            flyout.ShowAt(transformButton);
        }


        /// <summary>
        /// Runs one per-part transform chosen from the flyout, with classroom, sequence, lesson,
        /// subject and grade context from the view model.
        /// </summary>
        private async void AiMaterialTransform_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform, CommandParameter: MaterialPartTransformTarget command })
            {
                return;
            }

            var targetLanguage = transform == AiTextTransform.Translate
                ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
            if (transform == AiTextTransform.Translate && targetLanguage is null) return;
            var result = await _aiBoundary.ExecuteAndApplyAsync(
                sender as MenuFlyoutItem,
                command.Target,
                async cancellationToken =>
                {
                    var orchestrator = App.Services.GetRequiredService<AiAssistOrchestrator>();
                    return await orchestrator.ArtifactTransformAsync(new AiArtifactTransformRequest(
                        command.ArtifactType,
                        command.Target.Text,
                        transform,
                        ResolveInlineLanguage(command.Target.Text),
                        targetLanguage,
                        ViewModel.SelectedClassroomId,
                        ViewModel.SelectedSequenceId,
                        ViewModel.SelectedLessonId,
                        ViewModel.EffectiveSubject,
                        ViewModel.InheritedGradeLevel,
                        "MaterialsStudio",
                        command.Part?.Id ?? command.Part?.Title ?? "GeneratedPart",
                        ViewModel.BuildSparkleTeachingContext()), cancellationToken);
                });
            // Some results, such as evaluations, are not meant to replace the text; a successful
            // result of that kind is shown in a dialog and the editor keeps its content.
            if (result?.Success is true && !result.ShouldReplaceOriginal)
            {
                await ShowArtifactEvaluationAsync(result.Text);
            }
        }

        /// <summary>
        /// Shows evaluation text in a scrollable, selectable dialog capped at 480 pixels high, so
        /// long output does not grow the dialog past the window.
        /// </summary>
        private async Task ShowArtifactEvaluationAsync(string evaluation)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Artifact evaluation",
                Content = new ScrollViewer
                {
                    MaxHeight = 480,
                    Content = new TextBlock { Text = evaluation, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                },
                CloseButtonText = "Close",
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Offers transforms that work on the whole generated package rather than on one part, and
        /// requires a generated draft first.
        /// </summary>
        private void AiStructuredMaterialTransformFlyout_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement anchor || string.IsNullOrWhiteSpace(ViewModel.GeneratedDraft))
            {
                ViewModel.StatusText = "Generate and save material before transforming the complete package.";
                return;
            }

            var flyout = new MenuFlyout();
            // A fixed set of five whole-material transforms is used here instead of the
            // per-artifact catalog list.
            foreach (var transform in new[]
            {
                AiTextTransform.MakeEasier,
                AiTextTransform.MakeHarder,
                AiTextTransform.Shorten,
                AiTextTransform.Translate,
                AiTextTransform.Vary,
            })
            {
                var item = new MenuFlyoutItem { Text = GetTransformLabel(transform), Tag = transform };
                // These items carry no CommandParameter because the transform applies to the view
                // model's whole material.
                item.Click += AiStructuredMaterialTransform_Click;
                flyout.Items.Add(item);
            }
            flyout.ShowAt(anchor);
        }

        /// <summary>
        /// Turns a whole-material transform into a material variation request, which requires saved
        /// material.
        /// </summary>
        private async void AiStructuredMaterialTransform_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuFlyoutItem { Tag: AiTextTransform transform })
            {
                return;
            }

            // The saved-material check runs before the language chooser, so unsaved material never
            // opens that dialog.
            if (!ViewModel.CanVaryMaterial)
            {
                ViewModel.StatusText = "Save the material before transforming the complete package.";
                return;
            }
            var targetLanguage = transform == AiTextTransform.Translate
                ? await AiTargetLanguageChoiceService.ChooseAsync(XamlRoot) : null;
            if (transform == AiTextTransform.Translate && targetLanguage is null) return;
            var request = new MaterialVariationRequest
            {
                VariationKind = transform switch
                {
                    AiTextTransform.MakeEasier => "Easier",
                    AiTextTransform.MakeHarder => "MoreChallenging",
                    AiTextTransform.Shorten => "Shorter",
                    AiTextTransform.Vary => "SameLevelAlternative",
                    _ => "Custom",
                },
                Instructions = transform == AiTextTransform.Translate
                    ? "Translate the complete structured material into " + targetLanguage + ". Preserve every part boundary, solution consistency and educational terminology."
                    : "Apply the complete-material transformation '" + GetTransformLabel(transform) + "' while preserving all typed material parts and their relationships."
            };
            // On failure only an error message is shown; the message tells the user the original
            // material was kept.
            try
            {
                await ViewModel.CreateVariationAsync(request);
            }
            catch (Exception)
            {
                App.Services.GetRequiredService<IAppStatusMessageService>()
                    .ShowError("The complete material could not be transformed. The original was preserved.", "structured-artifact-transform", sourceArea: "Materials");
            }
        }

        /// <summary>
        /// Shared by the per-field AI assist buttons. It sends the field's current text plus wizard
        /// context and applies the answer to the same field.
        /// </summary>
        private async Task RunInlineAsync(
            Control trigger,
            TextBox target,
            AiAssistFieldType fieldType,
            AiTextTransform? transform)
        {
            // The text is read once before the async call, so the request and its language
            // detection use the value at click time even if the field is edited meanwhile.
            var original = target.Text;
            await _aiBoundary.ExecuteAndApplyAsync(
                trigger,
                target,
                async cancellationToken =>
                {
                    var orchestrator = App.Services.GetRequiredService<AiAssistOrchestrator>();
                    return await orchestrator.FieldAssistAsync(new AiInlineAssistRequest(
                        fieldType,
                        original,
                        ResolveInlineLanguage(original),
                        ViewModel.SelectedClassroomId,
                        ViewModel.SelectedSequenceId,
                        ViewModel.SelectedLessonId,
                        ViewModel.EffectiveSubject,
                        ViewModel.InheritedGradeLevel,
                        $"Material type: {ViewModel.WizardTitle}; topic: {ViewModel.Topic}; learning objective: {ViewModel.LearningObjective}; items tested: {ViewModel.ItemsText}; current instructions: {ViewModel.IdeasText}; material ideas: {ViewModel.MaterialIdeasText}",
                        transform,
                        Surface: "MaterialsStudio",
                        FieldId: GetMaterialFieldId(fieldType),
                        ArtifactType: ViewModel.WizardTitle,
                        TeachingContext: ViewModel.BuildSparkleTeachingContext()), cancellationToken);
                });
        }

        /// <summary>
        /// Forwards key presses to the boundary, which decides whether the key is an undo for a
        /// previously applied AI result.
        /// </summary>
        private void InlineAssistUndo_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (sender is TextBox target)
            {
                _aiBoundary.TryUndo(target, e);
            }
        }

        /// <summary>
        /// Maps a button Tag to its editor and field kind. An unknown name returns false with a
        /// null target and a Title placeholder kind.
        /// </summary>
        private bool TryResolveInlineTarget(string targetName, out TextBox target, out AiAssistFieldType fieldType)
        {
            switch (targetName)
            {
                case "MaterialTopic":
                    target = MaterialTopicBox;
                    fieldType = AiAssistFieldType.Title;
                    return true;
                case "MaterialItemsTested":
                    target = MaterialItemsTestedBox;
                    fieldType = AiAssistFieldType.AssessmentCriterion;
                    return true;
                case "MaterialIdeas":
                    target = MaterialIdeasBox;
                    // The ideas field changes meaning with the wizard. An id equal to
                    // "image-prompt" gives ImagePrompt, any other id containing "prompt" (for
                    // example "essay-prompt") gives GenerationPrompt, and the rest give
                    // GenerationBrief.
                    fieldType = ViewModel.WizardId.Equals("image-prompt", StringComparison.OrdinalIgnoreCase)
                        ? AiAssistFieldType.ImagePrompt
                        : ViewModel.WizardId.Contains("prompt", StringComparison.OrdinalIgnoreCase)
                            ? AiAssistFieldType.GenerationPrompt
                            : AiAssistFieldType.GenerationBrief;
                    return true;
                case "MaterialContentIdeas":
                    target = MaterialContentIdeasBox;
                    fieldType = AiAssistFieldType.MaterialIdeas;
                    return true;
                default:
                    target = null;
                    fieldType = AiAssistFieldType.Title;
                    return false;
            }
        }

        /// <summary>
        /// Produces the field id sent with inline assist requests; field kinds not listed fall back
        /// to "GeneratedContent".
        /// </summary>
        private static string GetMaterialFieldId(AiAssistFieldType fieldType)
        {
            return fieldType switch
            {
                AiAssistFieldType.Title => "Title",
                AiAssistFieldType.AssessmentCriterion => "ItemsTested",
                AiAssistFieldType.GenerationBrief => "Instructions",
                AiAssistFieldType.GenerationPrompt => "GenerationPrompt",
                AiAssistFieldType.ImagePrompt => "ImagePrompt",
                AiAssistFieldType.MaterialIdeas => "Ideas",
                _ => "GeneratedContent",
            };
        }

        /// <summary>
        /// Chooses the language for AI requests in three steps: an explicit override, then German
        /// letters in the text, then the UI culture.
        /// </summary>
        private string ResolveInlineLanguage(string text)
        {
            var configured = ViewModel.StudentInstructionLanguageOverride;
            // An override containing "inherit" or "classroom" (case-insensitive), such as "Inherit
            // from classroom", is a placeholder and is skipped; a value such as "French" is
            // returned as is.
            if (!string.IsNullOrWhiteSpace(configured) &&
                !configured.Contains("inherit", StringComparison.OrdinalIgnoreCase) &&
                !configured.Contains("classroom", StringComparison.OrdinalIgnoreCase))
            {
                return configured;
            }

            // The check is for the lowercase characters ä, ö, ü or ß; for example "Größe" returns
            // German even under an English UI.
            if (text.Contains('ä') || text.Contains('ö') || text.Contains('ü') || text.Contains('ß'))
            {
                return "German";
            }

            // With no override and none of those letters, a UI culture whose two-letter name is
            // "de" gives German and any other culture gives English.
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase)
                ? "German"
                : "English";
        }
        /// <summary>
        /// Menu labels for transforms; transforms not listed are labelled "Improve".
        /// </summary>
        private static string GetTransformLabel(AiTextTransform transform)
        {
            return transform switch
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
                AiTextTransform.Vary => "Make more challenging / vary",
                AiTextTransform.Differentiate => "Adapt to classroom/context",
                AiTextTransform.AdaptToLearningLevel => "Adapt language / learning level",
                _ => "Improve",
            };
        }

        /// <summary>
        /// Writes to the debug output only, and Debug calls are compiled out of release builds, so
        /// unknown ids leave no trace there.
        /// </summary>
        private static void LogUnknownMaterialCapability(string requestedId, string source)
        {
            Debug.WriteLine($"{source}: unknown-material-capability:{requestedId}");
        }

        /// <summary>
        /// Loads context before anything else, then either a saved material or a new session.
        /// </summary>
        private async void MaterialWizardPage_Loaded(object sender, RoutedEventArgs e)
        {
            await ViewModel.LoadContextAsync(_navigationParameter);
            if (!string.IsNullOrWhiteSpace(_navigationParameter.MaterialId))
            {
                // The material opens editable only when OpenForEdit is set and OpenAsCopy is not;
                // opening as a copy loads it read-as-source.
                await ViewModel.LoadSavedMaterialAsync(_navigationParameter.MaterialId, _navigationParameter.OpenForEdit && !_navigationParameter.OpenAsCopy);
                // With a saved material, a session draft is restored only when the navigation
                // names a recovery draft, so a plain open does not pick up stale draft text.
                if (!string.IsNullOrWhiteSpace(_navigationParameter.RecoveryDraftId))
                {
                    ViewModel.RestoreSessionDraftIfAvailable();
                }
            }
            else
            {
                // Without a saved material the wizard is loaded fresh and any available session
                // draft is restored on top.
                await ViewModel.LoadAsync();
                ViewModel.RestoreSessionDraftIfAvailable();
            }
        }

        private async void CreateDraft_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.CreateDraftAsync();
        }

        private void StopGeneration_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.RequestStopGeneration();
        }

        /// <summary>
        /// Installed as the view model's preflight hook. It returns false to block generation and
        /// true to let it go on.
        /// </summary>
        private async Task<bool> RunGenerationPreflightAsync()
        {
            var result = await RunMetadataOnlySourcePreflightAsync();
            // _isActive is read after the await because the user may have navigated away while the
            // source dialog was open.
            if (!_isActive || result == MetadataOnlySourcePreflightResult.Cancel)
            {
                return false;
            }

            // Set on every successful run, so a plain Proceed resets any earlier "generate without
            // source text" confirmation to false.
            ViewModel.GenerateWithoutSourceTextConfirmed = result == MetadataOnlySourcePreflightResult.GenerateWithoutSourceText;
            return true;
        }

        private async void SaveMaterial_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveAsync();
        }

        private async void SaveAsCopy_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveAsCopyAsync();
        }

        private async void SaveAndReturn_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveAndReturnAsync();
        }

        private void UseContextObjective_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.UseSelectedContextLearningObjective();
        }

        /// <summary>
        /// Copies the generated draft and attaches AI provenance only when the last debug snapshot
        /// names a model and was not cancelled.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ViewModel.GeneratedDraft))
            {
                ViewModel.StatusText = "No draft to copy.";
                return;
            }

            try
            {
                var snapshot = ViewModel.LastAiDebugSnapshot;
                // A missing, cancelled or model-less snapshot gives null provenance, and the text
                // is then copied without it.
                AiContentProvenance? copyProvenance = snapshot is null || snapshot.IsCanceled || string.IsNullOrWhiteSpace(snapshot.ModelName)
                    ? null
                    : new AiContentProvenanceService().CreateProvenance(
                        AiContentOrigin.AiGenerated,
                        "MaterialDraft",
                        snapshot.ModelName,
                        snapshot.TaskKind.ToString());
                App.Services.GetRequiredService<ClipboardExportService>().CopyText(
                    ViewModel.GeneratedDraft,
                    copyProvenance,
                    out _);
                ViewModel.StatusText = "Draft copied.";
                App.Services
                    .GetRequiredService<IAppStatusMessageService>()
                    .ShowSuccess("Draft copied.", sourceArea: "Materials");
            }
            catch (Exception ex)
            {
                // The exception message goes to the inline status, while the toast shows a generic
                // message.
                ViewModel.StatusText = $"Could not copy draft: {ex.Message}";
                App.Services
                    .GetRequiredService<IAppStatusMessageService>()
                    .ShowError("Could not copy draft.", sourceArea: "Materials");
            }
        }

        private void CopyPrompt_Click(object sender, RoutedEventArgs e)
        {
            CopyTextToClipboard(
                ViewModel.AiPromptPreviewText,
                "Prompt copied to clipboard.",
                "No prompt preview to copy.");
        }

        private void CopyDebugSummary_Click(object sender, RoutedEventArgs e)
        {
            CopyTextToClipboard(
                ViewModel.AiDebugSummaryText,
                "Debug summary copied to clipboard.",
                "No debug summary to copy.");
        }

        private async void CopyStudentVersion_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.CopyStudentVersionToClipboardAsync();
        }

        private async void CopyTeacherVersion_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.CopyTeacherVersionToClipboardAsync();
        }

        private async void ExportStudentDocx_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ExportStudentVersionDocxAsync();
        }

        private async void ExportTeacherDocx_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ExportTeacherVersionDocxAsync();
        }

        private async void PreviewPackage_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.PreviewPackageAsync();
        }

        private async void PrintStudentVersion_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.PrintStudentVersionAsync();
        }

        private async void PrintTeacherVersion_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.PrintTeacherVersionAsync();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ClearDraft(true);
        }

        private void NewClear_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ResetWizardSession(true);
        }

        /// <summary>
        /// A variation needs a saved material; only the dialog's primary button goes on to create
        /// it.
        /// </summary>
        private async void Vary_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.CanVaryMaterial)
            {
                ViewModel.StatusText = "Save the material before creating a variation.";
                return;
            }

            var dialog = new MaterialVariationDialog();
            dialog.XamlRoot = XamlRoot;

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            await ViewModel.CreateVariationAsync(dialog.Request);
        }

        /// <summary>
        /// Review opens only for stored, unmodified material, because the review page is reached by
        /// material id and would not see unsaved edits.
        /// </summary>
        private void EvaluateReview_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.IsDraftDirty || string.IsNullOrWhiteSpace(ViewModel.CurrentMaterialId))
            {
                ViewModel.StatusText = "Save the material before review.";
                return;
            }

            NavigationService.NavigateToTeachingMaterialReviewForMaterial(ViewModel.CurrentMaterialId);
        }

        private void CloneTo_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CloneToPlaceholder();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the material overview; the false argument is passed through to the
            // navigation service unchanged.
            NavigationService.NavigateTo("material", false);
        }

        /// <summary>
        /// Accepts context item drags as Move and file drags as Copy, and rejects everything else.
        /// Handled is set in every branch so the event stops here.
        /// </summary>
        private void ContextDropTarget_DragOver(object sender, DragEventArgs e)
        {
            if (HasContextItemId(e.DataView))
            {
                e.AcceptedOperation = DataPackageOperation.Move;
                ViewModel.StatusText = "Drop here to use this item as Material > Sources context.";
                e.Handled = true;
                return;
            }

            if (HasStorageItems(e.DataView))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
                ViewModel.StatusText = "Drop files here to add them to Material > Sources.";
                e.Handled = true;
                return;
            }

            e.AcceptedOperation = DataPackageOperation.None;
            e.Handled = true;
        }

        /// <summary>
        /// Puts a dropped context item or dropped files into the Material Sources rubric.
        /// </summary>
        private async void ContextDropTarget_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // The Sources target is resolved once before branching, so moved items and new file
            // items go to the same place.
            var target = ContextManager.GetAddTargetForRubric("Sources");

            if (HasContextItemId(e.DataView))
            {
                // The item id is read in the custom format; a non-string or blank value leaves the
                // context unchanged.
                var value = await e.DataView.GetDataAsync(ContextItemIdDragFormat);
                if (value is not string itemId || string.IsNullOrWhiteSpace(itemId))
                {
                    ViewModel.StatusText = "This context item could not be moved.";
                    return;
                }

                ContextManager.MoveItemToTarget(itemId, target);
                ViewModel.StatusText = "Context item moved to Material > Sources.";
                return;
            }

            if (!HasStorageItems(e.DataView))
            {
                ViewModel.StatusText = "This drop type is not supported yet.";
                return;
            }

            // A failed read or a drop of folders only yields an empty list and is reported as
            // unsupported.
            var filePaths = await GetDroppedFilePathsAsync(e);
            if (filePaths.Count == 0)
            {
                ViewModel.StatusText = "This drop type is not supported yet.";
                return;
            }

            var newItems = filePaths
                .Select(filePath => FileIntakeService.CreateContextItemFromFile(filePath, target))
                .ToList();

            ContextManager.AddContextItemsToTarget(newItems, target);
            // The message uses the count of created items; for example three files give "3 files
            // added to Material > Sources."
            ViewModel.StatusText = newItems.Count == 1
                ? "File added to Material > Sources."
                : $"{newItems.Count} files added to Material > Sources.";
        }

        /// <summary>
        /// Only typed input refreshes suggestions; setting sender.Text in SuggestionChosen raises
        /// TextChanged with a programmatic reason and is ignored here.
        /// </summary>
        private void SubjectBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            ViewModel.UpdateSubjectSuggestions(sender.Text);
            // The list opens only when at least one suggestion matches.
            sender.IsSuggestionListOpen = ViewModel.SubjectSuggestions.Count > 0;
        }

        private void SubjectBox_SuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            if (args.SelectedItem is string value)
            {
                ViewModel.SelectSubject(value);
                sender.Text = value;
            }
        }

        private void SubjectBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // The submitted text is used as the subject even when it matches no suggestion.
            ViewModel.SelectSubject(args.QueryText);
        }

        /// <summary>
        /// Checks Contains first and then a case-insensitive scan of the available formats, so a
        /// format reported in different casing still counts as a context item drag.
        /// </summary>
        private static bool HasContextItemId(DataPackageView dataView)
        {
            return dataView.Contains(ContextItemIdDragFormat) ||
                dataView.AvailableFormats.Any(format => string.Equals(format, ContextItemIdDragFormat, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Everything a per-part flyout item needs to run its transform; Part is null when the
        /// button had no part as Tag or DataContext.
        /// </summary>
        private sealed record MaterialPartTransformTarget(TextBox Target, MaterialPart? Part, AiArtifactSemanticType ArtifactType);

        /// <summary>
        /// Outcome of the source preflight: go ahead normally, go ahead knowing only metadata is
        /// available, or stop generation.
        /// </summary>
        private enum MetadataOnlySourcePreflightResult
        {
            Proceed,
            GenerateWithoutSourceText,
            Cancel,
        }

        /// <summary>
        /// Asks the user what to do when the request seems to depend on a source that has no
        /// prompt-readable text yet.
        /// </summary>
        private async Task<MetadataOnlySourcePreflightResult> RunMetadataOnlySourcePreflightAsync()
        {
            // Requests that do not look source-based skip the check and the context list entirely.
            if (!RequestImpliesSourceBasedGeneration())
            {
                return MetadataOnlySourcePreflightResult.Proceed;
            }

            var items = ContextManager.GetVisibleContextItems();
            // OrderByDescending on a bool puts likely primary sources first, so the first
            // unavailable source that FindUnavailableRequiredSource picks tends to be the main
            // text.
            var source = ContextSourcePreflight.FindUnavailableRequiredSource(
                items.OrderByDescending(IsLikelyPrimarySource));

            if (source is null)
            {
                return MetadataOnlySourcePreflightResult.Proceed;
            }

            // When the item cannot be reprocessed, the Process button is disabled, an extra note
            // is shown and the default button moves to the secondary choice.
            var canProcess = ContextManagerViewModel.CanReprocessItem(source);
            var content = new StackPanel { Spacing = 8, MinWidth = 440 };
            content.Children.Add(new TextBlock
            {
                Text = "This source has not been processed yet. The AI can only use its title and metadata, not the actual text.",
                TextWrapping = TextWrapping.Wrap,
            });
            if (!canProcess)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "This file type is not processable yet.",
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Source text is not available",
                Content = content,
                PrimaryButtonText = "Process now",
                SecondaryButtonText = "Generate without source text",
                CloseButtonText = "Cancel",
                IsPrimaryButtonEnabled = canProcess,
                DefaultButton = canProcess ? ContentDialogButton.Primary : ContentDialogButton.Secondary,
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Proceeding needs both a successful reprocess and readable text afterwards;
                // processing that yields no readable text cancels generation.
                var processed = await ContextManager.ReprocessItemAsync(source, reason: "UserRequested");
                if (processed && ContextManagerViewModel.IsPromptReadable(source))
                {
                    return MetadataOnlySourcePreflightResult.Proceed;
                }

                ViewModel.StatusText = "Source processing did not produce prompt-readable text.";
                return MetadataOnlySourcePreflightResult.Cancel;
            }

            if (result == ContentDialogResult.Secondary)
            {
                ViewModel.StatusText = "Generating without source text. Output must stay metadata-only and warning-bearing.";
                return MetadataOnlySourcePreflightResult.GenerateWithoutSourceText;
            }

            // The Close button and any other dismissal both end up here as Cancel.
            ViewModel.StatusText = "Generation canceled. Source item unchanged.";
            return MetadataOnlySourcePreflightResult.Cancel;
        }

        /// <summary>
        /// Guesses from wizard id, material type, ideas, items and topic whether generation needs
        /// source text, matching keywords case-insensitively.
        /// </summary>
        private bool RequestImpliesSourceBasedGeneration()
        {
            // string.Join treats null fields as empty strings, so a missing field does not break
            // the check.
            var request = string.Join(
                " ",
                ViewModel.WizardId,
                ViewModel.MaterialType,
                ViewModel.IdeasText,
                ViewModel.ItemsText,
                ViewModel.Topic);

            // A topic such as "Multiple choice quiz" matches "Multiple Choice" because the
            // comparison ignores case.
            return ContainsAny(
                request,
                "source",
                "source-based",
                "source text",
                "text comprehension",
                "reading comprehension",
                "questions to text",
                "Quellen",
                "Textverstaendnis",
                "Textverständnis",
                "Lesetext",
                "Multiple Choice");
        }

        /// <summary>
        /// Scores a context item as a probable primary source by keywords in its name, rubric, file
        /// type and description lines; only the ordering uses this.
        /// </summary>
        private static bool IsLikelyPrimarySource(ContextItem item)
        {
            var fields = string.Join(
                " ",
                item.DisplayName,
                item.RubricKey,
                item.FileTypeLabel,
                item.DescriptionLine1,
                item.DescriptionLine2);

            return ContainsAny(
                fields,
                "source",
                "Sources",
                "Quelle",
                "Quellen",
                "text",
                "transcript",
                "document",
                "Metadata-only");
        }

        /// <summary>
        /// Returns false for a null or whitespace value, and otherwise true when any needle appears
        /// case-insensitively.
        /// </summary>
        private static bool ContainsAny(string? value, params string[] needles)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same two-step format check as HasContextItemId, applied to the standard storage-items
        /// format.
        /// </summary>
        private static bool HasStorageItems(DataPackageView dataView)
        {
            return dataView.Contains(StandardDataFormats.StorageItems) ||
                dataView.AvailableFormats.Any(format => string.Equals(format, StandardDataFormats.StorageItems, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shared by the prompt and debug-summary copy buttons: empty text gives emptyMessage, and
        /// a clipboard failure puts the exception message in the status.
        /// </summary>
        private void CopyTextToClipboard(string text, string successMessage, string emptyMessage)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                ViewModel.StatusText = emptyMessage;
                return;
            }

            try
            {
                var dataPackage = new DataPackage();
                dataPackage.SetText(text);
                Clipboard.SetContent(dataPackage);
                ViewModel.StatusText = successMessage;
            }
            catch (Exception ex)
            {
                ViewModel.StatusText = $"Could not copy: {ex.Message}";
            }
        }

        /// <summary>
        /// Turns dropped storage items into distinct file paths.
        /// </summary>
        private static async Task<IReadOnlyList<string>> GetDroppedFilePathsAsync(DragEventArgs e)
        {
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Only StorageFile items count, so dropped folders are skipped; blank paths are
                // dropped and duplicates removed case-insensitively.
                return items
                    .OfType<StorageFile>()
                    .Select(file => file.Path)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                // Any failure reading the drop gives an empty list, which the Drop handler reports
                // as an unsupported drop.
                return Array.Empty<string>();
            }
        }
    }
}
