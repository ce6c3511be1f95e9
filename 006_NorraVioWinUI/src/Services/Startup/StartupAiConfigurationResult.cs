namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Which local AI modules were configured from files already on the machine.
/// </summary>
public sealed record StartupAiConfigurationResult(bool TextConfigured, bool VisionConfigured, bool AudioConfigured);
