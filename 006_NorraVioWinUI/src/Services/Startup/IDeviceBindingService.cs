/*
 * Declares a single method that returns the device binding as a versioned string.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IDeviceBindingService
{
    string GetVersionedBinding();
}
