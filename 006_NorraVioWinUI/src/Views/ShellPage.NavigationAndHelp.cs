/*
 * Wires the shell page's startup, navigation sync and help-bot panel together. The constructor
 * resolves its services from App.Services, registers studio generation controls and subscribes to
 * view-model, navigation and drag events. Heavier async startup is deferred to the first Loaded
 * event: it initializes the content frame, shows license status, loads context data, navigates to
 * home and waits for that page before completing _startupReady. After that come the vault prompts
 * and pending file intake. Each Navigated event then updates the help page, context and sidebar
 * selection, and the help handlers pass clicks and Enter presses to HelpBot.
 */
using LocalInference.RuntimeSelection.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Security.Cryptography;
using NorraVio.Domain;
using NorraVio.WinUI.DesignSystem;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using WinRT.Interop;
using DataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page
{
    private readonly List<Windows.TeacherNoteWindow> _teacherNoteWindows = [];
    private readonly List<Windows.WorksheetPreviewWindow> _worksheetPreviewWindows = [];
    /// <summary>
    /// Starts as "home" and is overwritten on every Navigated event.
    /// </summary>
    private string _currentNavigationTag = "home";
    /// <summary>
    /// Completed by ShellPage_Loaded once the home page reports ready, or faulted with the startup
    /// exception. RunContinuationsAsynchronously keeps awaiting code from running inline inside the
    /// Loaded handler when the result is set.
    /// </summary>
    private readonly TaskCompletionSource _startupReady = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Filled by the ObserveGeneration calls in the constructor; each entry pairs a busy check with
    /// the matching stop request for one studio view model.
    /// </summary>
    private readonly List<(Func<bool> IsBusy, Action Stop)> _generationControls = [];

    public ShellPage()
    {
        ApplicationLifecycleDiagnostics.Write("shell-construction-begin");
        ViewModel = App.Services.GetRequiredService<ShellViewModel>();
        ContextManager = App.Services.GetRequiredService<ContextManagerViewModel>();
        HelpBot = App.Services.GetRequiredService<HelpBotViewModel>();
        // The scroll is queued on the DispatcherQueue rather than run inside the change
        // notification. It only scrolls while the panel is open and a message exists, because
        // Messages[^1] on an empty list would throw.
        HelpBot.Messages.CollectionChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            if (HelpBot.IsOpen && HelpBot.Messages.Count > 0)
                HelpMessagesList.ScrollIntoView(HelpBot.Messages[^1]);
        });
        NavigationService = App.Services.GetRequiredService<ShellNavigationService>();
        FileIntakeService = App.Services.GetRequiredService<FileIntakeService>();
        ResourceImportService =
            App.Services.GetRequiredService<IResourceImportService>();
        WebSourceImportWorkflow =
            App.Services.GetRequiredService<IWebSourceImportWorkflow>();
        WikipediaArticleService =
            App.Services.GetRequiredService<IWikipediaArticleService>();
        ImportedActivityMaterialProjectionService =
            App.Services.GetRequiredService<IImportedActivityMaterialProjectionService>();
        StartupFileIntakeService = App.Services.GetRequiredService<StartupFileIntakeService>();
        // Arguments are only captured here; the files are taken in at the end of ShellPage_Loaded,
        // after the home page is ready.
        StartupFileIntakeService.CaptureStartupArgs(Environment.GetCommandLineArgs());
        ContextItemDragService = App.Services.GetRequiredService<ContextItemDragService>();
        NavigationItemDefinitionService =
            App.Services.GetRequiredService<NavigationItemDefinitionService>();
        ActiveTeachingContextService =
            App.Services.GetRequiredService<ActiveTeachingContextService>();
        // Hands the status service this page's DispatcherQueue before any startup status message
        // is shown.
        App.Services.GetRequiredService<IAppStatusMessageService>()
            .InitializeDispatcher(DispatcherQueue);
        ApplicationLifecycleDiagnostics.Write("shell-xaml-begin");
        // Named XAML elements such as HelpQuestionTextBox, AppNavigationView and ContentFrame only
        // exist after this call, so everything below that touches them must stay after it.
        InitializeComponent();
        var made = App.Services.GetRequiredService<MaterialViewModel>();
        var ws = App.Services.GetRequiredService<WorksheetStudioViewModel>();
        var lesson = App.Services.GetRequiredService<LessonStudioViewModel>();
        var eval = App.Services.GetRequiredService<EvaluationStudioViewModel>();
        ObserveGeneration(made, () => made.IsGeneratingWithEldeNor,
            made.RequestStopGeneration);
        ObserveGeneration(ws, () => ws.IsAiBusy, ws.RequestStopGeneration);
        ObserveGeneration(lesson, () => lesson.IsAiBusy,
            lesson.RequestStopGeneration);
        // Evaluation counts as busy while either of its two feedback operations is running.
        ObserveGeneration(eval, () => eval.IsTeachingMaterialFeedbackBusy ||
            eval.IsStudentFeedbackBusy, eval.RequestStopGeneration);
        // handledEventsToo is true so the Enter handler still runs after the TextBox has already
        // marked the KeyDown as handled.
        HelpQuestionTextBox.AddHandler(
            UIElement.KeyDownEvent,
            new KeyEventHandler(this.HelpQuestionTextBox_KeyDown),
            handledEventsToo: true);
        ApplicationLifecycleDiagnostics.Write("shell-xaml-end");
        ApplyNavigationDefinitions();
        DataContext = ViewModel;
        ContextManager.PropertyChanged += this.SidePanel_PropertyChanged;
        HelpBot.PropertyChanged += this.SidePanel_PropertyChanged;
        NavigationService.Navigated += this.ShellNavigationService_Navigated;
        NavigationService.QuickTeachingContextRequested +=
            this.NavigationService_QuickTeachingContextRequested;
        ContextItemDragService.DragStarted += this.ContextItemDragService_DragStarted;
        ContextItemDragService.DragMoved += this.ContextItemDragService_DragMoved;
        ContextItemDragService.DragCompleted += this.ContextItemDragService_DragCompleted;
        ContextItemDragService.DragCanceled += this.ContextItemDragService_DragCanceled;
        // Startup work that needs the loaded frame and awaits services runs from Loaded, not from
        // the constructor.
        Loaded += ShellPage_Loaded;
        ApplicationLifecycleDiagnostics.Write("shell-construction-end");
    }

    private async void ShellPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised more than once; this flag limits the startup sequence to the first
        // occurrence.
        if (_startupStarted) return;
        _startupStarted = true;
        try
        {
            ApplicationLifecycleDiagnostics.Write("shell-loaded-begin");
            NavigationService.Initialize(ContentFrame);
            ApplicationLifecycleDiagnostics.Write("shell-frame-initialized");
            UpdateContextPanelLayout(double.NaN);
            ViewModel.RefreshContextLabels();
            ApplicationLifecycleDiagnostics.Write("shell-entitlement-begin");
            await ShowStartupEntitlementStatusAsync();
            ApplicationLifecycleDiagnostics.Write("shell-entitlement-end");
            ApplicationLifecycleDiagnostics.Write("shell-context-options-begin");
            await ViewModel.LoadContextSwitchOptionsAsync();
            ApplicationLifecycleDiagnostics.Write("shell-context-options-end");
            ApplicationLifecycleDiagnostics.Write("shell-context-manager-begin");
            await ContextManager.ReloadForActiveContextAsync();
            ApplicationLifecycleDiagnostics.Write("shell-context-manager-end");
            ApplicationLifecycleDiagnostics.Write("initial-home-navigation-requested");
            // A failed initial navigation throws, which faults _startupReady in the catch below
            // instead of leaving it pending.
            if (!NavigationService.NavigateTo("home", false))
                throw new InvalidOperationException(
                    "Initial Home navigation failed.");
            ApplicationLifecycleDiagnostics.Write("initial-home-navigation-completed");
            if (ContentFrame.Content is not HomePage initialHome)
                throw new InvalidOperationException(
                    "Initial Home content missing.");
            // Awaiting the home page's own readiness means _startupReady only completes once home
            // has finished its startup.
            await initialHome.StartupReady;
            _startupReady.TrySetResult();
            ApplicationLifecycleDiagnostics.Write("shell-home-ready");
            // These prompts and the file intake run after _startupReady is already set, so
            // anything awaiting the shell is not held up by dialogs.
            await PromptForStudentVaultFastStartAsync();
            await ShowStartupVaultReminderIfNeededAsync();
            await StartupFileIntakeService.IntakePendingFilesAsync();
        }
        catch (Exception exception)
        {
            // TrySetException is a no-op when the result was already set by an earlier step, so
            // later failures are only logged and rethrown. Rethrowing from an async void handler
            // raises the exception on the UI synchronization context.
            _startupReady.TrySetException(exception);
            ApplicationLifecycleDiagnostics.Write("shell-loaded-failed", exception: exception);
            throw;
        }
    }

    private async Task ShowStartupEntitlementStatusAsync()
    {
        // In public beta the license menu item shows fixed text and is disabled, and no
        // entitlement evaluation runs.
        if (PublicBetaPolicy.Current.IsPublicBeta)
        {
            ChangeLicenseMenuItem.Text =
                "FREE — Public Beta · Valid through November 15, 2026";
            ChangeLicenseMenuItem.IsEnabled = false;
            return;
        }
        try
        {
            var snapshot = await App.Services
                .GetRequiredService<IEntitlementService>()
                .EvaluateAsync();
            var edition = snapshot.Edition.ToString();
            // Only the two active states get custom wording; any other status uses its enum name.
            // For example, ActiveOfflineGrace produces "License check complete: {edition} — active
            // (offline grace)."
            var status = snapshot.Status switch
            {
                EntitlementStatus.Active => "active",
                EntitlementStatus.ActiveOfflineGrace => "active (offline grace)",
                _ => snapshot.Status.ToString()
            };
            App.Services.GetRequiredService<IAppStatusMessageService>().ShowInfo(
                $"License check complete: {edition} — {status}.",
                "startup-license-check",
                TimeSpan.FromSeconds(8),
                "Startup");
        }
        catch
        {
            App.Services.GetRequiredService<IAppStatusMessageService>().ShowWarning(
                "License check could not be displayed. Free local access remains available.",
                "startup-license-check",
                TimeSpan.FromSeconds(8),
                "Startup");
        }
    }

    private void ShellNavigationService_Navigated(object sender, string tag)
    {
        // The help page id comes from the page type when it is recognized and otherwise falls back
        // to the tag. A WorksheetStudioPage gives "worksheet-studio" whatever tag reached it.
        HelpBot.SetPage(GetHelpPageId(ContentFrame.Content, tag));
        _currentNavigationTag = tag;
        ViewModel.ApplyContextForTag(tag);
        ContextManager.SetActivePage(tag);
        AutoOpenContextManagerForStudio();
        UpdateShellCommandBarOverflow(ShellTopBar.ActualWidth);

        NavigationViewItem? selectedItem = FindNavigationItem(tag);
        // Stops when no sidebar item has this tag, or when that item is already selected.
        if (selectedItem is null || AppNavigationView.SelectedItem is NavigationViewItem current && current == selectedItem)
            return;

        try
        {
            // ItemInvoked returns early while this flag is set, so selecting the item here does
            // not trigger a second navigation. The finally clears it even if the assignment
            // throws.
            _isUpdatingNavigationSelection = true;
            AppNavigationView.SelectedItem = selectedItem;
        }
        finally
        {
            _isUpdatingNavigationSelection = false;
        }
    }

    private static string GetHelpPageId(object? content, string fallback) => content switch
    {
        ClassroomEditorPage => "classroom-editor",
        SequenceEditorPage => "sequence-editor",
        LessonStudioPage => "lesson-studio",
        MaterialWizardPage => "material-wizard",
        WorksheetStudioPage => "worksheet-studio",
        EvaluationStudioPage => "evaluation-studio",
        NewReportPage => "new-report",
        CombineFeedbackPage => "combine-feedback",
        ClassroomWorkspacePage => "classroom-workspace",
        _ => fallback
    };

    private void HelpBotOpen_Click(object sender, RoutedEventArgs e)
    {
        HelpBot.ToggleTia();
        if (HelpBot.IsOpen) HelpQuestionTextBox.Focus(FocusState.Programmatic);
    }

    private void HelpBotClose_Click(object sender, RoutedEventArgs e)
        => HelpBot.Close();

    private async void HelpBotSend_Click(object sender, RoutedEventArgs e)
        => await HelpBot.SendAsync();

    private async void HelpQuestionTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Plain Enter sends the question. Shift+Enter falls through untouched so the TextBox can
        // handle it.
        if (e.Key != global::Windows.System.VirtualKey.Enter) return;
        var shiftState = InputKeyboardSource.GetKeyStateForCurrentThread(global::Windows.System.VirtualKey.Shift);
        if (shiftState.HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
        e.Handled = true;
        // The key is consumed even while a reply is generating, but a new send is only started
        // once the bot is idle.
        if (!HelpBot.IsGenerating) await HelpBot.SendAsync();
    }

    private async void HelpSuggestion_Click(object sender, RoutedEventArgs e)
    {
        // Suggestion buttons carry their prompt text in Tag.
        if (sender is FrameworkElement { Tag: string prompt })
            await HelpBot.SendAsync(prompt);
    }

    private void HelpCopy_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the message; its Content is put on the clipboard as plain text.
        if (sender is not FrameworkElement { Tag: HelpMessage message }) return;
        var package = new DataPackage();
        package.SetText(message.Content);
        Clipboard.SetContent(package);
    }

    private void HelpCopyAction_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: HelpMessage message } button) return;
        // Runs as each copy button loads, so only assistant messages show a copy action.
        button.Visibility = message.Role == "Assistant"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HelpBotEscape_Invoked(
        KeyboardAccelerator sender,
        KeyboardAcceleratorInvokedEventArgs args)
    {
        // Escape is left unhandled while the panel is closed, so other accelerators can still
        // receive it.
        if (!HelpBot.IsOpen) return;
        HelpBot.Close();
        args.Handled = true;
    }

    /// <summary>
    /// Only top-level items are searched: main menu first, then footer. The first tag match wins,
    /// and null means no sidebar item represents the page.
    /// </summary>
    private NavigationViewItem? FindNavigationItem(string tag)
    {
        foreach (object item in AppNavigationView.MenuItems)
        {
            if (item is NavigationViewItem { Tag: string itemTag } navigationItem && itemTag == tag)
                return navigationItem;
        }

        foreach (object item in AppNavigationView.FooterMenuItems)
        {
            if (item is NavigationViewItem { Tag: string itemTag } navigationItem && itemTag == tag)
                return navigationItem;
        }

        return null;
    }

    private void AutoOpenContextManagerForStudio()
    {
        // Only these three studio pages open the Context Manager automatically; every other page
        // leaves it as it is.
        string? pageId = ContentFrame.Content switch
        {
            WorksheetStudioPage => "WorksheetStudio",
            LessonStudioPage => "LessonStudio",
            SequenceEditorPage => "SequenceStudio",
            _ => null
        };

        if (string.IsNullOrWhiteSpace(pageId))
            return;

        // The status message is shown only when the panel goes from closed to open, so moving
        // between studios does not repeat it.
        var wasOpen = ContextManager.IsOpen;
        ContextManager.IsOpen = true;
        if (!wasOpen)
        {
            ContextManager.StatusText = "Context Manager opened.";
            App.Services.GetRequiredService<IAppStatusMessageService>()
                .ShowInfo("Context Manager opened.", "context-manager-open", null, "Shell");
        }
    }

    private void ApplyNavigationDefinitions()
    {
        ApplyNavigationDefinitions(
            AppNavigationView.MenuItems,
            NavigationItemDefinitionService.GetMainDefinitions());
        ApplyNavigationDefinitions(
            AppNavigationView.FooterMenuItems,
            NavigationItemDefinitionService.GetFooterDefinitions());
    }

    private static void ApplyNavigationDefinitions(
        IList<object> navigationItems,
        IReadOnlyList<NavigationItemDefinition> definitions)
    {
        foreach (NavigationViewItem navigationItem in navigationItems.OfType<NavigationViewItem>())
        {
            // Items without a string tag or a matching definition keep their XAML content and
            // icon.
            if (navigationItem.Tag is not string tag)
                continue;
            // If several definitions share a tag, the first one is used.
            var definition = definitions.FirstOrDefault(candidate => candidate.Tag == tag);
            if (definition is null)
                continue;
            navigationItem.Content = definition.DisplayLabel;
            // The icon is replaced only when IconKey parses case-insensitively as a ProgramIconId;
            // otherwise the existing icon stays.
            if (Enum.TryParse<ProgramIconId>(
                    definition.IconKey,
                    ignoreCase: true,
                    out var id))
                navigationItem.Icon = new ImageIcon
                {
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                        ProgramIconRegistry.GetUri(id)),
                    Width = 32,
                    Height = 32
                };
        }
    }

    private void AppNavigationView_ItemInvoked(
        NavigationView sender,
        NavigationViewItemInvokedEventArgs args)
    {
        // Containers without a string Tag are ignored.
        if (args.InvokedItemContainer is not { Tag: string tag })
            return;

        if (_isUpdatingNavigationSelection)
            return;

        // "student-work" is matched case-insensitively and routed to the dedicated review
        // navigation instead of the generic tag navigation.
        if (string.Equals(
                tag,
                "student-work",
                StringComparison.OrdinalIgnoreCase))
        {
            NavigationService.NavigateToStudentWorkReview();
            return;
        }

        // The second argument is true only for the exact tag "material".
        NavigationService.NavigateTo(tag, tag == "material");
    }

    private void ContextButton_Click(object sender, RoutedEventArgs e)
        => ContextManager.ToggleOpen();

    private async void NavigationService_QuickTeachingContextRequested(
        object? sender,
        EventArgs e)
        => await PromptForActiveContextIfNeededAsync(false);

    private void OpenQuickContextBrowser_Click(object sender, RoutedEventArgs e)
    {
        // The flyout is hidden before navigating so it does not stay open over the classroom page.
        QuickContextFlyout.Hide();
        NavigationService.NavigateTo("classroom", true);
    }

    private void ShellTopBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The new bar width drives both the overflow and header layout updates.
        UpdateShellCommandBarOverflow(e.NewSize.Width);
        UpdateMagicHeaderLayout(e.NewSize.Width);
    }
}
