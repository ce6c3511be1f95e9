#pragma warning disable 1591

using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Views
{
    /// <summary>
    /// ShellPage.
    /// </summary>
    partial class ShellPage : global::Microsoft.UI.Xaml.Controls.Page
    {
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
