/*
 * Hosts the home page: it wires the page to a HomeViewModel and shell navigation, and builds a
 * composition-layer hero portrait. Loaded activates and loads the view model and then completes
 * StartupReady, while Unloaded deactivates it, so the view model is activated each time the page
 * enters the tree. The click handlers either forward to the navigation service or pass the item
 * bound to the clicked element to the view model. The portrait's composition objects are created
 * on the surface's Loaded event, resized on SizeChanged and disposed on Unloaded, with
 * _heroVisualResources tracking whether they currently exist.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

public sealed partial class HomePage : Page
{
    private SpriteVisual? _heroPortraitVisual;
    private readonly ShellNavigationService _navigationService;
    /// <summary>
    /// Holds every composition object created for the portrait, so that they can all be disposed
    /// together; a non-empty list also means the portrait is already built.
    /// </summary>
    private readonly List<IDisposable> _heroVisualResources = [];
    /// <summary>
    /// Continuations run asynchronously, so code awaiting StartupReady does not resume inline
    /// inside the Loaded handler when the result is set.
    /// </summary>
    private readonly TaskCompletionSource _startupReady = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public HomePage()
    {
        ApplicationLifecycleDiagnostics.Write("home-page-construction-begin");
        InitializeComponent();
        ApplicationLifecycleDiagnostics.Write("home-page-xaml-end");
        _navigationService = App.Services.GetRequiredService<ShellNavigationService>();
        ViewModel = App.Services.GetRequiredService<HomeViewModel>();
        DataContext = ViewModel;
        Loaded += HomePage_Loaded;
        Unloaded += HomePage_Unloaded;
        ApplicationLifecycleDiagnostics.Write("home-page-construction-end");
    }

    public HomeViewModel ViewModel { get; }
    /// <summary>
    /// Succeeds only after a load that ends with the status "Ready."; faults with the load
    /// exception otherwise.
    /// </summary>
    internal Task StartupReady => _startupReady.Task;

    private async void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        ApplicationLifecycleDiagnostics.Write("home-page-loaded");
        // TrySet calls are used because Loaded can fire again after the page is re-added, when the
        // task is already completed; a plain Set would throw then.
        try
        {
            ViewModel.Activate();
            await ViewModel.LoadAsync();
            // An exact, case-sensitive match on the status text is the only success signal; any
            // other message is treated as a failed initialization.
            if (!string.Equals(
                    ViewModel.StatusMessage,
                    "Ready.",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Home data initialization did not complete.");
            }

            _startupReady.TrySetResult();
        }
        catch (Exception exception)
        {
            _startupReady.TrySetException(exception);
            ApplicationLifecycleDiagnostics.Write("home-page-load-failed", exception: exception);
            // Rethrowing from an async void handler sends the exception to the UI thread's
            // unhandled-exception handling after StartupReady has already been faulted.
            throw;
        }
    }

    private void HomePage_Unloaded(object sender, RoutedEventArgs e) => ViewModel.Deactivate();

    private void AskTia_Click(object sender, RoutedEventArgs e)
        => App.Services.GetRequiredService<HelpBotViewModel>().ToggleTia();

    private void QuickTeachingContext_Click(object sender, RoutedEventArgs e)
        => _navigationService.RequestQuickTeachingContext();

    private void CreateClassroomManually_Click(object sender, RoutedEventArgs e)
        => _navigationService.NavigateToNewClassroom();

    private void NewMaterial_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateTo("material");

    private void NewWorksheet_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateToNewWorksheet();

    private void PlanLesson_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateToNewLesson();

    private void PlanSequence_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateTo("sequence");

    private void ReviewWork_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateTo("evaluation");

    private void OpenClassroom_Click(object sender, RoutedEventArgs e) => _navigationService.NavigateTo("classroom");

    private async void SetRecentContext_Click(object sender, RoutedEventArgs e)
    {
        // The handler does nothing unless the clicked element is bound to a recent-context item.
        if (sender is FrameworkElement { DataContext: HomeRecentContextViewModel context })
        {
            await ViewModel.SetActiveContextAsync(context);
        }
    }

    private async void ContinueRecentContext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: HomeRecentContextViewModel context })
        {
            await ViewModel.ContinueContextAsync(context);
        }
    }

    private void OpenRecentItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: HomeRecentItemViewModel item })
        {
            ViewModel.OpenRecentItem(item);
        }
    }

    private void FinalHero_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The artwork never narrows below 1464 wide. For example, at a width of 1200 it stays
        // 1464, and the clip below crops it to 1200 by 244.
        HeroArtwork.Width = Math.Max(1464, e.NewSize.Width);
        HeroArtworkHost.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, e.NewSize.Width, 244)
        };
    }

    private void HeroPortraitSurface_Loaded(object sender, RoutedEventArgs e)
    {
        // A second Loaded without an Unloaded in between keeps the existing visual instead of
        // stacking a duplicate.
        if (_heroVisualResources.Count > 0)
        {
            return;
        }

        var compositor = ElementCompositionPreview.GetElementVisual(HeroPortraitSurface).Compositor;
        var uri = new Uri("ms-appx:///Assets/Brand/tia-hero-final.png");
        // The image is decoded at a 640 by 480 size, and the brush fills the visual with
        // UniformToFill, cropping rather than distorting.
        var surface = LoadedImageSurface.StartLoadFromUri(uri, new Size(640, 480));
        var art = compositor.CreateSurfaceBrush(surface);
        art.Stretch = CompositionStretch.UniformToFill;

        var fade = compositor.CreateLinearGradientBrush();
        fade.StartPoint = Vector2.Zero;
        fade.EndPoint = new Vector2(1, 0);
        // The mask runs horizontally from transparent at the left edge to opaque white at 27% of
        // the width, so the portrait fades in from the left and is fully visible from there on.
        fade.ColorStops.Add(compositor.CreateColorGradientStop(0, Colors.Transparent));
        fade.ColorStops.Add(compositor.CreateColorGradientStop(0.27f, Colors.White));
        fade.ColorStops.Add(compositor.CreateColorGradientStop(1, Colors.White));

        var fadeVisual = compositor.CreateSpriteVisual();
        fadeVisual.Size = new Vector2(400, 244);
        fadeVisual.Brush = fade;

        // The gradient is rendered through a 400 by 244 visual surface, which turns it into a
        // surface usable as a mask; Fill then stretches it to the portrait's real size.
        var fadeSurface = compositor.CreateVisualSurface();
        fadeSurface.SourceVisual = fadeVisual;
        fadeSurface.SourceSize = fadeVisual.Size;

        var fadeMask = compositor.CreateSurfaceBrush(fadeSurface);
        fadeMask.Stretch = CompositionStretch.Fill;

        var masked = compositor.CreateMaskBrush();
        masked.Source = art;
        masked.Mask = fadeMask;

        var maskedVisual = compositor.CreateSpriteVisual();
        // Sized from the current layout; later changes are applied by the SizeChanged handler
        // through _heroPortraitVisual.
        maskedVisual.Size = new Vector2((float)HeroPortraitSurface.ActualWidth, (float)HeroPortraitSurface.ActualHeight);
        maskedVisual.Brush = masked;
        _heroPortraitVisual = maskedVisual;
        ElementCompositionPreview.SetElementChildVisual(HeroPortraitSurface, maskedVisual);
        _heroVisualResources.AddRange([maskedVisual, masked, fadeMask, fadeSurface, fadeVisual, fade, art, surface]);
    }

    private void HeroPortraitSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_heroPortraitVisual != null)
        {
            _heroPortraitVisual.Size = new Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
        }
    }

    private void HeroPortraitSurface_Unloaded(object sender, RoutedEventArgs e)
    {
        // The visual is detached before disposal, and the field is nulled so that SizeChanged
        // cannot touch a disposed visual.
        ElementCompositionPreview.SetElementChildVisual(HeroPortraitSurface, null);
        _heroPortraitVisual = null;
        foreach (var resource in _heroVisualResources)
        {
            resource.Dispose();
        }

        // Clearing the list lets the next Loaded rebuild the portrait.
        _heroVisualResources.Clear();
    }
}
