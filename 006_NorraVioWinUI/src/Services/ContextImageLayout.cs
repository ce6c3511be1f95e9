/*
 * Works out how a context image should be sized inside a viewport for a given display mode. Create
 * first checks that the image and viewport sizes are usable, then chooses one of two paths. Fit
 * and Fill return NaN sizes and a stretch mode, so the element follows the viewport. ActualSize
 * and Manual return explicit sizes with scrolling on. RecalculatesOnResize tells callers which
 * modes must call Create again when the viewport changes, and ModeAfterSliderChange makes a slider
 * edit switch to Manual.
 */
namespace NorraVio.WinUI.Services;

public readonly record struct ContextImageLayoutState(
    ContextImageDisplayMode Mode,
    PreviewImageStretchMode Stretch,
    double Width,
    double Height,
    bool UsesViewportDimensions,
    bool ClipToViewport,
    bool AllowScrolling,
    double ManualPercent,
    bool IsApplied,
    string SkippedReason);

public static class ContextImageLayoutCalculator
{
    /// <summary>
    /// Bounds for the manual zoom percent; Create clamps any requested percent into this range.
    /// </summary>
    public const double MinimumPercent = 25;
    public const double MaximumPercent = 200;
    public const double StepPercent = 25;

    public static ContextImageLayoutState Create(
        double naturalWidth,
        double naturalHeight,
        double viewportWidth,
        double viewportHeight,
        ContextImageDisplayMode mode,
        double manualPercent = 100)
    {
        // The image is checked before the viewport, so if both are missing the image reason is
        // reported. Bad sizes give a not-applied state instead of an exception.
        if (!Positive(naturalWidth) || !Positive(naturalHeight))
        {
            return Skipped(mode, manualPercent, "image dimensions unavailable");
        }

        if (!Positive(viewportWidth) || !Positive(viewportHeight))
        {
            return Skipped(mode, manualPercent, "viewport not measured");
        }

        // NaN width and height mean auto sizing by the viewport. Fill clips because UniformToFill
        // can overflow. The clamped manual percent is still carried along, so it is kept for a
        // later return to Manual.
        if (mode is ContextImageDisplayMode.Fit or ContextImageDisplayMode.Fill)
        {
            return new ContextImageLayoutState(
                mode,
                mode == ContextImageDisplayMode.Fit ? PreviewImageStretchMode.Uniform : PreviewImageStretchMode.UniformToFill,
                double.NaN,
                double.NaN,
                UsesViewportDimensions: true,
                ClipToViewport: mode == ContextImageDisplayMode.Fill,
                AllowScrolling: false,
                ManualPercent: Math.Clamp(manualPercent, MinimumPercent, MaximumPercent),
                IsApplied: true,
                SkippedReason: string.Empty);
        }

        // Example: Manual at 300 clamps to 200, so an 800x600 image becomes 1600x1200. ActualSize
        // ignores manualPercent, reports 100 and uses no stretch.
        var percent = mode == ContextImageDisplayMode.ActualSize ? 100 : Math.Clamp(manualPercent, MinimumPercent, MaximumPercent);
        var scale = percent / 100;
        return new ContextImageLayoutState(
            mode,
            mode == ContextImageDisplayMode.ActualSize ? PreviewImageStretchMode.None : PreviewImageStretchMode.Uniform,
            naturalWidth * scale,
            naturalHeight * scale,
            UsesViewportDimensions: false,
            ClipToViewport: false,
            AllowScrolling: true,
            ManualPercent: percent,
            IsApplied: true,
            SkippedReason: string.Empty);
    }

    public static ContextImageDisplayMode ModeAfterSliderChange()
    {
        return ContextImageDisplayMode.Manual;
    }

    public static bool RecalculatesOnResize(ContextImageDisplayMode mode)
    {
        return mode is ContextImageDisplayMode.Fit or ContextImageDisplayMode.Fill;
    }

    /// <summary>
    /// Returns zero size with IsApplied false. Here the percent is stored as given, without
    /// clamping.
    /// </summary>
    private static ContextImageLayoutState Skipped(ContextImageDisplayMode mode, double percent, string reason)
    {
        return new ContextImageLayoutState(
            mode,
            PreviewImageStretchMode.None,
            Width: 0,
            Height: 0,
            UsesViewportDimensions: false,
            ClipToViewport: false,
            AllowScrolling: false,
            percent,
            IsApplied: false,
            reason);
    }

    private static bool Positive(double value)
    {
        // Rejects zero, negatives, NaN and infinities, so every size used by Create is finite and
        // above zero.
        return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
