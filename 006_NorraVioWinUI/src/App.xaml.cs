/*
 * Starts and shuts down the WinUI application. The constructor checks the public beta guard,
 * prepares the teaching database and bootstrap store, builds the service container, runs
 * student-data migration when needed and binds the student vault, publishing the results through
 * static properties such as Services and TeachingDatabasePath. OnLaunched then sets up AI
 * configuration and the runtime, handles command-line diagnostic runs, and opens either the
 * onboarding window or the main window from the startup assessment. ValidateBetaSessionAsync is
 * checked again after each await, because time passes there. Once it fails, it replaces every
 * window with the beta expiry window and runs the same shutdown path that closing the main window
 * uses. The constructor must finish building Services before any launch, window or teaching-data
 * method runs.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using NorraVio.Database;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.ViewModels;
using NorraVio.Repositories;
using NorraVio.WinUI.Views;
using NorraVio.Persistence.Repositories;

namespace NorraVio.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// The window currently in front: onboarding, main or beta expiry window. ApplyThemePreference
    /// and TryGetWindow read it, so each window switch reassigns it before doing anything else.
    /// </summary>
    public static Window? CurrentWindow { get; private set; }
    /// <summary>
    /// Set once, when OpenMainWindowAsync builds the main window. Unlike CurrentWindow, showing the
    /// expiry window does not replace it.
    /// </summary>
    public static MainWindow? MainWindow { get; private set; }

    /// <summary>
    /// Finds the app window whose content is shown in the given XamlRoot.
    /// </summary>
    public static bool TryGetWindow(XamlRoot? xamlRoot, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Window? window)
    {
        // Tries CurrentWindow first, then MainWindow. A null xamlRoot matches nothing, so the
        // method returns false. When both slots hold the main window, either match yields the same
        // object.
        window = new Window?[] { CurrentWindow, MainWindow }
            .FirstOrDefault(candidate => xamlRoot is not null && candidate?.Content?.XamlRoot == xamlRoot);
        return window is not null;
    }

    /// <summary>
    /// Matching trims the value and ignores case, so " Dark " gives ElementTheme.Dark. Null, empty
    /// or any other text gives ElementTheme.Default.
    /// </summary>
    public static void ApplyThemePreference(string? preference)
    {
        // With no window, or content that is not a FrameworkElement, the preference is dropped
        // silently. This is why OpenMainWindowAsync sets CurrentWindow before it calls this
        // method.
        if (CurrentWindow?.Content is not FrameworkElement root)
        {
            return;
        }

        root.RequestedTheme = preference?.Trim().ToLowerInvariant() switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    /// <summary>
    /// The main window once built. Later OpenMainWindowAsync calls reuse it, and the beta expiry
    /// transition clears it.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// The onboarding window while it is shown. It is cleared when the main window becomes
    /// home-ready or when the beta expires.
    /// </summary>
    private Window? _startupWindow;
    /// <summary>
    /// Holds the result of database preparation. The constructor replaces it once with updated
    /// startup evidence, and OnLaunched reads it again for the assessment-phase decision.
    /// </summary>
    private readonly NorraVio.WinUI.Services.Startup.ApplicationStartupPreparation _startupPreparation;
    /// <summary>
    /// Created by the static initializer, so it exists before the constructor runs. It keeps its
    /// observations in a JSON file under the application data folder and logs through the static
    /// WriteStartupStage.
    /// </summary>
    public static NorraVio.WinUI.Services.Startup.PublicBetaGuard BetaGuard { get; }
        = new(
            NorraVio.WinUI.Services.Startup.PublicBetaPolicy.Current,
            new NorraVio.WinUI.Services.Startup.SystemBetaClock(),
            new NorraVio.WinUI.Services.Startup.FileBetaObservationStore(
                ApplicationDataPaths.GetPath("Application", "public-beta-observation.json")),
            static message => WriteStartupStage(message));
    /// <summary>
    /// Set from the first validation in the constructor and set to true by
    /// ValidateBetaSessionAsync. Nothing here sets it back to false, so a blocked session stays
    /// blocked until the process ends.
    /// </summary>
    public static bool BetaBlocked { get; private set; }
    /// <summary>
    /// Created only for public beta builds. It re-runs validation every 30 seconds and is stopped
    /// on the expiry transition.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _betaTimer;
    /// <summary>
    /// A non-null value means the expiry transition has already started. Later validations return
    /// false at once instead of starting it again.
    /// </summary>
    private NorraVio.WinUI.Views.Windows.BetaExpiryWindow? _expiryWindow;
    /// <summary>
    /// Keeps the WaitForHomeAsync task, so a repeat OpenMainWindowAsync call awaits the same
    /// readiness instead of starting a new wait.
    /// </summary>
    private Task? _mainWindowReady;
    /// <summary>
    /// One three-second budget that MainWindow_Closed splits between the draft flush and the AI
    /// runtime shutdown. It also limits runtime shutdown on beta expiry when no main window exists.
    /// </summary>
    private static readonly TimeSpan RuntimeShutdownTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Stays null when the beta guard blocks the constructor, which is why ValidateBetaSessionAsync
    /// reaches it only through null checks.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }
    /// <summary>
    /// Empty until preparation chooses the database. ReconfigureTeachingDatabasePath replaces it
    /// with a full path.
    /// </summary>
    public static string TeachingDatabasePath { get; private set; } = string.Empty;

    public App()
    {
        // The exception handlers are registered before XAML initialization and the beta check, so
        // failures in either are still recorded.
        ApplicationLifecycleDiagnostics.Write("app-start");
        TaskScheduler.UnobservedTaskException += static (_, args) => ApplicationLifecycleDiagnostics.Write("unobserved-task-exception", exception: args.Exception);
        AppDomain.CurrentDomain.UnhandledException += static (_, args) => ApplicationLifecycleDiagnostics.Write("fatal-managed-exception", null, null, args.IsTerminating.ToString(), exception: args.ExceptionObject as Exception);
        WriteStartupStage("constructor-entered");
        UnhandledException += App_UnhandledException;
        // A second AppDomain handler writes the exception chain to the runtime diagnostics log as
        // well; both handlers fire for the same exception.
        AppDomain.CurrentDomain.UnhandledException += static (_, args) =>
            LlamaRuntimeDiagnostics.Write(
                "application-unhandled-exception",
                new { isTerminating = args.IsTerminating, exceptions = LlamaRuntimeDiagnostics.ExceptionChain(args.ExceptionObject as Exception) });
        InitializeComponent();
        WriteStartupStage("xaml-initialized");
        WriteStartupStage($"release-channel-{BetaGuard.Policy.Channel}");
        // A refused beta ends the constructor here, before any service or database work. Services
        // stays null, and the first ValidateBetaSessionAsync call in OnLaunched sees BetaBlocked
        // and shows the expiry window.
        BetaBlocked = !BetaGuard.Validate().MayUseApplication;
        if (BetaBlocked)
        {
            return;
        }
        // These process-wide switches are set before services are registered, so anything that
        // reads them during construction sees these values.
        AppContext.SetSwitch("NorraVio.EnableMaterialPromptProfiles", true);
        AppContext.SetSwitch("NorraVio.EnableCreateTextPromptProfile", true);
        AppContext.SetSwitch("NorraVio.EnableFillInTheGapPromptProfile", true);
        AppContext.SetSwitch("NorraVio.EnablePromptProfileComparisonDiagnostics", false);

        var services = new ServiceCollection();
        var earlyBootstrap = new ApplicationBootstrapStore();
        // Both file checks run before Initialize, because initialization or preparation may create
        // these files. The evidence must describe what existed when the process started.
        var databaseWasPresentBeforeStartup = File.Exists(earlyBootstrap.StorePath);
        var vaultWasPresentBeforeStartup = File.Exists(StudentDataVault.GetDefaultDatabasePath());
        var bootstrapInitialization = earlyBootstrap.Initialize();
        WriteStartupStage($"bootstrap-{bootstrapInitialization.State}");
        // The installation and default-profile flags count only when the bootstrap store reached
        // Ready. Any other state records them as false, even if partial data can be read.
        var startupProcessEvidence = new StartupProcessEvidence(
            databaseWasPresentBeforeStartup,
            bootstrapInitialization.State == BootstrapState.Ready
                && earlyBootstrap.GetInstallation() is not null,
            bootstrapInitialization.State == BootstrapState.Ready
                && earlyBootstrap.GetDefaultDataProfile() is not null,
            false,
            false,
            null,
            vaultWasPresentBeforeStartup);
        // A pending database relocation is recovered before preparation, so preparation reads the
        // database location that results from it.
        if (bootstrapInitialization.State == BootstrapState.Ready)
        {
            TeachingDatabaseRelocationService.RecoverPending(earlyBootstrap);
        }

        var detectedDistribution = new NorraVio.WinUI.Services.Startup.DistributionContextService().Detect();
        WriteStartupStage($"distribution-{detectedDistribution}");

        var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        WriteStartupStage("teaching-data-authoritative-preparation-started");
        // Only the Development distribution gets the "Development" channel; every other detected
        // distribution is reported as "Stable". Preparation chooses the database path and decides
        // whether the database is usable.
        _startupPreparation = NorraVio.WinUI.Services.Startup.ApplicationStartupHost.Prepare(
            earlyBootstrap,
            AppDomain.CurrentDomain.BaseDirectory,
            detectedDistribution,
            detectedDistribution == NorraVio.WinUI.Models.Startup.DistributionState.Development
                ? "Development"
                : "Stable",
            version,
            processStartEvidence: startupProcessEvidence);
        WriteStartupStage($"teaching-data-authoritative-preparation-completed-{_startupPreparation.DatabaseState}");
        WriteStartupDecisionDiagnostic(
            _startupPreparation,
            "authoritative-database-preparation-completed");
        // The path is published statically before service registration, so the container and the
        // later initialization methods all work against the same file.
        var exclusiveDatabasePath = _startupPreparation.TeachingDatabasePath;
        TeachingDatabasePath = exclusiveDatabasePath;
        var teachingDatabaseUsable = _startupPreparation.DatabaseUsable;
        WriteStartupStage($"teaching-database-authoritative-result-{_startupPreparation.DatabaseState}");
        WinUIServiceRegistry.AddSoldeRenServices(
            services,
            exclusiveDatabasePath,
            earlyBootstrap,
            _startupPreparation.StartupEvidence);
        Services = services.BuildServiceProvider();
        WriteStartupStage("services-built");
        // A failed retry of pending cloud copies is discarded, so backup problems cannot stop
        // startup.
        try
        {
            Services.GetRequiredService<ICloudBackupService>().RetryPendingCopies();
        }
        catch (Exception)
        {
        }
        // Migration runs only when preparation reported MigrationRequired and also returned an
        // active profile. A null result from the gate throws and aborts the constructor.
        // Afterwards the database counts as usable only for Completed or NotRequired.
        if (_startupPreparation.DatabaseState == TeachingDatabaseStartupState.MigrationRequired
            && _startupPreparation.ActiveProfile is { } legacyProfile)
        {
            var migration = Services!.GetRequiredService<StudentDataBoundaryMigrationService>();
            var vault = Services.GetRequiredService<IStudentDataVault>();
            var migrationResult = StudentDataBoundaryStartupGate.RecoverIfRequired(
                earlyBootstrap,
                legacyProfile,
                vault,
                migration) ?? throw new InvalidOperationException(
                    "The legacy startup profile no longer requires boundary migration.");
            teachingDatabaseUsable = migrationResult.State is StudentDataBoundaryMigrationState.Completed
                or StudentDataBoundaryMigrationState.NotRequired;
        }

        // The vault binding outcome and a fresh vault file check are written into copies of the
        // preparation records, since with-expressions leave the originals unchanged.
        var studentVaultReady = InitializeFoundationalStorage(teachingDatabaseUsable);
        _startupPreparation = _startupPreparation with
        {
            StartupEvidence = _startupPreparation.StartupEvidence with
            {
                VaultExistsAfterStartup = File.Exists(StudentDataVault.GetDefaultDatabasePath()),
                DatabaseVaultBindingVerified = studentVaultReady
            }
        };
        WriteStartupDecisionDiagnostic(_startupPreparation, "initialization-completed");
        // Incomplete vault activation is recovered even when the teaching database is unusable;
        // its errors are discarded.
        RecoverStudentVaultActivation();
        // The consistency inspection needs a usable teaching database, so it is skipped otherwise.
        if (teachingDatabaseUsable)
        {
            RunStudentDataConsistencyStartupCheck();
        }

        // App services are initialized before the protected-content adapter starts raising events.
        WinUIAppServices.Initialize(Services);
        InitializeProtectedContentLifecycle();
        WriteStartupStage("constructor-ready");
    }

    /// <summary>
    /// Writes the stage to lifecycle diagnostics, then appends a line with a UTC ISO 8601 timestamp
    /// to startup.log, creating the logs folder on every call. It is static because BetaGuard's
    /// static initializer logs through it before any App instance exists.
    /// </summary>
    internal static void WriteStartupStage(string stage)
    {
        ApplicationLifecycleDiagnostics.Write(stage);
        try
        {
            var logPath = global::System.IO.Path.Combine(ApplicationDataPaths.LogsDirectory, "startup.log");
            Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(logPath)!);
            File.AppendAllText(
                logPath,
                $"{DateTimeOffset.UtcNow:O} {stage}{Environment.NewLine}");
        }
        catch
        {
            // Startup diagnostics must never mask application startup failures.
        }
    }

    /// <summary>
    /// Leaving Handled false keeps the exception unhandled, so the WinUI runtime still treats it as
    /// fatal after both diagnostic writes.
    /// </summary>
    private static void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
    {
        ApplicationLifecycleDiagnostics.Write("xaml-unhandled-exception", exception: args.Exception);
        args.Handled = false;
        LlamaRuntimeDiagnostics.Write(
            "ui-unhandled-exception",
            new { exceptions = LlamaRuntimeDiagnostics.ExceptionChain(args.Exception) });
    }

    /// <summary>
    /// Returns true only when the teaching data is usable and the vault binding succeeds. A
    /// successful binding also writes the installation-ready marker with the same channel rule as
    /// the constructor. Without teaching data it returns false and skips the schema backfill.
    /// </summary>
    private static bool InitializeFoundationalStorage(bool hasTeachingData)
    {
        var studentVaultReady = false;
        var studentVault = Services!.GetRequiredService<IStudentDataVault>();
        if (hasTeachingData)
        {
            var activationTransfer = Services.GetRequiredService<IStudentVaultTransferService>();
            var bindingResult = activationTransfer.EnsureStartupBinding();
            studentVaultReady = bindingResult.Success;
            if (bindingResult.Success)
            {
                var distribution = new NorraVio.WinUI.Services.Startup.DistributionContextService().Detect();
                NorraVio.WinUI.Services.Startup.ApplicationStartupHost.MarkInstallationReady(
                    Services.GetRequiredService<NorraVio.WinUI.Services.Startup.IApplicationBootstrapStore>(),
                    distribution,
                    distribution == NorraVio.WinUI.Models.Startup.DistributionState.Development
                        ? "Development"
                        : "Stable",
                    typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0.0");
                WriteStartupStage("installation-ready-marker-written");
            }
        }
        var licensingUnavailable = !Services!.GetRequiredService<ILocalMachineRuntimeStore>().IsAvailable;
        if (!hasTeachingData)
        {
            return studentVaultReady;
        }
        try
        {
            // Errors from the schema backfill are discarded, so they do not block startup.
            Services.GetRequiredService<ContextSourceRepresentationRepository>().EnsureSchemaAndBackfill();
        }
        catch (Exception)
        {
        }

        return studentVaultReady;
    }

    private static void WriteStartupDecisionDiagnostic(
        NorraVio.WinUI.Services.Startup.ApplicationStartupPreparation preparation,
        string phase,
        string? classification = null)
    {
        var evidence = preparation.StartupEvidence;
        var missingExistingDatabase = evidence.SuccessfulInstallationMarkerExistedAtProcessStart
            && !preparation.DatabaseUsable;
        var missingNewDatabase = preparation.DatabaseCreatedDuringPreparation
            && !evidence.LegacyDatabaseFound
            && preparation.ActiveProfile is null
            && !evidence.SuccessfulInstallationMarkerExistedAtProcessStart;
        var recoveryReason = missingExistingDatabase
            ? "existing-installation-missing-database"
            : missingNewDatabase ? "new-installation-missing-database" : null;
        var category = classification;
        category ??= preparation.HasUsableTeachingDataProfile
            ? preparation.StartupEvidence.HasPreviousSuccessfulInstallation
                ? "ESTABLISHED_INSTALL"
                : "TRUE_FIRST_RUN"
            : preparation.StartupEvidence.HasPreviousSuccessfulInstallation
                ? "DATABASE_RECOVERY"
                : "TRUE_FIRST_RUN";
        _ = phase;
    }

    private static string YesNo(bool value) => value ? "yes" : "no";
    private static string FormatNullable(bool? value) => value is null ? "unknown" : YesNo(value.Value);

    /// <summary>
    /// Any failure while recovering a half-finished vault activation is discarded.
    /// </summary>
    private static void RecoverStudentVaultActivation()
    {
        try
        {
            Services!.GetRequiredService<IStudentVaultTransferService>().RecoverIncompleteActivation();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Subscribes before Start, so the first protective event already locks the protected-content
    /// session with the reason the adapter reports.
    /// </summary>
    private static void InitializeProtectedContentLifecycle()
    {
        var adapter = Services!.GetRequiredService<IProtectedContentLifecycleAdapter>();
        adapter.ProtectiveEvent += async (_, reason) =>
        {
            var service = Services!.GetRequiredService<IProtectedContentSessionService>();
            await service.LockAsync(reason);
        };
        adapter.Start();
    }

    /// <summary>
    /// The AI repository reset runs only after machine configuration succeeds. Every exception from
    /// either step is discarded, so launch goes on without AI setup.
    /// </summary>
    private static async Task InitializeMachineAiConfigurationAsync()
    {
        try
        {
            var result = await Services!.GetRequiredService<IMachineAiConfigurationService>().InitializeAsync();
            if (result.Success)
            {
                await Services!.GetRequiredService<IAiRepositoryV2ResetService>().ExecuteAsync();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs the startup-mode vault inspection. The constructor and
    /// CompleteTeachingDataInitialization both call it; its errors are discarded.
    /// </summary>
    private static void RunStudentDataConsistencyStartupCheck()
    {
        try
        {
            Services!.GetRequiredService<StudentDataVaultConsistencyService>().Inspect(StudentDataVaultDiagnosticMode.Startup);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The beta check comes before anything else and again after each long await, because the
    /// policy can expire while work is pending. The 30-second timer covers the time after launch
    /// for public beta builds.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (!await ValidateBetaSessionAsync()) return;
        if (BetaGuard.Policy.IsPublicBeta)
        {
            _betaTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
            _betaTimer.Interval = TimeSpan.FromSeconds(30);
            _betaTimer.Tick += async (_, _) => await ValidateBetaSessionAsync();
            _betaTimer.Start();
        }
        WriteStartupStage("launch-entered");
        WriteStartupStage("machine-ai-initialization-started");
        await InitializeMachineAiConfigurationAsync();
        if (!await ValidateBetaSessionAsync()) return;
        WriteStartupStage("machine-ai-initialization-completed");
        try
        {
            // A failed runtime ownership reconciliation is logged with its exception chain, and
            // launch continues.
            await Services!.GetRequiredService<ILlamaCppRuntimeService>().ReconcileOwnershipAsync();
        }
        catch (Exception exception)
        {
            LlamaRuntimeDiagnostics.Write(
                "startup-runtime-reconciliation-failed",
                new { exceptions = LlamaRuntimeDiagnostics.ExceptionChain(exception) });
        }

        // When the command line asks for a runtime diagnostic, the process runs it and exits with
        // code 0 on success or 1 on failure, without opening any window.
        var diagnosticCommand = AiRuntimeStartupService.ParseDiagnosticCommand(
            global::System.Environment.GetCommandLineArgs());
        if (diagnosticCommand != RuntimeSelectionDiagnosticCommand.None)
        {
            var diagnosticResult = await Services!.GetRequiredService<AiRuntimeStartupService>().RunDiagnosticCommandAsync(diagnosticCommand);
            global::System.Environment.ExitCode = diagnosticResult.Success ? 0 : 1;
            Exit();
            return;
        }

        try
        {
            WriteStartupStage("startup-assessment-started");
            var assessment = await Services.GetRequiredService<IStartupAssessmentService>().AssessAsync();
            if (!await ValidateBetaSessionAsync()) return;
            WriteStartupStage("startup-assessment-completed");
            // An empty list of required steps means onboarding is skipped. In public beta builds
            // the edition and steps are logged, for example "steps-A,B".
            var plan = Services.GetRequiredService<IStartupRoutePlanner>().Plan(assessment);
            if (BetaGuard.Policy.IsPublicBeta)
            {
                WriteStartupStage($"public-beta-startup-entitlement-{assessment.Entitlement.Edition}-steps-{string.Join(',', plan.RequiredSteps)}");
            }
            WriteStartupDecisionDiagnostic(
                _startupPreparation,
                "assessment-completed",
                plan.RequiredSteps.Contains(StartupStepKind.TeachingDataRecovery)
                    ? "DATABASE_RECOVERY"
                    : _startupPreparation.StartupEvidence.HasPreviousSuccessfulInstallation
                        ? "ESTABLISHED_INSTALL"
                        : "TRUE_FIRST_RUN");
            WriteStartupStage($"startup-route-{plan.RequiredSteps.Count}");
            // Any required step opens the onboarding window instead of the main window and
            // returns. OpenMainWindowAsync can later close that window when it is passed in.
            if (plan.RequiredSteps.Count > 0)
            {
                WriteStartupStage("onboarding-construction-started");
                _startupWindow = new NorraVio.WinUI.Views.Windows.StartupOnboardingWindow(plan);
                _startupWindow.Activated += BetaWindow_Activated;
                WriteStartupStage("onboarding-construction-completed");
                CurrentWindow = _startupWindow;
                _startupWindow.Activate();
                WriteStartupStage("onboarding-window-activated");
                return;
            }
        }
        catch (Exception exception)
        {
            WriteStartupStage($"startup-assessment-failed-{exception.GetType().Name}");
        }
        await OpenMainWindowAsync();
    }

    /// <summary>
    /// The first call builds the main window; later calls only reactivate it. CurrentWindow is set
    /// before the theme is applied, because ApplyThemePreference does nothing without it. The
    /// home-ready wait starts before Activate so it cannot miss readiness. A passed onboarding
    /// window closes only after home is ready, which keeps a window visible throughout.
    /// </summary>
    internal async Task OpenMainWindowAsync(Window? startupWindow = null)
    {
        if (!await ValidateBetaSessionAsync()) return;
        if (_window is null)
        {
            ApplicationLifecycleDiagnostics.Write("main-window-construction-begin");
            WriteStartupStage("main-window-construction-started");
            var mainWindow = new MainWindow();
            _window = mainWindow;
            CurrentWindow = mainWindow;
            MainWindow = mainWindow;
            ApplicationLifecycleDiagnostics.Write("window-created", null, null, nameof(MainWindow));
            WriteStartupStage("main-window-constructed");
            ApplyThemePreference(Services!.GetRequiredService<AppPreferencesRepository>().Get().PreferredTheme);
            mainWindow.Closed += MainWindow_Closed;
            mainWindow.Activated += BetaWindow_Activated;
            mainWindow.InitializeShell();
            _mainWindowReady = mainWindow.WaitForHomeAsync();
            ApplicationLifecycleDiagnostics.Write("main-window-activation-begin");
            mainWindow.Activate();
            ApplicationLifecycleDiagnostics.Write("main-window-activation-end");
            WriteStartupStage("main-window-activated");
        }
        else
        {
            _window.Activate();
        }
        if (_mainWindowReady is not null)
        {
            await _mainWindowReady;
        }
        if (!await ValidateBetaSessionAsync()) return;
        ApplicationLifecycleDiagnostics.Write("main-window-home-ready");

        if (startupWindow is not null)
        {
            ApplicationLifecycleDiagnostics.Write("onboarding-close-requested");
            startupWindow.Close();
            ApplicationLifecycleDiagnostics.Write("onboarding-close-returned");
        }
        // Cleared even when no window was passed, so an expiry transition does not hide or close a
        // stale onboarding reference.
        _startupWindow = null;
        // A runtime warm load is queued only after the main window is home-ready.
        Services!.GetRequiredService<AiRuntimeStartupService>().QueueWarmLoadIfConfigured();
    }

    /// <summary>
    /// While blocked, any attempt to bring the onboarding or main window forward hides it instead.
    /// Otherwise each activation re-runs validation; deactivations are ignored.
    /// </summary>
    private async void BetaWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (BetaBlocked && sender is Window window && args.WindowActivationState != WindowActivationState.Deactivated)
        {
            window.AppWindow.Hide();
            return;
        }
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            await ValidateBetaSessionAsync();
        }
    }

    /// <summary>
    /// Returns true only while the guard permits use and no block is recorded. The first failing
    /// call runs the whole transition; later calls find _expiryWindow set and return false at once.
    /// The expiry window is activated before the other windows are hidden, so the app always keeps
    /// a visible window.
    /// </summary>
    internal async Task<bool> ValidateBetaSessionAsync()
    {
        var validity = BetaGuard.Validate();
        if (validity.MayUseApplication && !BetaBlocked) return true;
        if (_expiryWindow is not null) return false;
        BetaBlocked = true;
        _betaTimer?.Stop();
        WriteStartupStage("public-beta-expiry-transition");
        var actions = new NorraVio.WinUI.Services.Startup.BetaExpiryActions(
            new NorraVio.WinUI.Services.Startup.ProductUninstallerResolver(),
            static target =>
            {
                // Shell execution lets the target be a document, folder or link that the shell
                // opens, not only an executable.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                return Task.FromResult(true);
            },
            Exit,
            static message => WriteStartupStage(message));
        _expiryWindow = new NorraVio.WinUI.Views.Windows.BetaExpiryWindow(validity, actions);
        var normal = _window;
        var startup = _startupWindow;
        CurrentWindow = _expiryWindow;
        _expiryWindow.Activate();
        WriteStartupStage("public-beta-expiry-window-activated");
        Services?.GetService<NorraVio.WinUI.Services.AppWindowRegistry>()?.HideAllOwnedWindows();
        normal?.AppWindow.Hide();
        startup?.AppWindow.Hide();
        // Active AI generation requests are confirmed for exit and aborted before the runtime is
        // shut down.
        AiGenerationLifetime.Application.ConfirmExit();
        AiGenerationLifetime.Application.AbortActiveRequestsForExit();
        if (Services is not null)
        {
            if (normal is not null)
            {
                // Reuses the normal close path for flushing and shutdown. BetaBlocked is already
                // true, so pending context removals are skipped there, and the args are never
                // read.
                MainWindow_Closed(normal, null!);
            }
            else
            {
                // Without a main window there is no close handler to reuse, so the runtime is
                // stopped directly under the three-second limit, then protected content is locked
                // and the adapter disposed.
                using var timeout = new CancellationTokenSource(RuntimeShutdownTimeout);
                try { await Services.GetRequiredService<AiRuntimeShutdownService>().ShutdownAsync(timeout.Token); }
                catch (Exception exception)
                { WriteStartupStage($"public-beta-runtime-shutdown-failed-{exception.GetType().Name}"); }
                await Services.GetRequiredService<IProtectedContentSessionService>().LockAsync(ProtectedContentLockReason.ApplicationClosing);
                Services.GetService<IProtectedContentLifecycleAdapter>()?.Dispose();
            }
            Services.GetService<NorraVio.WinUI.Services.AppWindowRegistry>()?.RetireNormalUi();
        }
        // The handler is removed before Close, so closing does not run the shutdown sequence a
        // second time.
        if (normal is not null) { normal.Closed -= MainWindow_Closed; normal.Close(); }
        startup?.Close();
        _window = null;
        _startupWindow = null;
        return false;
    }

    /// <summary>
    /// Throws InvalidOperationException at the first unmet condition: no default profile, a
    /// different database path, a database that is not Available, no saved user profile, or a
    /// failed vault binding. Paths are compared as full paths, ignoring case, so
    /// "C:\Data\x\..\T.db" matches "c:\data\t.db". After all checks pass, the teaching context is
    /// reloaded.
    /// </summary>
    internal void VerifyOnboardingCompletion()
    {
        ApplicationLifecycleDiagnostics.Write("onboarding-completion-validation-begin");
        var bootstrap = Services!.GetRequiredService<IApplicationBootstrapStore>();
        var profile = bootstrap.GetDefaultDataProfile();
        if (profile is null
            || !string.Equals(Path.GetFullPath(profile.DatabasePath), Path.GetFullPath(TeachingDatabasePath), StringComparison.OrdinalIgnoreCase)
            || TeachingDatabaseInspector.Inspect(TeachingDatabasePath).State
                != TeachingDatabaseStartupState.Available)
        {
            throw new InvalidOperationException("The teaching database profile is not ready for onboarding completion.");
        }

        var profileRepository = Services.GetRequiredService<UserProfileRepository>();
        if (profileRepository.GetFirst() is null)
        {
            throw new InvalidOperationException("Personalization has not been persisted.");
        }

        if (!Services.GetRequiredService<IStudentVaultTransferService>().EnsureStartupBinding().Success)
        {
            throw new InvalidOperationException("The Student Vault binding is not ready.");
        }

        Services.GetRequiredService<ActiveTeachingContextService>().ReloadPersistedTeachingContext();
        ApplicationLifecycleDiagnostics.Write("onboarding-completion-validation-end");
    }

    /// <summary>
    /// A new instance starts only when the process path is known; the current window closes and the
    /// app exits either way.
    /// </summary>
    internal void RestartApplication()
    {
        var executablePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            Process.Start(new ProcessStartInfo { FileName = executablePath, UseShellExecute = true });
        }
        CurrentWindow?.Close();
        Exit();
    }

    /// <summary>
    /// Creates the database if needed, then reinitializes the vault against the current connection
    /// factory before binding. A failed binding throws before anything else runs. Passing false for
    /// recordReadiness skips the installation-ready marker, so a caller can record it later through
    /// RecordTeachingDataReadiness.
    /// </summary>
    internal void CompleteTeachingDataInitialization(bool recordReadiness = true)
    {
        SqliteDatabaseInitializer.EnsureCreated(TeachingDatabasePath);
        var bootstrap = Services!.GetRequiredService<IApplicationBootstrapStore>();
        Services.GetRequiredService<StudentDataVault>().ReinitializeForTeachingDatabase(
            Services.GetRequiredService<IDatabaseConnectionFactory>());
        var bindingResult = Services.GetRequiredService<IStudentVaultTransferService>().EnsureStartupBinding();
        if (!bindingResult.Success)
        {
            throw new InvalidOperationException("The Student Vault could not be verified and bound to the teaching database.");
        }

        try
        {
            Services.GetRequiredService<ContextSourceRepresentationRepository>().EnsureSchemaAndBackfill();
        }
        catch (Exception)
        {
        }
        RunStudentDataConsistencyStartupCheck();

        if (!recordReadiness)
        {
            return;
        }
        RecordTeachingDataReadiness();
    }

    /// <summary>
    /// The marker is written only when the profile, the Available database state and the vault
    /// binding all check out; otherwise it throws. Paths here are compared as stored strings,
    /// ignoring case but without full-path normalization.
    /// </summary>
    internal void RecordTeachingDataReadiness()
    {
        var bootstrap = Services!.GetRequiredService<IApplicationBootstrapStore>();
        var profile = bootstrap.GetDefaultDataProfile();
        if (profile is null
            || !string.Equals(profile.DatabasePath, TeachingDatabasePath, StringComparison.OrdinalIgnoreCase)
            || TeachingDatabaseInspector.Inspect(TeachingDatabasePath).State
                != TeachingDatabaseStartupState.Available
            || !Services.GetRequiredService<IStudentVaultTransferService>().EnsureStartupBinding().Success)
        {
            throw new InvalidOperationException(
                "Teaching database, profile and Vault must be verified before recording readiness.");
        }

        var distribution = new NorraVio.WinUI.Services.Startup.DistributionContextService().Detect();
        NorraVio.WinUI.Services.Startup.ApplicationStartupHost.MarkInstallationReady(
            bootstrap,
            distribution,
            distribution == NorraVio.WinUI.Models.Startup.DistributionState.Development
                ? "Development"
                : "Stable",
            typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0.0");
    }

    /// <summary>
    /// A relative path resolves against the current directory. The connection factory is
    /// reconfigured before the static path changes, so if Reconfigure throws, TeachingDatabasePath
    /// keeps its old value.
    /// </summary>
    internal static void ReconfigureTeachingDatabasePath(string databasePath)
    {
        var normalizedPath = Path.GetFullPath(databasePath);
        Services!.GetRequiredService<IReconfigurableTeachingDatabaseConnectionFactory>()
            .Reconfigure(normalizedPath);
        TeachingDatabasePath = normalizedPath;
    }

    /// <summary>
    /// Runs synchronously and blocks the calling thread for at most about the three-second budget.
    /// For example, a draft flush that takes 1.2 s leaves 1.8 s for runtime shutdown, and a flush
    /// that takes longer than 3 s leaves zero.
    /// </summary>
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        ApplicationLifecycleDiagnostics.Write("shutdown-started");
        CancellationTokenSource? shutdownCts = null;
        try
        {
            if (!BetaBlocked)
            {
                Services.GetService<ContextManagerViewModel>()?.FinalizePendingRemovals();
            }
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The flush runs on the thread pool, so its continuations do not need the UI thread
            // that this handler is blocking.
            var latestDraftFlush = Task.Run(() => Services!.GetRequiredService<DraftRecoveryStore>().FlushAsync());
            if (Task.WhenAny(latestDraftFlush, Task.Delay(RuntimeShutdownTimeout)).GetAwaiter().GetResult() == latestDraftFlush)
            {
                // Reading Exception marks a faulted flush as observed, so it does not raise
                // UnobservedTaskException later.
                _ = latestDraftFlush.Exception;
            }
            var remaining = RuntimeShutdownTimeout - stopwatch.Elapsed;
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            shutdownCts = new CancellationTokenSource(remaining);
            var shutdownTask = Task.Run(() => Services!
                .GetRequiredService<NorraVio.WinUI.Services.Ai.Runtime.AiRuntimeShutdownService>()
                .ShutdownAsync(shutdownCts.Token));
            // If shutdown finishes in time, its token source is disposed now. If not, disposal
            // waits until the shutdown task ends, so the running shutdown keeps a live token.
            if (shutdownTask.Wait(remaining))
            {
                shutdownCts.Dispose();
                shutdownCts = null;
            }
            else
            {
                var timedOutShutdownCts = shutdownCts;
                _ = shutdownTask.ContinueWith(
                    _ => timedOutShutdownCts.Dispose(),
                    TaskScheduler.Default);
                shutdownCts = null;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            try
            {
                // Always runs, even after failures above: protected content is locked, with the
                // lock awaited synchronously, and the adapter disposed. Errors here are discarded
                // so the completion marker is still written.
                Services?.GetService<IProtectedContentSessionService>()?.LockAsync(ProtectedContentLockReason.ApplicationClosing).GetAwaiter().GetResult();
                Services?.GetService<IProtectedContentLifecycleAdapter>()?.Dispose();
            }
            catch { }
            shutdownCts?.Dispose();
            ApplicationLifecycleDiagnostics.Write("shutdown-completed");
        }
    }
}
