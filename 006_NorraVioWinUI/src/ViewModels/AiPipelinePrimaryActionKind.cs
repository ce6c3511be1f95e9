/*
 * Enumerates the primary action an AI pipeline view can offer, including None.
 */
using Microsoft.UI.Xaml.Media;

namespace NorraVio.WinUI.ViewModels;

public enum AiPipelinePrimaryActionKind
{
    None,
    Install,
    Verify,
    OpenSettings,
    ComingLater
}
