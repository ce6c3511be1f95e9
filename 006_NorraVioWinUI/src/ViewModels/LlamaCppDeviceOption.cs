namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// One entry of the llama.cpp device picker: DeviceId is what gets stored ("auto", "none" or a
/// detected device's selection id), DisplayText is what the combo box shows.
/// </summary>
public sealed record LlamaCppDeviceOption(
    string DeviceId,
    string DisplayText,
    string Backend,
    string Description);
