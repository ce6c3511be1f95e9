namespace NorraVio.WinUI.Services.Startup;

public sealed record ReleaseEndpointResolution(
    bool Success,
    Uri? Endpoint,
    ReleaseEndpointFailureCategory FailureCategory);
