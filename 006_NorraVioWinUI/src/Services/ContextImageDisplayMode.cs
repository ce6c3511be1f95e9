/*
 * Lists image display modes. PreviewImageDisplayMode has the same four members in the same order.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services;

public enum ContextImageDisplayMode
{
    Fit,
    Fill,
    ActualSize,
    Manual,
}
