/*
 * Runs the multi-step startup setup wizard and also serves as a single-step license change dialog.
 * The constructor resolves its services, gets a flow snapshot from the onboarding coordinator (or
 * builds one in memory) and renders the current step's panel. Each Continue press sends the
 * current step kind to a handler that checks and saves the user's choice and returns false to keep
 * the user on that step. When a handler succeeds, the coordinator advances the shared _flow
 * snapshot and the next step is rendered. Once the flow is complete, control passes to the main
 * window through the dispatcher, and the _isClosed and _handoffPending flags stop late callbacks
 * from touching the window.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Startup;
using WinRT.Interop;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class StartupOnboardingWindow : Window
{
    /// <summary>
    /// Ordered list of required startup steps, used to seed the flow and as the fallback step list
    /// when the coordinator fails.
    /// </summary>
    private readonly StartupRoutePlan _route;
    private readonly IOnboardingCoordinator _coordinator;
    private readonly ITeachingDataProfileService _teachingData;
    private readonly IApplicationBootstrapStore _bootstrapStore;
    private readonly ITeachingDatabaseBackupService _databaseBackups;
    private readonly ITeachingPersonalizationService _personalization;
    private readonly IEntitlementActivationCoordinator _entitlementActivation;
    /// <summary>
    /// Source of the country, region, school-type and subject lists for the personalization step,
    /// and the check that they match each other.
    /// </summary>
    private readonly InstitutionSuggestionService _institutions;
    /// <summary>
    /// Current wizard state. It is replaced, never mutated, by every coordinator call (complete, go
    /// back, update selection, suspend), and every render and step handler reads it.
    /// </summary>
    private OnboardingFlowSnapshot _flow;
    /// <summary>
    /// Set by the offline license dialog when the user chooses another license file, so the caller
    /// keeps the code and path the user typed instead of clearing them.
    /// </summary>
    private bool _preserveActivationInput;
    /// <summary>
    /// True when the window only changes the license. The flow then has a single entitlement step,
    /// selections are not saved to the coordinator, and finishing closes or restarts instead of
    /// opening the main window.
    /// </summary>
    private readonly bool _standaloneLicenseChange;
    /// <summary>
    /// Set by the automatic AI installation callback. It lets the next Continue press on the AI
    /// step go through without reopening the installer.
    /// </summary>
    private bool _automaticSetupCompleted;
    /// <summary>
    /// Set only by the manual AI setup window's completion callback. It is read by the readiness
    /// check before the AI step can be left.
    /// </summary>
    private bool _manualSetupCompleted;
    /// <summary>
    /// The open manual AI setup window, kept so repeated Continue presses bring the same window
    /// forward instead of opening more. It is cleared when that window closes or completes.
    /// </summary>
    private ManualAiSetupWindow? _manualSetupWindow;
    /// <summary>
    /// Computed only in license-change mode. True when the edition moves between Free and any other
    /// edition, which makes the app restart instead of just closing.
    /// </summary>
    private bool _requiresApplicationRestart;
    /// <summary>
    /// Set by the Closed handler. Dispatcher callbacks, the Continue cleanup and metadata refreshes
    /// check it so they never touch controls of a closed window.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// True while the main window handoff is queued. It blocks further Continue presses and keeps
    /// the Continue button disabled until the handoff fails.
    /// </summary>
    private bool _handoffPending;
    /// <summary>
    /// Re-entrancy guard, because setting ItemsSource or SelectedItem on the combo boxes raises
    /// SelectionChanged, which calls the refresh again.
    /// </summary>
    private bool _refreshingWorldMetadata;

    public StartupOnboardingWindow(StartupRoutePlan route, bool standaloneLicenseChange = false)
    {
        // Startup stage markers bracket each phase, so a failure during service resolution, XAML
        // load or first render can be located from the stage log.
        App.WriteStartupStage("onboarding-services-started");
        _institutions = App.Services.GetRequiredService<InstitutionSuggestionService>();
        _route = route;
        _standaloneLicenseChange = standaloneLicenseChange;
        _coordinator = App.Services.GetRequiredService<IOnboardingCoordinator>();
        _teachingData = App.Services.GetRequiredService<ITeachingDataProfileService>();
        _bootstrapStore = App.Services.GetRequiredService<IApplicationBootstrapStore>();
        _databaseBackups = App.Services.GetRequiredService<ITeachingDatabaseBackupService>();
        _personalization = App.Services.GetRequiredService<ITeachingPersonalizationService>();
        _entitlementActivation = App.Services.GetRequiredService<IEntitlementActivationCoordinator>();
        App.WriteStartupStage("onboarding-xaml-started");
        try { InitializeComponent(); }
        catch (Exception ex)
        {
            // Line breaks are replaced with spaces so the whole exception text stays on a single
            // stage-log entry.
            App.WriteStartupStage("onboarding-xaml-failed-" + ex.ToString().Replace('\r',' ').Replace('\n',' '));
            throw;
        }
        App.WriteStartupStage("onboarding-xaml-completed");
        // Pre-fills the import path with the currently configured database path.
        TeachingDataPathBox.Text = App.TeachingDatabasePath;
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);
        // If the coordinator cannot start or resume a persisted session, the catch builds a flow
        // that exists only in memory so the window can still show something.
        try { _flow = standaloneLicenseChange ? CreateStandaloneLicenseFlow() : _coordinator.StartOrResume(route); }
        catch
        {
            var now = DateTimeOffset.UtcNow;
            // An empty required-step list falls back to one bootstrap-recovery step, so steps[0]
            // and CurrentStepIndex 0 are always valid.
            var steps = route.RequiredSteps.Count > 0 ? route.RequiredSteps : new[] { StartupStepKind.BootstrapRecovery };
            _flow = new OnboardingFlowSnapshot
            {
                Session = new OnboardingSession { SessionId = "volatile-recovery", StartedUtc = now, LastUpdatedUtc = now, CurrentStep = steps[0], Status = OnboardingSessionStatus.InProgress },
                Steps = steps,
                CurrentStepIndex = 0
            };
        }
        // The Activated handler is also removed here, in case the window closes before its first
        // activation.
        Closed += (_, _) => { _isClosed = true; Activated -= StartupOnboardingWindow_Activated; ApplicationLifecycleDiagnostics.Write("onboarding-closed"); };
        Activated += StartupOnboardingWindow_Activated;
        App.WriteStartupStage("onboarding-render-started");
        // Render must come after _flow is assigned, because it reads the current step, index and
        // step count from it.
        RenderStep();
        App.WriteStartupStage("onboarding-render-completed");
    }

    /// <summary>
    /// Builds an in-memory one-step flow holding only the entitlement step. It uses a fixed session
    /// id and does not call the coordinator.
    /// </summary>
    private static OnboardingFlowSnapshot CreateStandaloneLicenseFlow()
    {
        var now = DateTimeOffset.UtcNow;
        return new OnboardingFlowSnapshot
        {
            Session = new OnboardingSession
            {
                SessionId = "standalone-license-change",
                StartedUtc = now,
                LastUpdatedUtc = now,
                CurrentStep = StartupStepKind.EntitlementAttention,
                Status = OnboardingSessionStatus.InProgress
            },
            Steps = new[] { StartupStepKind.EntitlementAttention },
            CurrentStepIndex = 0
        };
    }

    /// <summary>
    /// Sizes and centres the window inside the work area of its display (or the primary display) on
    /// the first activation only. Any failure is ignored, leaving the default size.
    /// </summary>
    private void StartupOnboardingWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing first makes this run once, so later re-activations don't reset a size or
        // position the user changed.
        Activated -= StartupOnboardingWindow_Activated;
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            if (appWindow is null) return;
            var display = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            var area = display.WorkArea;
            // Clamps the size to 560–960 by 480–820, leaving an 8-pixel margin when the area
            // allows. On a 1920×1040 work area this gives 960×820 placed at offset (480, 110). On
            // an 800×600 area it gives 784×584 at offset (8, 8).
            var width = Math.Min(960, Math.Max(560, area.Width - 16));
            var height = Math.Min(820, Math.Max(480, area.Height - 16));
            appWindow.Resize(new global::Windows.Graphics.SizeInt32(width, height));
            appWindow.Move(new global::Windows.Graphics.PointInt32(
                area.X + Math.Max(8, (area.Width - width) / 2),
                area.Y + Math.Max(8, (area.Height - height) / 2)));
        }
        catch { }
    }

    /// <summary>
    /// Expands the license details as soon as the activation option is chosen, so the code and file
    /// fields are visible.
    /// </summary>
    private void ActivationEditionOption_Checked(object sender, RoutedEventArgs e) => LicenseDetailsExpander.IsExpanded = true;

    private async void BrowseOfflineEntitlement_Click(object sender, RoutedEventArgs e)
    {
        // Offers only the offline entitlement file extensions. Choosing a file also selects the
        // activation option so the file is used on Continue.
        var path = await PickFileAsync(".taabeta", ".taaprof", ".taadev", ".taasubj");
        if (!string.IsNullOrWhiteSpace(path))
        {
            OfflineEntitlementPathBox.Text = path;
            ActivationEditionOption.IsChecked = true;
        }
    }

    private async void BrowseTeachingDatabase_Click(object sender, RoutedEventArgs e)
    {
        // Picking a database file also switches the teaching-data choice to import, which is the
        // branch that reads TeachingDataPathBox.
        var path = await PickFileAsync(".db", ".sqlite", ".sqlite3");
        if (!string.IsNullOrWhiteSpace(path))
        {
            TeachingDataPathBox.Text = path;
            ImportTeachingDataOption.IsChecked = true;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        ClearError();
        // The coordinator decides whether going back is allowed and returns the earlier snapshot,
        // and the UI is redrawn from it.
        try { _flow = _coordinator.GoBack(_flow); RenderStep(); }
        catch (Exception ex) { ShowError(SafeMessage(ex)); }
    }

    /// <summary>
    /// Clears the activation fields, tries to save the session as suspended, then closes whatever
    /// happens.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ClearActivationInput();
        try
        {
            // The in-memory recovery session was never created by the coordinator, so it is not
            // suspended.
            if (_flow.Session.SessionId != "volatile-recovery")
                _flow = _coordinator.Suspend(_flow, null);
        }
        catch { }
        Close();
    }

    /// <summary>
    /// Handles Continue: apply the current step, advance the flow, then render the next step,
    /// finish the license change or hand off to the main window.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // Guards against re-entry. The button is disabled during work, but a queued click or a
        // pending handoff must still be ignored.
        if (_isClosed || _handoffPending || !NextButton.IsEnabled)
            return;
        ApplicationLifecycleDiagnostics.Write("onboarding-continue-entered", step: _flow.CurrentStep.ToString());
        ClearError();
        // Disabled for the whole async step. The finally block turns it back on unless the window
        // closed or a handoff is pending.
        NextButton.IsEnabled = false;
        try
        {
            // A false result means the handler already showed a message or opened a helper window.
            // The step is not completed and the user stays on it.
            if (!await ApplyCurrentStepAsync())
            {
                return;
            }
            ApplicationLifecycleDiagnostics.Write("onboarding-persistence-complete", step: _flow.CurrentStep.ToString());
            // Advancing happens only after the step's choices were saved, so a failed save never
            // moves the flow forward.
            _flow = _coordinator.CompleteCurrentStep(_flow);
            if (_standaloneLicenseChange)
            {
                // In license-change mode the single step is done. Crossing the Free boundary
                // restarts the app, otherwise the dialog simply closes.
                if (_requiresApplicationRestart)
                {
                    ((App)Microsoft.UI.Xaml.Application.Current).RestartApplication();
                }
                else
                {
                    Close();
                }
            }
            else if (_flow.IsComplete)
            {
                var application = (App)Microsoft.UI.Xaml.Application.Current;
                // Set before queueing so the finally block keeps Continue disabled while the main
                // window opens. The queued callback passes this window to the app.
                _handoffPending = true;
                ApplicationLifecycleDiagnostics.Write("onboarding-handoff-queued");
                if (!DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        await application.OpenMainWindowAsync(this);
                    }
                    catch (Exception ex)
                    {
                        // On handoff failure the pending flag is cleared and, if the window is
                        // still open, the error is shown and Continue is enabled again for a
                        // retry.
                        ApplicationLifecycleDiagnostics.Write("onboarding-handoff-failed", exception: ex);
                        _handoffPending = false;
                        if (!_isClosed)
                        {
                            ShowError(SafeMessage(ex));
                            NextButton.IsEnabled = true;
                        }
                    }
                }))
                {
                    // If the dispatcher refuses the work item, the flag is cleared and the throw
                    // reaches the catch below, which shows the generic error; finally then
                    // re-enables Continue.
                    _handoffPending = false;
                    throw new InvalidOperationException("The main window handoff could not be queued.");
                }
            }
            else
            {
                RenderStep();
            }
        }
        catch (Exception ex)
        {
            ApplicationLifecycleDiagnostics.Write("onboarding-continue-failed", exception: ex);
            if (!_isClosed)
            {
                // Only a mapped, generic message is shown, never the raw exception text.
                ShowError(SafeMessage(ex));
            }
        }
        finally
        {
            ApplicationLifecycleDiagnostics.Write("onboarding-finally-controls-begin");
            if (!_isClosed && !_handoffPending)
            {
                NextButton.IsEnabled = true;
            }
            ApplicationLifecycleDiagnostics.Write("onboarding-finally-controls-end");
        }
    }

    /// <summary>
    /// Sends each step kind to its handler. True means the choice was saved and the flow may
    /// advance. Unknown step kinds pass through as true.
    /// </summary>
    private async Task<bool> ApplyCurrentStepAsync()
    {
        switch (_flow.CurrentStep)
        {
            case StartupStepKind.WelcomeAndEditionSelection:
            case StartupStepKind.EntitlementAttention:
                // The welcome and entitlement steps share the edition handler.
                return await ApplyEditionAsync();
            case StartupStepKind.TeachingDataCreateOrImport:
            case StartupStepKind.TeachingDataRecovery:
                return ApplyTeachingData();
            case StartupStepKind.AiProfileSetup:
            case StartupStepKind.ValidateManualAiSetup:
                return await ApplyAiSetupDecisionAsync();
            case StartupStepKind.TeacherPersonalization:
                return ApplyPersonalization();
            case StartupStepKind.Completion:
                ((App)Microsoft.UI.Xaml.Application.Current).VerifyOnboardingCompletion();
                return true;
            case StartupStepKind.BootstrapRecovery:
                // The bootstrap-recovery step can never be completed from here. It always reports
                // false with manual recovery guidance.
                ShowError("The application bootstrap store requires recovery. No file was deleted or replaced. Retry after restoring write access or move the existing store aside manually after preserving it.");
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Saves the edition choice. With the activation option it previews the code and optional file,
    /// asks the user to confirm, then confirms with the entitlement coordinator. Otherwise it
    /// selects Free.
    /// </summary>
    private async Task<bool> ApplyEditionAsync()
    {
        // Read before any change so a license change can tell afterwards whether it crossed the
        // Free boundary.
        var previousEdition = GetCurrentEntitlementEdition();
        if (ActivationEditionOption.IsChecked == true)
        {
            var activationCode = ActivationCodeBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(activationCode))
            {
                ShowError("Enter an activation code.");
                return false;
            }

            var deviceBinding = App.Services.GetRequiredService<IDeviceBindingService>().GetVersionedBinding();
            var metadataRows = App.Services.GetRequiredService<IApplicationBootstrapStore>().GetEntitlementMetadata();
            // The evaluation context takes the latest check, the highest observed time and the
            // trusted build time across all stored metadata rows. LINQ Max on nullable values
            // skips nulls. With no rows, the first two are null and the build time falls back to a
            // fixed constant.
            var context = new EntitlementEvaluationContext(
                DateTimeOffset.UtcNow,
                deviceBinding,
                metadataRows.Count != 0 ? metadataRows.Max(item => item.LastSuccessfulCheckUtc) : null,
                metadataRows.Count != 0 ? metadataRows.Max(item => item.HighestObservedUtc) : null,
                (metadataRows.Count != 0 ? metadataRows.Max(item => item.TrustedApplicationBuildUtc) : null) ?? new DateTimeOffset(2026, 7, 30, 0, 0, 0, TimeSpan.Zero),
                "1.0.0");
            var preview = await _entitlementActivation.PreviewAsync(
                activationCode,
                string.IsNullOrWhiteSpace(OfflineEntitlementPathBox.Text) ? null : OfflineEntitlementPathBox.Text,
                new global::NorraVio.Infrastructure.Entitlements.OfflineEntitlementDiscoveryContext
                {
                    // When a license file path was entered, its folder is also given as the last
                    // explicit import folder for discovery.
                    LastExplicitImportFolder = string.IsNullOrWhiteSpace(OfflineEntitlementPathBox.Text) ? null : Path.GetDirectoryName(OfflineEntitlementPathBox.Text),
                    ConfiguredModelFolder = ApplicationDataPaths.ModelsDirectory
                },
                context);
            if (!preview.Validation.IsValid)
            {
                ShowError(preview.Validation.SafeMessage);
                // Only an activation code classed as invalid clears the inputs. Other validation
                // failures keep them so the user can fix the file or path.
                if (preview.Classification.Family == global::NorraVio.Security.Entitlements.ActivationCodeFamily.Invalid)
                    ClearActivationInput();
                return false;
            }

            var confirmed = await ConfirmOfflineActivationAsync(preview);
            if (!confirmed)
            {
                // Declining clears the inputs unless the user asked to pick another file. The flag
                // is then reset so it applies only to this one answer.
                if (!_preserveActivationInput) ClearActivationInput();
                _preserveActivationInput = false;
                return false;
            }

            var result = await _entitlementActivation.ConfirmAsync(preview, activationCode, context);
            // Only an Active result counts. Any other status clears the inputs and leaves the step
            // incomplete.
            if (!IsAcceptedActivation(result))
            {
                ClearActivationInput();
                ShowError($"The offline entitlement was not accepted ({result.SafeFailureCategory ?? "Invalid"}). NorraVio Free remains available.");
                return false;
            }
            // Example: previous edition Free and result Beta gives true != false, which is true,
            // so a restart is needed. Two non-Free editions give false.
            _requiresApplicationRestart = _standaloneLicenseChange && IsFreeBoundaryChange(previousEdition, result.Edition);

            // In license-change mode the flow has no selection to save, so only the entitlement
            // store changes.
            if (!_standaloneLicenseChange)
            {
                _flow = _coordinator.UpdateSelection(_flow, result.Edition);
            }
            ClearActivationInput();
            await ShowActivationSuccessAsync(result);
            return true;
        }

        // Without the activation option the user chose Free. In license-change mode a restart is
        // needed only if a non-Free edition was active before.
        ClearActivationInput();
        if (!_standaloneLicenseChange)
        {
            _flow = _coordinator.UpdateSelection(_flow, EntitlementEdition.Free);
        }
        _requiresApplicationRestart = _standaloneLicenseChange && previousEdition != EntitlementEdition.Free;
        return true;
    }

    /// <summary>
    /// Returns the edition of the metadata row with the latest highest-observed time, falling back
    /// to its last successful check time. Rows with neither sort last, and with no rows the result
    /// is Free.
    /// </summary>
    private EntitlementEdition GetCurrentEntitlementEdition()
    {
        var row = App.Services.GetRequiredService<IApplicationBootstrapStore>()
            .GetEntitlementMetadata()
            .OrderByDescending(item => item.HighestObservedUtc ?? item.LastSuccessfulCheckUtc ?? DateTimeOffset.MinValue)
            .FirstOrDefault();
        return row?.Edition ?? EntitlementEdition.Free;
    }

    /// <summary>
    /// Active is the status the online and offline entitlement providers give a valid entitlement;
    /// every other status is refused.
    /// </summary>
    public static bool IsAcceptedActivation(EntitlementSnapshot result) => result.Status == EntitlementStatus.Active;

    /// <summary>
    /// True exactly when one side is Free and the other is not.
    /// </summary>
    private static bool IsFreeBoundaryChange(EntitlementEdition previous, EntitlementEdition current)
        => (previous == EntitlementEdition.Free) != (current == EntitlementEdition.Free);

    /// <summary>
    /// Shows the previewed offline license and returns true only for the primary (activate) button.
    /// The secondary button lets the user pick another license file and sets the flag that keeps
    /// the typed inputs.
    /// </summary>
    private async Task<bool> ConfirmOfflineActivationAsync(OfflineEntitlementActivationPreview preview)
    {
        _preserveActivationInput = false;
        // The null-forgiving read relies on the caller having checked that validation passed.
        var payload = preview.Validation.Payload!;
        var isBeta = payload.EntitlementFamily == Security.Entitlements.OfflineEntitlementFamily.Beta;
        // The stored bound is exclusive, so one tick is removed after converting to local time. A
        // bound at local midnight then shows the previous day as the last valid date.
        var expiry = payload.ValidUntilExclusiveUtc is { } until
            ? until.ToLocalTime().AddTicks(-1).ToString("d")
            : "No expiry";
        var message = isBeta
            ? "This offline entitlement enables the NorraVio Beta through\r\n31 December 2026. No account or license-server connection is required.\r\nThe Beta may be used on multiple computers to help test different\r\nhardware configurations."
            : $"Edition: {payload.Edition}\nValid through: {expiry}\nActivation: Offline {payload.EntitlementFamily} entitlement";
        var result = await new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = isBeta ? "NorraVio Beta license found" : "NorraVio offline license found",
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = isBeta ? "Activate Beta" : "Activate",
            SecondaryButtonText = "Choose another license file",
            CloseButtonText = "Continue with Free",
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync();

        if (result == ContentDialogResult.Secondary)
        {
            var path = await PickFileAsync(".taabeta", ".taaprof", ".taadev", ".taasubj");
            if (!string.IsNullOrWhiteSpace(path))
            {
                OfflineEntitlementPathBox.Text = path;
            }

            _preserveActivationInput = true;
        }

        // Both the secondary and close buttons return false. After choosing another file the user
        // must press Continue again to preview that file.
        return result == ContentDialogResult.Primary;
    }

    private async Task ShowActivationSuccessAsync(EntitlementSnapshot result)
    {
        // The Beta edition gets its own fixed text, and other editions show their edition name.
        var isBetaActivation = result.Edition == EntitlementEdition.Beta;
        await new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = isBetaActivation ? "NorraVio Beta activated" : "NorraVio license activated",
            Content = new TextBlock
            {
                Text = isBetaActivation
                    ? "Beta access is valid through 31 December 2026.\nNo online license verification is required."
                    : $"Edition: {result.Edition}\nOffline activation succeeded.",
                TextWrapping = TextWrapping.Wrap
            },
            CloseButtonText = "Continue"
        }.ShowAsync();
    }

    /// <summary>
    /// Clears sensitive onboarding fields once the decision is persisted.
    /// </summary>
    private void ClearActivationInput()
    {
        ActivationCodeBox.Text = string.Empty;
        OfflineEntitlementPathBox.Text = string.Empty;
    }

    private bool ApplyTeachingData()
    {
        // Three branches: restore the latest verified backup, create a new database, or import an
        // existing file. Restore and import share the finishing calls at the end; create finishes
        // through its callbacks and returns early.
        if (RestoreTeachingDataOption.IsChecked == true)
        {
            var profile = _bootstrapStore.GetDefaultDataProfile();
            if (profile is null)
            {
                ShowError("No teaching-data profile is available for backup recovery.");
                return false;
            }
            // Restore needs both a default data profile and a verified backup for that profile's
            // logical database id. Either one missing stops the step with a message.
            var backup = _databaseBackups.GetLatestValidatedBackup(profile.LogicalDatabaseId);
            if (backup is null)
            {
                ShowError("No verified local backup is available for this teaching database.");
                return false;
            }
            _databaseBackups.Restore(backup, profile);
        }
        else if (CreateTeachingDataOption.IsChecked == true)
        {
            // The old path is kept so a failed creation can point the app back at it before the
            // exception goes on to Continue's error handler.
            var previousConfiguredPath = App.TeachingDatabasePath;
            try
            {
                ExplicitTeachingDatabaseCreation.Create(
                    _bootstrapStore,
                    _teachingData,
                    ApplicationDataPaths.DefaultTeachingDatabasePath,
                    created => { App.ReconfigureTeachingDatabasePath(created.DatabasePath); ((App)Microsoft.UI.Xaml.Application.Current).CompleteTeachingDataInitialization(false); },
                    () => ((App)Microsoft.UI.Xaml.Application.Current).RecordTeachingDataReadiness());
            }
            catch
            {
                App.ReconfigureTeachingDatabasePath(previousConfiguredPath);
                throw;
            }
            return true;
        }
        else
        {
            // Import needs an existing file. The copy goes to the configured managed path, named
            // after the source file without its extension.
            var path = TeachingDataPathBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                ShowError("Select an existing NorraVio database.");
                return false;
            }
            _teachingData.ImportToManagedPath(path, App.TeachingDatabasePath, Path.GetFileNameWithoutExtension(path), true);
        }

        ((App)Microsoft.UI.Xaml.Application.Current).CompleteTeachingDataInitialization(true);
        // Recovery entries for the database are marked complete only after restore or import
        // succeeded.
        _bootstrapStore.CompleteRecoveryEntries("Database");
        return true;
    }

    /// <summary>
    /// Reads the chosen AI mode. Automatic and manual setups open helper windows and return false
    /// until their completion callbacks set the matching flag, so the user presses Continue again
    /// afterwards.
    /// </summary>
    private async Task<bool> ApplyAiSetupDecisionAsync()
    {
        var mode = WithoutEldeNorOption.IsChecked == true
            ? "WithoutEldeNor"
            : ManualSetupOption.IsChecked == true
                ? "Manual"
                : "Automatic";

        if (mode == "Automatic" && !await RunProfileSetupAsync()) return false;
        if (mode == "Manual" && !await RunManualSetupAsync()) return false;

        // Gate on the mode and the manual-completion flag before the choice and the models folder
        // are saved to the flow.
        if (!ManualAiSetupReadiness.IsReady(mode, _manualSetupCompleted))
        {
            ShowError("Manual AI setup must be verified and saved before continuing.");
            return false;
        }

        _flow = _coordinator.UpdateSelection(
            _flow,
            modelFolder: ApplicationDataPaths.ModelsDirectory,
            setupMode: mode);
        return true;
    }

    /// <summary>
    /// Opens, or brings forward, the manual AI setup window and keeps the step open. It returns
    /// true only once that window has reported a verified, saved configuration.
    /// </summary>
    private Task<bool> RunManualSetupAsync()
    {
        if (_isClosed) return Task.FromResult(false);
        if (_manualSetupCompleted) return Task.FromResult(true);

        if (_manualSetupWindow is null)
        {
            // Both callbacks can arrive off the UI thread. They are queued to this window's
            // dispatcher, and _isClosed is checked both before queueing and when they run, because
            // the window may close in between.
            _manualSetupWindow = new ManualAiSetupWindow(
                progress =>
                {
                    if (_isClosed) return;
                    _ = DispatcherQueue.TryEnqueue(() =>
                    {
                        if (_isClosed) return;
                        ClearError();
                        StepDescription.Text = progress;
                    });
                },
                () =>
                {
                    if (_isClosed) return;
                    _ = DispatcherQueue.TryEnqueue(() =>
                    {
                        if (_isClosed) return;
                        // Completion clears the window reference, so a later Continue sees the
                        // completed flag instead of reopening a window.
                        _manualSetupCompleted = true;
                        _manualSetupWindow = null;
                        ClearError();
                        StepDescription.Text = "Manual Text AI is verified and saved. Continue to finish NorraVio setup.";
                    });
                });
            // Closing without completion also drops the reference, so the next Continue opens a
            // fresh window.
            _manualSetupWindow.Closed += (_, _) => _manualSetupWindow = null;
            _manualSetupWindow.Activate();
        }

        _manualSetupWindow.Activate();
        ShowError("Complete and save the manual Text AI configuration, or cancel to return to this choice.");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Opens the AI installation manager for the default pipeline and keeps the step open. Its
    /// success callback sets the automatic-setup flag, and its other callback switches to the
    /// manual setup window.
    /// </summary>
    private Task<bool> RunProfileSetupAsync()
    {
        if (_automaticSetupCompleted) return Task.FromResult(true);

        AiInstallationManagerWindowHost.Show(
            default(AiPipelineKind?),
            _ =>
            {
                if (_isClosed) return Task.CompletedTask;
                // The flag is set directly in the callback, while the text update is queued to the
                // UI thread.
                _automaticSetupCompleted = true;
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_isClosed) return;
                    ClearError();
                    StepDescription.Text = "EldeNor is ready. Continue with the remaining NorraVio setup.";
                });
                return Task.CompletedTask;
            },
            () => _ = RunManualSetupAsync());
        ShowError("Complete the recommended eldeNor installation, then return here and select Continue.");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Formats a byte count with binary units up to TB. Example: 1536 gives 1.5 after one division,
    /// shown as "1.5 KB". Values over 1024 TB stay in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        var value = (double)bytes;
        var unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
        return $"{value:0.##} {units[unit]}";
    }

    private bool ApplyPersonalization()
    {
        // Subjects are comma-separated. Blank entries are dropped and duplicates are removed
        // ignoring case, so "Math, math, ,Art" gives Math and Art.
        var subjectIds = (SubjectsBox.Text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (subjectIds.Length > 3)
        {
            ShowError("Select at most three subjects.");
            return false;
        }

        // Any unselected box becomes an empty string before the consistency checks.
        var countryName = CountryBox.SelectedItem as string ?? string.Empty;
        var regionName = RegionBox.SelectedItem as string ?? string.Empty;
        var schoolType = SchoolTypeBox.SelectedItem as string ?? string.Empty;
        if (!_institutions.IsValidRegion(countryName, regionName) ||
            !_institutions.IsValidSchoolType(countryName, regionName, schoolType))
        {
            // A mismatch throws instead of showing a message, so Continue's handler shows its
            // generic error text.
            throw new InvalidOperationException("The school metadata does not belong to the selected country.");
        }

        ApplicationLifecycleDiagnostics.Write(
            "personalization-persistence-begin",
            step: subjectIds.Length.ToString());
        _personalization.Apply(new PersonalizationRequest
        {
            DisplayName = DisplayNameBox.Text,
            CountryCode = _institutions.GetCountryCode(countryName),
            CountryName = countryName,
            RegionCode = _institutions.GetRegionCode(countryName, regionName),
            RegionName = regionName,
            SchoolType = schoolType,
            SubjectIds = subjectIds,
            CreateStarterClassrooms = CreateClassroomsCheckBox.IsChecked == true
        });
        ApplicationLifecycleDiagnostics.Write("personalization-persistence-end");
        return true;
    }

    /// <summary>
    /// Fills the country list once, then refreshes the dependent lists. A load failure shows a
    /// status message and is rethrown to whoever called RenderStep.
    /// </summary>
    private void LoadWorldMetadata()
    {
        try
        {
            if (CountryBox.ItemsSource is null)
            {
                CountryBox.ItemsSource = _institutions.GetCountries();
            }
            RefreshWorldMetadata();
        }
        catch (Exception ex)
        {
            ApplicationLifecycleDiagnostics.Write("world-metadata-load-failed", exception: ex);
            WorldMetadataStatus.Text = "World Database could not be loaded. Restore the bundled metadata and retry this step.";
            throw;
        }
    }

    private void CountryBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshWorldMetadata();

    private void RegionBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshWorldMetadata();

    private void SchoolTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshSubjectHints();

    /// <summary>
    /// Rebuilds the region and school-type lists from the selected country and region, keeping
    /// earlier selections only if they are still offered. The null check returns early while the
    /// status element is not yet assigned.
    /// </summary>
    private void RefreshWorldMetadata()
    {
        if (_refreshingWorldMetadata || _isClosed || WorldMetadataStatus is null) return;
        _refreshingWorldMetadata = true;
        try
        {
            var countryName = CountryBox.SelectedItem as string;
            var regionName = RegionBox.SelectedItem as string;
            var schoolType = SchoolTypeBox.SelectedItem as string;

            var authorities = _institutions.GetAuthoritiesForCountry(countryName);
            RegionBox.ItemsSource = authorities;
            // Assigning a new ItemsSource can reset the selection, so the region captured above is
            // restored only if it is in the new list.
            RegionBox.SelectedItem = regionName is not null && authorities.Contains(regionName) ? regionName : null;

            var institutionTypes = _institutions.GetInstitutionTypes(countryName, RegionBox.SelectedItem as string);
            SchoolTypeBox.ItemsSource = institutionTypes;
            SchoolTypeBox.SelectedItem = schoolType is not null && institutionTypes.Contains(schoolType) ? schoolType : null;

            // The warning appears only when a country is chosen and either dependent list is
            // empty.
            WorldMetadataStatus.Text = countryName is not null && (authorities.Count == 0 || institutionTypes.Count == 0)
                ? "The World Database has limited school metadata for this country. Unavailable fields may remain empty."
                : string.Empty;
            RefreshSubjectHints();
        }
        finally { _refreshingWorldMetadata = false; }
    }

    private void RefreshSubjectHints()
    {
        if (_isClosed || SubjectsBox is null || SchoolTypeBox is null) return;
        // Shows up to three suggested subjects as placeholder text, or a plain hint when there are
        // none. It never fills in the box itself.
        var subjects = _institutions.GetSubjectSuggestions(
            CountryBox.SelectedItem as string,
            RegionBox.SelectedItem as string,
            SchoolTypeBox.SelectedItem as string);
        SubjectsBox.PlaceholderText = subjects.Count == 0
            ? "Separate subject names with commas"
            : string.Join(", ", subjects.Take(3));
    }

    /// <summary>
    /// Hides every panel, then shows the progress, the button labels and the single panel that
    /// matches the current step. Unlisted step kinds get the recovery panel.
    /// </summary>
    private void RenderStep()
    {
        HidePanels();
        var step = _flow.CurrentStep;
        // The index is clamped into the step list. Example: 5 steps at index 2 give "Step 3 of 5"
        // and progress 0.6, while an out-of-range index 7 shows "Step 5 of 5".
        var displayIndex = Math.Clamp(_flow.CurrentStepIndex, 0, Math.Max(0, _flow.Steps.Count - 1));
        ProgressText.Text = _flow.Steps.Count == 0 ? "Recovery" : $"Step {Math.Min(displayIndex + 1, _flow.Steps.Count)} of {_flow.Steps.Count}";
        SetupProgress.Value = _flow.Steps.Count == 0 ? 0 : (double)Math.Min(displayIndex + 1, _flow.Steps.Count) / _flow.Steps.Count;
        BackButton.IsEnabled = _flow.CanGoBack;
        // The cancel label is reset on every render because the teaching-data recovery step
        // changes it to "Exit".
        CancelButton.Content = "Finish later";
        NextButton.Content = step == StartupStepKind.Completion ? "Open NorraVio" : "Continue";

        switch (step)
        {
            case StartupStepKind.WelcomeAndEditionSelection:
            case StartupStepKind.EntitlementAttention:
                StepTitle.Text = step == StartupStepKind.EntitlementAttention ? "Unlock your NorraVio" : "Welcome and edition";
                StepDescription.Text = "Start with the free edition or enter a license you already have.";
                EditionPanel.Visibility = Visibility.Visible;
                break;
            case StartupStepKind.TeachingDataCreateOrImport:
            case StartupStepKind.TeachingDataRecovery:
                StepTitle.Text = step == StartupStepKind.TeachingDataRecovery ? "Restore access to teaching data" : "Teaching data";
                StepDescription.Text = step == StartupStepKind.TeachingDataRecovery
                    ? "Find another database, restore the latest verified local backup, or explicitly create new data. Existing files are never replaced automatically."
                    : "Create a new local teaching database or import an existing portable database.";
                TeachingDataPanel.Visibility = Visibility.Visible;
                CancelButton.Content = step == StartupStepKind.TeachingDataRecovery ? "Exit" : "Finish later";
                break;
            case StartupStepKind.AiProfileSetup:
            case StartupStepKind.ValidateManualAiSetup:
                StepTitle.Text = step == StartupStepKind.ValidateManualAiSetup ? "Validate the existing manual AI setup" : "EldeNor setup";
                StepDescription.Text = "Set up eldeNor automatically, choose your own local or external setup, or continue and configure AI later.";
                AiSetupPanel.Visibility = Visibility.Visible;
                // The manual-validation step preselects the manual option so Continue goes
                // straight to the manual setup path.
                if (step == StartupStepKind.ValidateManualAiSetup) ManualSetupOption.IsChecked = true;
                break;
            case StartupStepKind.TeacherPersonalization:
                StepTitle.Text = "Personalization";
                StepDescription.Text = "Optionally create up to three starter classrooms. Imported databases do not require this step.";
                PersonalizationPanel.Visibility = Visibility.Visible;
                // Personalization is the only step that loads metadata while rendering, so a
                // metadata failure surfaces here.
                LoadWorldMetadata();
                break;
            case StartupStepKind.Completion:
                StepTitle.Text = "Ready to open NorraVio";
                StepDescription.Text = "Your explicit setup choices have been saved.";
                CompletionPanel.Visibility = Visibility.Visible;
                break;
            case StartupStepKind.ResumeInterruptedOperation:
                StepTitle.Text = "Resume interrupted setup";
                StepDescription.Text = "The persisted operation remains recoverable. Continue to open the Installation Manager without changing active or manual assets.";
                RecoveryPanel.Visibility = Visibility.Visible;
                break;
            default:
                StepTitle.Text = "Startup recovery";
                StepDescription.Text = "NorraVio requires a safe recovery decision before normal startup.";
                RecoveryPanel.Visibility = Visibility.Visible;
                break;
        }
    }

    private void HidePanels()
    {
        RecoveryPanel.Visibility = Visibility.Collapsed;
        EditionPanel.Visibility = Visibility.Collapsed;
        TeachingDataPanel.Visibility = Visibility.Collapsed;
        AiSetupPanel.Visibility = Visibility.Collapsed;
        PersonalizationPanel.Visibility = Visibility.Collapsed;
        CompletionPanel.Visibility = Visibility.Collapsed;
    }

    private async Task<string?> PickFileAsync(params string[] extensions)
        => await WindowFilePickerService.PickFileAsync(this, extensions);

    private void ClearError() => ErrorText.Text = string.Empty;

    private void ShowError(string message) => ErrorText.Text = message;

    /// <summary>
    /// Maps exceptions to fixed user-facing texts. IOException also covers its subclasses such as
    /// missing files. Anything unmapped gets the generic message.
    /// </summary>
    private static string SafeMessage(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "The selected location is not writable.",
        IOException => "The selected file or location is currently unavailable.",
        InvalidDataException => "The selected file does not contain a usable NorraVio database.",
        _ => "The setup step could not be completed. No existing data was deleted."
    };
}
