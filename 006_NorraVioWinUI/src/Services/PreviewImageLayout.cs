/*
 * Turns an image's natural size, a viewport size, a display mode and an optional zoom percent into
 * an immutable layout record without touching any UI. An unusable natural size always yields a
 * skipped state. Fit and Fill also need a measured viewport, and they leave Width and Height as
 * NaN so stretching fills the space. Every other mode gets an explicit scaled size, centring and
 * scrolling. A skipped state has IsApplied false, zero sizes and a reason string.
 */
namespace NorraVio.WinUI.Services;

/// <summary>
/// Deterministic WinUI-native preview layout state. UI code owns measurement and
/// presentation; this value is the testable contract for display mode transitions.
/// </summary>
public readonly record struct PreviewImageLayoutState(
    PreviewImageDisplayMode DisplayMode,
    PreviewImageStretchMode Stretch,
    double NaturalWidth,
    double NaturalHeight,
    double ViewportWidth,
    double ViewportHeight,
    double Width,
    double Height,
    double MaxWidth,
    double MaxHeight,
    bool ClipToViewport,
    bool AllowScrolling,
    double ManualScale,
    PreviewImageAlignment HorizontalAlignment,
    PreviewImageAlignment VerticalAlignment,
    bool IsApplied,
    string SkippedReason);

public static class PreviewImageLayoutCalculator
{
    /// <summary>
    /// Manual percentages outside 25–200 are clamped into this range before they are divided by 100
    /// into a scale factor.
    /// </summary>
    public const double MinimumManualPercent = 25;
    public const double MaximumManualPercent = 200;
    public const double ManualStepPercent = 25;

    public static PreviewImageLayoutState Create(
        double naturalWidth,
        double naturalHeight,
        double viewportWidth,
        double viewportHeight,
        PreviewImageDisplayMode displayMode,
        double manualPercent = 100)
    {
        // The natural size is checked before the viewport, so when both are missing the reason
        // reported is "image dimensions unavailable".
        if (!IsPositiveFinite(naturalWidth) || !IsPositiveFinite(naturalHeight))
        {
            return Skipped(displayMode, naturalWidth, naturalHeight, viewportWidth, viewportHeight, "image dimensions unavailable");
        }

        // Fit maps to Uniform without clipping. Fill maps to UniformToFill with ClipToViewport
        // true, because filling overflows the viewport on one axis. Both set MaxWidth and
        // MaxHeight to the viewport size.
        if (displayMode is PreviewImageDisplayMode.Fit or PreviewImageDisplayMode.Fill)
        {
            if (!IsPositiveFinite(viewportWidth) || !IsPositiveFinite(viewportHeight))
            {
                return Skipped(displayMode, naturalWidth, naturalHeight, viewportWidth, viewportHeight, "viewport not measured");
            }

            // Keep Width/Height unset: WinUI expands stretched dimensions to the
            // exact available viewport. Captioned Grids, scrollbars, and pixel
            // estimates must not leave measured pixel bounds that snap layout
            // to the next Fit/Fill transition.
            return new PreviewImageLayoutState(
                displayMode,
                displayMode == PreviewImageDisplayMode.Fit ? PreviewImageStretchMode.Uniform : PreviewImageStretchMode.UniformToFill,
                naturalWidth,
                naturalHeight,
                viewportWidth,
                viewportHeight,
                double.NaN,
                double.NaN,
                viewportWidth,
                viewportHeight,
                displayMode == PreviewImageDisplayMode.Fill,
                AllowScrolling: false,
                ManualScale: 1,
                PreviewImageAlignment.Stretch,
                PreviewImageAlignment.Stretch,
                IsApplied: true,
                SkippedReason: "");
        }

        // ActualSize ignores manualPercent and uses scale 1. For example, manualPercent 300 clamps
        // to 200 and gives scale 2, so an 800×600 image becomes 1600×1200. A manualPercent of 10
        // clamps to 25, giving scale 0.25 and a size of 200×150.
        double scale = displayMode == PreviewImageDisplayMode.ActualSize
            ? 1
            : Math.Clamp(manualPercent, MinimumManualPercent, MaximumManualPercent) / 100;

        // Manual uses Uniform stretch and ActualSize uses None, but both get an explicit size.
        // Infinite max bounds keep that size from being capped, and the image is centred with
        // scrolling and no clipping. The viewport is not validated on this path and is only passed
        // through.
        return new PreviewImageLayoutState(
            displayMode,
            displayMode == PreviewImageDisplayMode.Manual ? PreviewImageStretchMode.Uniform : PreviewImageStretchMode.None,
            naturalWidth,
            naturalHeight,
            viewportWidth,
            viewportHeight,
            naturalWidth * scale,
            naturalHeight * scale,
            double.PositiveInfinity,
            double.PositiveInfinity,
            ClipToViewport: false,
            AllowScrolling: true,
            ManualScale: scale,
            PreviewImageAlignment.Center,
            PreviewImageAlignment.Center,
            IsApplied: true,
            SkippedReason: "");
    }

    /// <summary>
    /// Returns the inputs unchanged alongside zero sizes, no stretch, scale 1 and IsApplied false,
    /// carrying the given reason.
    /// </summary>
    private static PreviewImageLayoutState Skipped(
        PreviewImageDisplayMode mode,
        double naturalWidth,
        double naturalHeight,
        double viewportWidth,
        double viewportHeight,
        string reason) =>
        new(
            mode,
            PreviewImageStretchMode.None,
            naturalWidth,
            naturalHeight,
            viewportWidth,
            viewportHeight,
            0,
            0,
            0,
            0,
            ClipToViewport: false,
            AllowScrolling: false,
            ManualScale: 1,
            PreviewImageAlignment.Center,
            PreviewImageAlignment.Center,
            IsApplied: false,
            SkippedReason: reason);

    /// <summary>
    /// Rejects zero, negative, NaN and infinite values.
    /// </summary>
    private static bool IsPositiveFinite(double value) =>
        value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
}
