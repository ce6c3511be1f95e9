/*
 * Defines display mode, stretch mode and alignment for a preview image. The display modes match
 * ContextImageDisplayMode in names and order.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public enum PreviewImageDisplayMode
{
    Fit,
    Fill,
    ActualSize,
    Manual,
}

public enum PreviewImageStretchMode
{
    None,
    Uniform,
    UniformToFill,
}

public enum PreviewImageAlignment
{
    Center,
    Stretch,
}
