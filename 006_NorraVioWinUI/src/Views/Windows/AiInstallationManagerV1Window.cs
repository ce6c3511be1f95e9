/*
 * Lists the AI packages in the signed V1 repository in a code-built WinUI window, with a hardware
 * suitability note for each package. The window can be filtered to one requested pipeline.
 * RefreshAsync is the single loading path, and it runs on first activation, from the refresh
 * button and from RequestPipeline. It acquires the repository, then reads the local hardware
 * summary, turns that into a profile, and adds one card per matching package, sorted by type and
 * name. A shared cancellation source keeps refreshes from overlapping and is cancelled when the
 * window closes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models.Ai.RepositoryV1;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryV1;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views.Windows;

public sealed class AiInstallationManagerV1Window : Window
{
    private readonly IAiRepositoryIndexV1Service _repository = App.Services.GetRequiredService<IAiRepositoryIndexV1Service>();
    private readonly ILocalHardwareSummaryService _hardware = App.Services.GetRequiredService<ILocalHardwareSummaryService>();
    private readonly StackPanel _packages = new() { Spacing = 12 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _progress = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Null means no filter and every package is shown; otherwise Matches narrows the model
    /// packages to this pipeline.
    /// </summary>
    private AiPipelineKind? _requestedPipeline;
    /// <summary>
    /// Non-null only while a refresh is running; it is both the re-entrancy guard and the handle
    /// that closing cancels.
    /// </summary>
    private CancellationTokenSource? _operation;

    public AiInstallationManagerV1Window(AiPipelineKind? requestedPipeline = null)
    {
        _requestedPipeline = requestedPipeline;
        Title = "AI Installation Manager";
        AppWindow.Title = Title;
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(980, 760));
        App.Services.GetRequiredService<Services.AppWindowRegistry>().Register(this);
        Content = BuildContent();
        Activated += OnActivated;
        AppWindow.Closing += (_, _) =>
        {
            // Cancels an in-flight refresh so its awaited repository or hardware calls stop once
            // the window is closing.
            _operation?.Cancel();
            AiInstallationManagerWindowHost.NotifyClosed(this);
        };
    }

    /// <summary>
    /// The refresh is started without awaiting; if one is already running it returns at once, so
    /// the new filter only shows on a later refresh.
    /// </summary>
    public void RequestPipeline(AiPipelineKind pipeline)
    {
        _requestedPipeline = pipeline;
        _ = RefreshAsync();
    }

    private UIElement BuildContent()
    {
        var root = new Grid();
        // The star row holds the scrolling content and the auto row keeps the footer button
        // visible below it.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var panel = new StackPanel { Spacing = 16, Padding = new Thickness(28), MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "Available AI packages", FontSize = 28, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Packages describe installation data only. NorraVio selects the concrete runtime and performs all execution locally.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#475569") });
        panel.Children.Add(_progress);
        panel.Children.Add(_status);
        panel.Children.Add(_packages);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var refresh = new Button { Content = "Refresh repository" };
        refresh.Click += async (_, _) => await RefreshAsync();
        var footer = new Border { Padding = new Thickness(28, 12, 28, 16), BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = Brush("#CBD5E1"), Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { refresh } } };
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        return root;
    }

    private async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing means only the first activation loads; later focus changes do not fetch
        // again.
        Activated -= OnActivated;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_operation is not null) return;
        // The source is scoped to this call; the finally block clears the shared reference before
        // disposal.
        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        _progress.Visibility = Visibility.Visible;
        _status.Text = "Loading the signed V1 package repository…";
        try
        {
            var result = await _repository.AcquireAsync(cancellation.Token);
            // The list is cleared before the success check, so a failed acquisition leaves no
            // stale cards from an earlier refresh.
            _packages.Children.Clear();
            if (!result.Success)
            {
                _status.Text = result.Failure ?? "The package repository is unavailable.";
                return;
            }
            var summary = await _hardware.GetSummaryAsync(cancellation.Token);
            // Projecting to long? makes Max return null when there are no GPUs, so the VRAM falls
            // back to 0 instead of throwing; with GPUs of 8192 and 4096 MiB it yields 8192. NVIDIA
            // is detected by a case-insensitive match on the display name.
            var profile = new AiPackageV1HardwareProfile(summary.TotalRamMiB, summary.Gpus.Max(static gpu => (long?)gpu.TotalMemoryMiB) ?? 0, summary.Gpus.Count > 0, summary.Gpus.Any(static gpu => gpu.DisplayName.Contains("nvidia", StringComparison.OrdinalIgnoreCase)));
            foreach (var entry in result.Catalog.Packages.Where(entry => Matches(entry.Manifest)).OrderBy(entry => entry.Manifest.PackageType).ThenBy(entry => entry.Manifest.DisplayName, StringComparer.Ordinal))
                _packages.Children.Add(Card(entry.Manifest, profile));
            // The count comes from the cards actually added after filtering. A rejected-release
            // count is appended only when it is non-zero, for example "3 package(s) available. 2
            // release(s) rejected."
            _status.Text = $"Repository generated {result.Index.GeneratedAt:yyyy-MM-dd HH:mm} UTC. {_packages.Children.Count} package(s) available.{(result.Catalog.Rejected.Count == 0 ? string.Empty : $" {result.Catalog.Rejected.Count} release(s) rejected.")}";
        }
        catch (OperationCanceledException) { _status.Text = "Repository refresh cancelled."; }
        finally { _operation = null; _progress.Visibility = Visibility.Collapsed; }
    }

    private Border Card(AiPackageManifestV1 package, AiPackageV1HardwareProfile profile)
    {
        var hardware = AiPackageManifestV1Policy.AssessHardware(package, profile);
        // Model packages show their joined model types; other packages show their runtime family,
        // or "Prompt Instructor" when none is set.
        var type = package.PackageType == AiPackageTypeV1.Model
            ? string.Join(", ", package.EffectiveModelTypes)
            : package.RuntimeFamily?.ToString() ?? "Prompt Instructor";
        var details = new StackPanel { Spacing = 6 };
        details.Children.Add(new TextBlock { Text = package.DisplayName + "  " + package.PackageVersion, FontSize = 19, FontWeight = FontWeights.SemiBold });
        details.Children.Add(new TextBlock { Text = $"{package.PackageType} · {type} · {package.ReleaseChannel} · {package.LifecycleStatus}", Foreground = Brush("#334155"), TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new TextBlock { Text = $"Hardware: {hardware.Suitability} — {hardware.Reason}", TextWrapping = TextWrapping.Wrap });
        // This note appears only on model packages whose instructor id is non-blank.
        if (package.PackageType == AiPackageTypeV1.Model && !string.IsNullOrWhiteSpace(package.PromptInstructorPackageId))
            details.Children.Add(new TextBlock { Text = "Optional model-specific Prompt Instructor available.", Foreground = Brush("#64748B") });
        return new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = Brush("#CBD5E1"), Child = details };
    }

    private bool Matches(AiPackageManifestV1 package)
    {
        // Non-model packages always pass, whatever pipeline is requested, so runtimes and
        // instructors stay listed.
        if (_requestedPipeline is null || package.PackageType != AiPackageTypeV1.Model) return true;
        // Each pipeline maps to one model type, and a package matches if its effective types
        // contain that type; unmapped pipeline kinds show every model.
        return _requestedPipeline.Value switch
        {
            AiPipelineKind.LargeLanguageModel => package.EffectiveModelTypes.Contains(AiModelTypeV1.Llm),
            AiPipelineKind.ImageVision => package.EffectiveModelTypes.Contains(AiModelTypeV1.Vision),
            AiPipelineKind.AudioSpeech => package.EffectiveModelTypes.Contains(AiModelTypeV1.SpeechToText),
            AiPipelineKind.ImageGeneration => package.EffectiveModelTypes.Contains(AiModelTypeV1.ImageGeneration),
            AiPipelineKind.Songwriting => package.EffectiveModelTypes.Contains(AiModelTypeV1.MusicGeneration),
            AiPipelineKind.TextToSpeech => package.EffectiveModelTypes.Contains(AiModelTypeV1.TextToSpeech),
            _ => true
        };
    }

    /// <summary>
    /// Expects a "#RRGGBB" string and parses each pair as hex into an opaque color, for example
    /// "#102030" gives 16, 32, 48.
    /// </summary>
    private static SolidColorBrush Brush(string value)
        => new(ColorHelper.FromArgb(255, Convert.ToByte(value[1..3], 16), Convert.ToByte(value[3..5], 16), Convert.ToByte(value[5..7], 16)));
}
