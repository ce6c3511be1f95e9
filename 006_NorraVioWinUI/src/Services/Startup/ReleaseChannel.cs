/*
 * Defines the release channels: production and public beta.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum ReleaseChannel
{
    Production,
    PublicBeta
}
