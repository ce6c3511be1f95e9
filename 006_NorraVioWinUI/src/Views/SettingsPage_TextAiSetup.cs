/*
 * Holds static data for the page's AI setup flows: a window slot for setup windows, the step
 * titles for the language-model, vision and audio setups, and the subfolders expected in the model
 * library.
 */
using System.Collections.Generic;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI;
using DataPackageOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Being static, this slot is shared by every SettingsPage instance rather than kept per page.
    /// </summary>
    private static readonly LiveWindowSlot<Window> TextSetupWindows = new();
    private static readonly IReadOnlyList<string> LlmSetupSteps = new[] { "Installation mode", "Runtime and models", "Summary" };
    private static readonly IReadOnlyList<string> VisionSetupSteps = new[] { "Choose files", "Review pairing", "Verify pipeline" };
    private static readonly IReadOnlyList<string> AudioSetupSteps = new[] { "Manage Whisper files", "Verify and finish" };
    /// <summary>
    /// Each entry pairs a folder path that has a trailing slash with the same path without it. The
    /// label is empty for the three model folders and marks the last two as future use.
    /// </summary>
    private static readonly (string Directory, string Name, string Label)[] ExpectedModelLibrarySubfolders =
    {
        ("llm/", "llm", string.Empty),
        ("vision/", "vision", string.Empty),
        ("speech/whisper/", "speech/whisper", string.Empty),
        ("downloads/", "downloads", "future downloads"),
        ("manifests/", "manifests", "future manifests")
    };
}
