#pragma warning disable 1591

using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Views
{
    /// <summary>
    /// ShellPage.
    /// </summary>
    partial class ShellPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Shows a single-button dialog rooted in this page's XamlRoot; the page must be in the
        /// visual tree or ShowAsync fails.
        /// </summary>
        private async Task ShowMessageAsync(string title, string message)
        {
            ContentDialog dialog = new()
            {
                XamlRoot = XamlRoot,
                Title = title,
                Content = message,
                CloseButtonText = "Close",
            };

            // The result is discarded because the only button is Close.
            _ = await dialog.ShowAsync();
        }

        /// <summary>
        /// Available responsive command-bar overflow modes.
        /// </summary>
        private enum ShellCommandBarOverflowMode
        {
            /// <summary>
            /// The full command set fits comfortably.
            /// </summary>
            Full,

            /// <summary>
            /// Secondary write actions move into the overflow menu.
            /// </summary>
            Compact,

            /// <summary>
            /// Creation commands are condensed into a compact Add menu.
            /// </summary>
            Short,

            /// <summary>
            /// Only the search field, menu, and custom AI sparkle icon remain visible.
            /// </summary>
            Minimal,
        }
    }
}
