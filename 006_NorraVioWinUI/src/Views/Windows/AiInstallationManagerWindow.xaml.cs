/*
 * Lets the user pick AI abilities for this computer from a repository catalog, then install a
 * recommended Text AI setup or restore a manual configuration. The first activation starts
 * RefreshAsync. It acquires a repository snapshot, reads the local artifact inventory and projects
 * a catalog. It renders the capability rows once, then asks the runtime recommendation service for
 * ranked runtime families and renders them again. Checkbox and mode changes go through
 * UpdatePlanPresentation, which rebuilds the state with AiInstallationManagerStateBuilder and
 * drives the install button. _operation holds the one running operation, so refresh, restore and
 * install never overlap. The lifetime guard stops UI updates once closing has begun.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using SoldeRen.Repository.Contracts.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

namespace NorraVio.WinUI.Views.Windows;

/// <summary>
/// Main AI hub. No model download starts until the teacher confirms the installation.
/// </summary>
public sealed partial class AiInstallationManagerWindow : Window
{
    /// <summary>
    /// Resolved in the constructor and used only by RefreshAsync to fetch the repository snapshot.
    /// </summary>
    private readonly IContractsRepositoryAcquisitionService _repository;
    /// <summary>
    /// Supplies the local inventory during refresh and is handed to the setup service during
    /// installation.
    /// </summary>
    private readonly IRepositoryArtifactAcquisitionService _artifacts;
    private readonly TextBlock _planInfo;
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Cancellation source of the single running refresh, restore or install, or null when idle.
    /// Each of the three async methods returns at once while this is set, and the Cancel button
    /// cancels it or, when null, closes the window.
    /// </summary>
    private CancellationTokenSource? _operation;
    private readonly Button _cancel;
    private readonly Button _install;
    /// <summary>
    /// Set only after a successful refresh; the cancel and failure messages in RefreshAsync differ
    /// depending on whether a snapshot is already loaded.
    /// </summary>
    private ValidatedRepositorySnapshot? _recommendedSnapshot;
    private IReadOnlyList<RepositoryArtifactInventoryItem> _inventory = Array.Empty<RepositoryArtifactInventoryItem>();
    /// <summary>
    /// Copy of the last state's CanApply, read by SetBusy when it re-enables the install button.
    /// </summary>
    private bool _canInstallPlan;
    /// <summary>
    /// IsOpen checks and Allow(tag) calls gate every UI update that resumes after an await, because
    /// the window may have started closing meanwhile.
    /// </summary>
    private readonly NorraVio.WinUI.Services.WindowLifetimeGuard _lifetime = new();
    /// <summary>
    /// Catalog, ranked families, hardware preference and the ready flag are the inputs every state
    /// rebuild needs; RefreshAsync resets the last three before the recommendation arrives.
    /// </summary>
    private ContractsInstallationCatalog? _catalog;
    private IReadOnlyList<string> _rankedFamilies = Array.Empty<string>();
    private IReadOnlyList<string> _hardwarePreference = Array.Empty<string>();
    private bool _recommendationReady;
    private AiInstallationManagerState? _state;
    /// <summary>
    /// Configuration captured when the rows were last rendered; the install click compares it with
    /// the current one before acting.
    /// </summary>
    private MachineAiConfiguration? _projectedConfiguration;
    /// <summary>
    /// True while code itself sets checkbox and combo values, so their change handlers do not
    /// rebuild the plan mid-render.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Only rows whose management is enabled are listed here, so UpdatePlanPresentation and SetBusy
    /// touch just those combos.
    /// </summary>
    private readonly List<(ComboBox Combo, TextBlock Pending)> _managementControls = new();
    /// <summary>
    /// One shared choice for all rows: every row's mode combo writes the same DesiredMode.
    /// </summary>
    private AiCapabilityManagementChoice _textManagementChoice =
        new(AiCapabilityManagementMode.Auto);
    /// <summary>
    /// Repository summary reused as a prefix for later status messages in the same refresh.
    /// </summary>
    private string _repositoryStatus = "";
    private readonly StackPanel _capabilityRows = new() { Spacing = 0 };
    /// <summary>
    /// Checkboxes and engine glyphs keyed by capability id with ordinal comparison; both are
    /// cleared and refilled on each render.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _capabilitySelections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContentControl> _engineStatusButtons = new(StringComparer.Ordinal);

    /// <summary>
    /// Called with the result message after a successful restore or install; BeginClose sets it to
    /// null so it cannot fire after closing.
    /// </summary>
    internal Func<string, Task>? SetupCompleted { get; set; }
    internal Action? OtherSetupRequested { get; set; }
    internal bool IsOpen => _lifetime.IsOpen;

    private AiCapabilityManagementMode DesiredTextMode
    {
        get => _textManagementChoice.DesiredMode;
        set => _textManagementChoice.DesiredMode = value;
    }

    /// <summary>
    /// Read from the configuration service on each access rather than cached, so comparisons see
    /// the current value.
    /// </summary>
    private MachineAiConfiguration EffectiveConfiguration => App.Services
        .GetRequiredService<IMachineAiConfigurationService>().Current;

    /// <summary>
    /// Order matters: the controls must exist before BuildContent and ResetRecommendedPlan use
    /// them, and BuildContent adds to Root, which exists only after InitializeComponent.
    /// </summary>
    public AiInstallationManagerWindow()
    {
        _repository = App.Services.GetRequiredService<IContractsRepositoryAcquisitionService>();
        _artifacts = App.Services.GetRequiredService<IRepositoryArtifactAcquisitionService>();
        _planInfo = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#475569")
        };
        _status = new()
        {
            TextWrapping = TextWrapping.Wrap
        };
        _progress = new()
        {
            IsIndeterminate = true,
            Visibility = Visibility.Collapsed
        };
        _cancel = new Button { Content = "Cancel" };
        _install = new Button
        {
            Content = "Download and Install",
            IsEnabled = false
        };
        InitializeComponent();
        // The shared primary-button style is applied only if the application resources hold it as
        // a Style; otherwise the default look is kept.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(
            "PrimaryActionButtonStyle",
            out var primaryStyle)
            && primaryStyle is Style typedPrimaryStyle)
        {
            _install.Style = typedPrimaryStyle;
        }
        Title = "AI Installation Manager";
        AppWindow.Title = Title;
        // Fixed starting size of 980 by 760.
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(980, 760));
        // Registered here and unregistered in BeginClose, so the registry holds the window only
        // while it is open.
        App.Services.GetRequiredService<NorraVio.WinUI.Services.AppWindowRegistry>().Register(this);
        BuildContent();
        // The first activation starts the initial refresh; OnActivated detaches itself, so later
        // activations do nothing.
        Activated += OnActivated;
        // Two close paths: the AppWindow Closing event and the Window Closed event both lead into
        // BeginClose.
        AppWindow.Closing += OnAppWindowClosing;
        Closed += OnClosed;
    }

    /// <summary>
    /// Builds a two-row layout: a scrolling body holding the header text, the capability table,
    /// plan info, progress bar and status, and a fixed footer of action buttons. Only the button
    /// handlers act later.
    /// </summary>
    private void BuildContent()
    {
        // Starts with the install button disabled and a checking message until a refresh supplies
        // data.
        ResetRecommendedPlan();
        var root = new Grid();
        // The star row takes the remaining height for the scrolling body; the auto row keeps the
        // footer pinned at the bottom.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var panel = new StackPanel
        {
            Spacing = 16,
            Padding = new Thickness(28),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Set up eldeNor",
            FontSize = 28,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "NorraVio chooses a compatible eldeNor setup for this computer. Nothing will be downloaded until you confirm the installation.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#475569")
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Choose the AI abilities you want on this computer.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#475569")
        });
        // The capability table stays empty here; RenderRepositoryPackages fills it after each
        // refresh.
        panel.Children.Add(Border(_capabilityRows));
        panel.Children.Add(_planInfo);
        panel.Children.Add(_progress);
        panel.Children.Add(_status);
        root.Children.Add(new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        var advanced = new Button { Content = "Advanced Setup" };
        advanced.Click += (_, _) =>
        {
            if (_lifetime.Allow("Manager.AdvancedSetup")) OtherSetupRequested?.Invoke();
        };
        var refreshButton = new Button { Content = "Refresh repository" };
        // If another operation is running, RefreshAsync returns at once, so repeated clicks start
        // nothing.
        refreshButton.Click += async (_, _) => await RefreshAsync();
        _install.Click += async (_, _) =>
        {
            if (!_lifetime.IsOpen) return;
            // When the state cannot be applied, the primary button acts as Close;
            // UpdatePlanPresentation enables it in that case only when there are no pending
            // changes.
            if (_state?.CanApply != true)
            {
                RequestClose();
                return;
            }
            // The configuration is compared as JSON text with the one captured at render. A
            // missing capture, or any change since then, blocks the action and asks for a refresh
            // instead of applying a stale plan.
            if (_projectedConfiguration is null
                || JsonSerializer.Serialize(_projectedConfiguration)
                != JsonSerializer.Serialize(EffectiveConfiguration))
            {
                _status.Text = "Configuration changed externally. Refresh and review the plan again.";
                return;
            }
            // Manual mode restores the existing manual configuration instead of downloading
            // anything.
            if (DesiredTextMode == AiCapabilityManagementMode.Manual)
            {
                await RestoreManualAsync();
                return;
            }
            // The plan is taken from the current state only if it can still be applied at click
            // time.
            var plan = FreezeBeginnerPlan();
            if (plan is not null)
                await InstallTextAsync(plan.Snapshot, plan.Model, plan.Runtime);
        };
        _cancel.Click += (_, _) =>
        {
            // The same button cancels the running operation or closes the window; SetBusy switches
            // its label to match.
            if (_operation is not null) CancelOperation();
            else RequestClose();
        };
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                advanced,
                refreshButton,
                _cancel,
                _install
            }
        };
        var footerBorder = new Border
        {
            Padding = new Thickness(28, 12, 28, 16),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Brush("#CBD5E1"),
            Child = footer
        };
        Grid.SetRow(footerBorder, 1);
        root.Children.Add(footerBorder);
        Root.Children.Add(root);
    }

    /// <summary>
    /// Runs the initial refresh once. This is an async void handler, so cancellation is caught here
    /// instead of escaping to the dispatcher.
    /// </summary>
    private async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        Activated -= OnActivated;
        try { await RefreshAsync(); }
        catch (OperationCanceledException) { }
    }

    private void OnAppWindowClosing(Microsoft.UI.Windowing.AppWindow sender,
        Microsoft.UI.Windowing.AppWindowClosingEventArgs args) => BeginClose();

    /// <summary>
    /// Teardown that runs once: the guard's BeginClose returns false on later calls. It cancels any
    /// running operation, detaches handlers, clears both callbacks, unregisters the window and
    /// notifies the host. OnClosed passes false because the AppWindow handler is then no longer
    /// relevant.
    /// </summary>
    private void BeginClose(bool detachNative = true)
    {
        if (!_lifetime.BeginClose()) return;
        CancelOperation();
        Activated -= OnActivated;
        if (detachNative) AppWindow.Closing -= OnAppWindowClosing;
        SetupCompleted = null;
        OtherSetupRequested = null;
        App.Services.GetRequiredService<NorraVio.WinUI.Services.AppWindowRegistry>().Unregister(this);
        AiInstallationManagerWindowHost.NotifyClosed(this);
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Usually a no-op because Closing already began the close; it still covers a Closed event
        // without a prior Closing.
        BeginClose(detachNative: false);
        _lifetime.MarkClosed();
        Closed -= OnClosed;
    }

    /// <summary>
    /// Does the teardown before Close, so the Closing handler is already detached and the guard
    /// blocks a second teardown.
    /// </summary>
    private void RequestClose()
    {
        if (!_lifetime.Allow("Manager.Close")) return;
        BeginClose();
        Close();
    }

    /// <summary>
    /// Works on a local copy of the field and ignores ObjectDisposedException, so cancelling a
    /// source that its owner has already disposed does nothing.
    /// </summary>
    private void CancelOperation()
    {
        var operation = _operation;
        if (operation is null) return;
        try { operation.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Refresh pipeline, each stage timed by RunStage or RunStageAsync: repository metadata, local
    /// inventory, catalog projection, a first render, then the runtime recommendation and a second
    /// render. The using-declared diagnostics captures last for the whole method and pass
    /// credential and recommendation observations to the Report methods.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!_lifetime.IsOpen || _operation is not null) return;
        var operation = new CancellationTokenSource();
        _operation = operation;
        var ct = operation.Token;
        SetBusy(true, "Checking available AI components…");
        using var credentialDiagnostics = ContractsRepositoryCredentialDiagnostics.Capture(
            ReportCredentialStage);
        using var recommendationDiagnostics = RuntimeInstallRecommendationDiagnostics.Capture(
            ReportRecommendationStage);
        try
        {
            // A result that returns but reports failure is logged as "failure" with its failure
            // code, or "RepositoryUnavailable" when no failure is attached; a successful result
            // maps to null and logs "completed".
            var acquired = await RunStageAsync("RepositoryMetadata",
                () => _repository.AcquireAsync(ct), ct,
                result => result.Success ? null : result.Failure?.Code.ToString() ?? "RepositoryUnavailable");
            // On failure the previously loaded catalog and rows stay as they were; only the status
            // text changes.
            if (!acquired.Success || acquired.Snapshot is null)
            {
                _status.Text = "NorraVio could not check available AI components. "
                    + "Your already installed AI remains available.";
                return;
            }
            var inventory = await RunStageAsync("LocalInventory",
                () => _artifacts.GetInventoryAsync(cancellationToken: ct), ct);
            var catalog = RunStage("PlanProjection",
                () => ContractsInstallationCatalog.Create(acquired.Snapshot));
            // Checked after the awaits: if closing began, nothing from this refresh is stored or
            // shown.
            if (!_lifetime.Allow("Manager.RefreshUiContinuation")) return;
            _catalog = catalog;
            // Clearing the recommendation inputs makes the first render show the rows without
            // ranked runtimes.
            _rankedFamilies = Array.Empty<string>();
            _hardwarePreference = Array.Empty<string>();
            _recommendationReady = false;
            _inventory = inventory;
            _recommendedSnapshot = acquired.Snapshot;
            _repositoryStatus = RepositoryStatus(catalog);
            // Rendering before the recommendation lets the user see the abilities while the slower
            // hardware evaluation runs.
            RunStage("Render", () =>
            {
                ResetRecommendedPlan();
                RenderRepositoryPackages(catalog, inventory);
                _status.Text = "Select the AI abilities you want to use.";
            });
            // Yields once so the rows can appear, then stops if the refresh was cancelled or the
            // window began closing meanwhile.
            await Task.Yield();
            ct.ThrowIfCancellationRequested();
            if (!_lifetime.IsOpen) return;
            // Without an automatic text model there is nothing to rank, so the plan is rendered
            // with no families and marked ready.
            if (_state is null || _state.AutomaticModel is null)
            {
                RunStage("PlanProjection", () => RenderRecommendedPlan(catalog, Array.Empty<string>()));
                _status.Text = _repositoryStatus + " No compatible text model is available.";
                return;
            }
            _status.Text = _repositoryStatus + " Choosing the best runtime for this PC...";
            var recommendation = await RunStageAsync("RuntimeRecommendation",
                () => App.Services.GetRequiredService<RuntimeSelectionInstallRecommendationService>()
                    .EvaluateAsync(catalog.Runtimes, ct), ct);
            _hardwarePreference = recommendation.HardwarePreference;
            var families = recommendation.RankedFamilies;
            if (!_lifetime.Allow("Manager.RecommendationCompletion")) return;
            // Second render, now with the ranked families and hardware preference feeding the
            // state builder.
            RunStage("PlanProjection", () => RenderRecommendedPlan(catalog, families));
            _status.Text = _state?.GlobalStatus
                ?? "Select the AI abilities you want to use.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (!_lifetime.IsOpen) return;
            _status.Text = _recommendedSnapshot is null
                ? "Repository refresh cancelled. You can retry."
                : _repositoryStatus + " Refresh cancelled. The previously loaded repository remains available.";
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException
                or TimeoutException or System.Management.ManagementException
                or RuntimeSelectionStageException)
        {
            var diagnostic = ex as RuntimeSelectionStageException;
            _ = diagnostic is null
                ? ex.GetType().Name
                : RuntimeSelectionExceptionDiagnostics.Root(diagnostic).GetType().Name;
            if (!_lifetime.IsOpen) return;
            _status.Text = _recommendedSnapshot is null
                ? "Repository refresh failed. " + SafeStageFailure(ex)
                : _repositoryStatus + " Runtime recommendation could not be completed. " + SafeStageFailure(ex);
            _install.IsEnabled = false;
            if (_recommendedSnapshot is not null)
                _planInfo.Text = "Automatic engine recommendation is unavailable. Open Advanced Setup to configure Text AI manually.";
        }
        finally
        {
            // _operation is cleared only if it still refers to this refresh's source, before that
            // source is disposed.
            if (ReferenceEquals(_operation, operation)) _operation = null;
            if (_lifetime.IsOpen) SetBusy(false, _status.Text);
            operation.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the whole capability table from scratch. A pending mode is carried over only while
    /// the current choice is pending. A pending add is carried over only when the previous state
    /// had pending changes, and is true if any old checkbox was checked. Both are read before the
    /// checkboxes are cleared.
    /// </summary>
    private void RenderRepositoryPackages(
        ContractsInstallationCatalog catalog,
        IReadOnlyList<RepositoryArtifactInventoryItem> inventory)
    {
        var pendingMode = _textManagementChoice.IsPending ? DesiredTextMode : (AiCapabilityManagementMode?)null;
        var pendingAdd = _state?.PendingChanges == true
            ? _capabilitySelections.Values.Any(x => x.IsChecked == true)
            : (bool?)null;
        _capabilityRows.Children.Clear();
        _capabilitySelections.Clear();
        _engineStatusButtons.Clear();
        var header = new Grid
        {
            Padding = new Thickness(12, 7, 12, 7),
            ColumnSpacing = 12,
            Background = Brush("#F1F5F9")
        };
        // A width of 1 marks the single star column; the others are fixed pixel widths: 48, star,
        // 105, 105, 145. Rows use the same array so their columns line up with the header.
        foreach (var width in new[] { 48.0, 1, 105, 105, 145 })
        {
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width == 1 ? new GridLength(1, GridUnitType.Star) : new GridLength(width)
            });
        }
        AddHeaderCell(header, "", 0);
        AddHeaderCell(header, "Ability", 1);
        AddHeaderCell(header, "Engine", 2);
        AddHeaderCell(header, "Model", 3);
        AddHeaderCell(header, "Info", 4);
        _capabilityRows.Children.Add(header);
        _managementControls.Clear();
        // Snapshot of the configuration this table was built from, later compared by the install
        // click.
        _projectedConfiguration = EffectiveConfiguration;
        _state = AiInstallationManagerStateBuilder.Build(catalog, _projectedConfiguration,
            inventory, _rankedFamilies, pendingMode, pendingAdd, _recommendationReady, _hardwarePreference);
        // The choice is rebuilt around the new effective mode, while DesiredMode keeps any pending
        // selection across the re-render.
        _textManagementChoice = new AiCapabilityManagementChoice(_state.EffectiveManagementMode)
        {
            DesiredMode = pendingMode ?? _state.EffectiveManagementMode
        };
        var rows = _state.CapabilityRows;
        _rendering = true;
        foreach (var state in rows)
        {
            var row = state.Capability;
            var line = new Grid
            {
                Padding = new Thickness(12, 8, 12, 8),
                ColumnSpacing = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var width in new[] { 48.0, 1, 105, 105, 145 })
            {
                line.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = width == 1 ? new GridLength(1, GridUnitType.Star) : new GridLength(width)
                });
            }
            // Capabilities already enabled show as checked and locked, so they cannot be
            // unchecked.
            var check = new CheckBox
            {
                IsChecked = state.Enabled,
                IsEnabled = !state.Enabled,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (state.Enabled)
                ToolTipService.SetToolTip(check, "Removing installed or active AI components is not available yet.");
            AutomationProperties.SetName(check, "Install " + row.DisplayName);
            _capabilitySelections[row.CapabilityId] = check;
            line.Children.Add(check);
            var management = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            var modeCombo = new ComboBox
            {
                ItemsSource = new[] { "Auto", "Manual" },
                SelectedIndex = state.DesiredManagementMode == AiCapabilityManagementMode.Manual ? 1 : 0,
                MinWidth = 88,
                IsEnabled = state.ManagementEnabled
            };
            AutomationProperties.SetName(modeCombo, row.DisplayName + " management");
            ToolTipService.SetToolTip(modeCombo, "Text and image understanding currently share the same eldeNor engine. Changes remain pending until Apply.");
            var pending = new TextBlock { FontSize = 11, Foreground = Brush("#64748B"), Visibility = Visibility.Collapsed };
            if (state.ManagementEnabled) _managementControls.Add((modeCombo, pending));
            // Index 0 means Auto and 1 means Manual. Any row's combo sets the one shared mode, and
            // UpdatePlanPresentation then syncs every combo to it.
            modeCombo.SelectionChanged += (_, _) =>
            {
                if (_rendering || !_lifetime.Allow("Manager.PendingMode")) return;
                DesiredTextMode = modeCombo.SelectedIndex == 0
                    ? AiCapabilityManagementMode.Auto
                    : AiCapabilityManagementMode.Manual;
                UpdatePlanPresentation();
            };
            check.Checked += (_, _) =>
            {
                if (!_rendering && _lifetime.IsOpen) UpdatePlanPresentation();
            };
            check.Unchecked += (_, _) =>
            {
                if (!_rendering && _lifetime.IsOpen) UpdatePlanPresentation();
            };
            management.Children.Add(modeCombo);
            var icon = new FontIcon
            {
                Glyph = row.IconGlyph,
                FontSize = 17,
                Foreground = Brush("#475569")
            };
            management.Children.Add(icon);
            var titleBox = new StackPanel { Spacing = 1 };
            titleBox.Children.Add(new TextBlock { Text = row.DisplayName, FontWeight = FontWeights.SemiBold });
            titleBox.Children.Add(pending);
            management.Children.Add(titleBox);
            Grid.SetColumn(management, 1);
            line.Children.Add(management);
            var engine = StatusGlyph(state.EngineLabel, state.EngineDetails, state.EngineHealthy, 2);
            // Kept so UpdatePlanPresentation can refresh the engine glyph in place without
            // rebuilding the row.
            _engineStatusButtons[row.CapabilityId] = engine;
            line.Children.Add(engine);
            line.Children.Add(StatusGlyph(state.ModelLabel, state.ModelDetails, state.ModelHealthy, 3));
            var more = new Button { Content = "More...", HorizontalAlignment = HorizontalAlignment.Left };
            more.Click += (_, _) => { if (_lifetime.Allow("Manager.Flyout")) ShowCapabilityModels(more, row); };
            Grid.SetColumn(more, 4);
            line.Children.Add(more);
            _capabilityRows.Children.Add(new Border
            {
                BorderBrush = Brush("#E2E8F0"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = line
            });
        }
        _rendering = false;
        // With no rows, a placeholder message replaces them below the header.
        if (rows.Count == 0)
            _capabilityRows.Children.Add(new Border { Padding = new Thickness(12), Child = new TextBlock { Text = "No supported AI abilities are available in the trusted catalog." } });
        // Runs after _rendering is cleared so the install button and plan summary reflect the new
        // state.
        UpdatePlanPresentation();
    }

    private static void AddHeaderCell(Grid grid, string text, int column)
    {
        var cell = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#475569"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// The status is a focusable ContentControl so keyboard users get the tooltip: it opens on
    /// focus and closes when focus leaves.
    /// </summary>
    private static ContentControl StatusGlyph(string text, string details, bool healthy, int column)
    {
        var status = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsTabStop = true
        };
        SetStatusGlyph(status, text, details, healthy);
        status.GotFocus += (_, _) =>
        {
            if (ToolTipService.GetToolTip(status) is ToolTip tip) tip.IsOpen = true;
        };
        status.LostFocus += (_, _) =>
        {
            if (ToolTipService.GetToolTip(status) is ToolTip tip) tip.IsOpen = false;
        };
        Grid.SetColumn(status, column);
        return status;
    }

    /// <summary>
    /// Replaces the glyph text, tooltip and accessible name together. A check mark is drawn larger,
    /// at 22 instead of 14. Healthy states use one color, a warning sign another, and everything
    /// else a neutral color.
    /// </summary>
    private static void SetStatusGlyph(ContentControl status, string text, string details, bool healthy)
    {
        status.Content = new TextBlock
        {
            Text = text,
            FontSize = text == "✓" ? 22 : 14,
            Foreground = Brush(healthy ? "#15803D" : text == "⚠" ? "#B45309" : "#475569")
        };
        ToolTipService.SetToolTip(status, new ToolTip
        {
            Content = new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 }
        });
        AutomationProperties.SetName(status, details);
    }

    /// <summary>
    /// Shows a flyout at the row's More button listing the display names of the capability's
    /// models.
    /// </summary>
    private static void ShowCapabilityModels(Button anchor, AiCapabilityInstallRow row)
    {
        var details = new StackPanel { Spacing = 4, MinWidth = 240 };
        details.Children.Add(new TextBlock { Text = row.DisplayName, FontWeight = FontWeights.SemiBold });
        foreach (var model in row.Models)
            details.Children.Add(new TextBlock { Text = model.DisplayName, TextWrapping = TextWrapping.Wrap });
        new Flyout { Content = details }.ShowAt(anchor);
    }

    private void ResetRecommendedPlan()
    {
        _canInstallPlan = false;
        _install.IsEnabled = false;
        _planInfo.Text = "Checking the recommended Text AI engine…";
    }
    /// <summary>
    /// Stores the ranked families and marks the recommendation ready, then re-renders with the
    /// inventory from the last refresh.
    /// </summary>
    private void RenderRecommendedPlan(ContractsInstallationCatalog catalog, IReadOnlyList<string> families)
    {
        if (!_lifetime.IsOpen) return;
        _rankedFamilies = families;
        _recommendationReady = true;
        RenderRepositoryPackages(catalog, _inventory);
    }
    /// <summary>
    /// The message depends only on whether the catalog has any models.
    /// </summary>
    private static string RepositoryStatus(ContractsInstallationCatalog catalog)
    {
        var source = catalog.Snapshot.Source;
        var stale = catalog.Snapshot.IsStale;
        if (catalog.Models.Count == 0) return "No AI components are currently available.";
        return "Available AI components are ready.";
    }

    /// <summary>
    /// Times a synchronous stage and reports started, then completed or failure with the exception
    /// type name; exceptions are rethrown unchanged.
    /// </summary>
    private T RunStage<T>(string stage, Func<T> action)
    {
        var clock = Stopwatch.StartNew();
        ReportStage(stage, "started");
        try
        {
            var result = action();
            clock.Stop();
            ReportStage(stage, "completed", clock.Elapsed.TotalMilliseconds);
            return result;
        }
        catch (Exception ex)
        {
            clock.Stop();
            ReportStage(stage, "failure", clock.Elapsed.TotalMilliseconds, ex.GetType().Name);
            throw;
        }
    }

    /// <summary>
    /// Adapter so void stages can reuse the generic timer; the true result is discarded.
    /// </summary>
    private void RunStage(string stage, Action action) => RunStage(stage, () =>
    {
        action();
        return true;
    });

    /// <summary>
    /// Async counterpart of RunStage. It also checks the token after the awaited action returns, so
    /// a stage that finished normally still stops the flow once cancelled. failureCategory maps a
    /// returned result to a failure label, or null for success.
    /// </summary>
    private async Task<T> RunStageAsync<T>(string stage, Func<Task<T>> action,
        CancellationToken ct, Func<T, string?>? failureCategory = null)
    {
        var clock = Stopwatch.StartNew();
        ReportStage(stage, "started");
        try
        {
            var result = await action();
            clock.Stop();
            // A caller may deliberately handle cancellation without rethrowing.
            // Never continue a staged flow after the owning request's token has been cancelled.
            ct.ThrowIfCancellationRequested();
            var category = failureCategory?.Invoke(result);
            ReportStage(stage, category is null ? "completed" : "failure",
                clock.Elapsed.TotalMilliseconds, category);
            return result;
        }
        catch (OperationCanceledException)
        {
            clock.Stop();
            ReportStage(stage, "cancelled", clock.Elapsed.TotalMilliseconds,
                typeof(OperationCanceledException).Name);
            throw;
        }
        catch (Exception ex)
        {
            clock.Stop();
            ReportStage(stage, "failure", clock.Elapsed.TotalMilliseconds, ex.GetType().Name);
            throw;
        }
    }

    private void ReportCredentialStage(ContractsRepositoryCredentialObservation observation) =>
        ReportStage("RepositoryCredential", observation.State, observation.ElapsedMilliseconds,
            observation.FailureCategory);

    private void ReportRecommendationStage(RuntimeInstallRecommendationStage observation) =>
        ReportStage(observation.Name, observation.State, observation.ElapsedMilliseconds,
            observation.FailureCategory);

    /// <summary>
    /// Builds a suffix such as " elapsedMs=1,235 category=IOException" for 1234.6 ms, rounded by
    /// the N0 format with the current culture's group separator.
    /// </summary>
    private void ReportStage(string stage, string state, double? elapsedMilliseconds = null, string? failureCategory = null)
    {
        var elapsed = elapsedMilliseconds is double value
            ? $" elapsedMs={value:N0}"
            : "";
        if (!string.IsNullOrWhiteSpace(failureCategory))
            elapsed += " category=" + failureCategory;
    }

    /// <summary>
    /// Returns only fixed wording, never exception text; stage exceptions from runtime selection
    /// get the Advanced Setup advice.
    /// </summary>
    private static string SafeStageFailure(Exception ex)
    {
        if (ex is RuntimeSelectionStageException)
        {
            return "NorraVio could not automatically find a compatible engine for this computer. "
                + "Open Advanced Setup to configure Text AI manually.";
        }
        return "NorraVio could not complete this step. Your existing AI remains available.";
    }

    private void UpdatePlanPresentation()
    {
        if (!_lifetime.IsOpen || _catalog is null || _rendering) return;
        // A pending text add is true if either the text or the image-understanding checkbox is
        // checked; lookups use the enum names as capability ids.
        var pendingTextAdd = _capabilitySelections.TryGetValue(TaiAbility.CreateAndEditText.ToString(),
            out var textAdd) && textAdd.IsChecked == true
            || _capabilitySelections.TryGetValue(TaiAbility.UnderstandImages.ToString(), out var visionAdd)
            && visionAdd.IsChecked == true;
        // Uses the captured configuration when present, so the plan stays consistent with what the
        // table shows.
        _state = AiInstallationManagerStateBuilder.Build(_catalog,
            _projectedConfiguration ?? EffectiveConfiguration, _inventory,
            _rankedFamilies, DesiredTextMode, pendingTextAdd, _recommendationReady,
            _hardwarePreference);
        _canInstallPlan = _state.CanApply;
        _install.Content = _state.PrimaryAction;
        // The primary button appears only when something is pending. While idle it is enabled if
        // the plan can be applied, or if nothing is pending, in which case it closes the window.
        _install.Visibility = _state.PendingChanges ? Visibility.Visible : Visibility.Collapsed;
        _install.IsEnabled = _operation is null && (_state.CanApply || !_state.PendingChanges);
        _planInfo.Text = _state.PendingSummary;
        // Combo values are set under _rendering so their SelectionChanged handlers do not recurse
        // into this method.
        _rendering = true;
        foreach (var (combo, pending) in _managementControls)
        {
            combo.SelectedIndex = DesiredTextMode == AiCapabilityManagementMode.Manual ? 1 : 0;
            combo.IsEnabled = _operation is null;
            // Computed from all rows, so every pending label shows the same text.
            var changed = _state.CapabilityRows.Any(x => x.Pending);
            pending.Text = changed ? "Pending management change" : "";
            pending.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        }
        _rendering = false;
        // Only the engine glyphs are refreshed here; model glyphs change only on a full re-render.
        foreach (var state in _state.CapabilityRows)
        {
            if (_engineStatusButtons.TryGetValue(state.Capability.CapabilityId, out var status))
                SetStatusGlyph(status, state.EngineLabel, state.EngineDetails, state.EngineHealthy);
        }
    }

    /// <summary>
    /// Returns the plan from the state as it is when install is clicked, or null if it can no
    /// longer be applied.
    /// </summary>
    private RepositoryBeginnerInstallPlan? FreezeBeginnerPlan()
    {
        if (_state?.CanApply != true) return null;
        return _state.Plan;
    }

    /// <summary>
    /// Asks the setup service to verify and restore the manual configuration, reports the result,
    /// and refreshes on success.
    /// </summary>
    private async Task RestoreManualAsync()
    {
        if (!_lifetime.IsOpen || _operation is not null) return;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        SetBusy(true, "Verifying manual configuration…");
        try
        {
            var result = await App.Services.GetRequiredService<TextAiSetupService>()
                .RestoreManualAsync(operation.Token);
            if (!_lifetime.IsOpen) return;
            _status.Text = result.Message;
            if (result.Success && SetupCompleted is not null)
                await SetupCompleted(result.Message);
            // Cleared before the follow-up refresh because RefreshAsync returns immediately while
            // _operation is set.
            _operation = null;
            if (result.Success && _lifetime.IsOpen)
                await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            if (_lifetime.IsOpen) _status.Text = "Restore cancelled. The previous configuration is unchanged.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (_lifetime.IsOpen) _status.Text = "Restore failed. " + SafeStageFailure(ex);
        }
        finally
        {
            if (ReferenceEquals(_operation, operation)) _operation = null;
            if (_lifetime.IsOpen) SetBusy(false, _status.Text);
        }
    }

    /// <summary>
    /// Builds a setup service from the artifact service, the text setup service, a runtime ranker
    /// and the package bridge, then installs the chosen snapshot, model and runtime. Progress
    /// messages update the status through Progress&lt;string&gt;, which raises them on the context
    /// it was created on.
    /// </summary>
    private async Task InstallTextAsync(ValidatedRepositorySnapshot snapshot, ModelManifestV1 model,
        SoldeRen.Repository.Contracts.Runtimes.RuntimeManifestV1 runtime)
    {
        if (!_lifetime.IsOpen || _operation is not null) return;
        var activated = false;
        using var cancel = new CancellationTokenSource();
        _operation = cancel;
        SetBusy(true, "Preparing eldeNor");
        try
        {
            var lifecycle = new RepositoryTextAiSetupService(_artifacts,
                App.Services.GetRequiredService<TextAiSetupService>(),
                new RepositoryRuntimeCandidateRanker(
                    App.Services.GetRequiredService<RuntimeSelectionInstallRecommendationService>()),
                App.Services.GetRequiredService<TaiRuntimePackageCatalogBridge>());
            var result = await lifecycle.InstallAsync(snapshot, model, runtime,
                new Progress<string>(message =>
            {
                if (_lifetime.Allow("Manager.InstallProgress")) _status.Text = message;
            }), cancel.Token, true);
            // If closing began during the install, the result is neither shown nor reported to
            // SetupCompleted.
            if (!_lifetime.Allow("Manager.InstallCompletion")) return;
            _status.Text = result.Message;
            activated = result.Success;
            if (result.Success && SetupCompleted is not null)
                await SetupCompleted(result.Message);
        }
        catch (OperationCanceledException)
        {
            if (_lifetime.IsOpen) _status.Text = "Installation cancelled. The previous configuration is unchanged.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (_lifetime.IsOpen) _status.Text = "Installation failed: " + ex.Message + " Retry or return to Settings for manual files / your LLM service.";
        }
        finally
        {
            _operation = null;
            if (_lifetime.IsOpen) SetBusy(false, _status.Text);
        }
        // The follow-up refresh runs after the finally block because it requires _operation to be
        // null.
        if (activated && _lifetime.IsOpen)
            await RefreshAsync();
    }

    private static TextBlock Metadata(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("#334155")
    };

    private static Border Border(StackPanel panel) => new()
    {
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        BorderBrush = Brush("#CBD5E1"),
        Child = panel
    };

    /// <summary>
    /// Disables the mode combos while busy. When idle, install is enabled if the plan can be
    /// applied or the last state has no pending changes. Skipped entirely once the window is
    /// closing.
    /// </summary>
    private void SetBusy(bool busy, string text)
    {
        if (!_lifetime.Allow("Manager.SetBusy"))
            return;
        _cancel.Content = busy ? "Cancel operation" : "Close";
        _install.IsEnabled = !busy && (_canInstallPlan || _state?.PendingChanges == false);
        foreach (var (combo, _) in _managementControls) combo.IsEnabled = !busy;
        _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = text;
    }

    /// <summary>
    /// Parses "#RRGGBB" text by position with full alpha: "#475569" gives red 0x47 = 71, green 0x55
    /// = 85 and blue 0x69 = 105. Strings shorter than seven characters make Substring throw.
    /// </summary>
    private static SolidColorBrush Brush(string value) => new(ColorHelper.FromArgb(255,
        Convert.ToByte(value.Substring(1, 2), 16),
        Convert.ToByte(value.Substring(3, 2), 16),
        Convert.ToByte(value.Substring(5, 2), 16)));
}
