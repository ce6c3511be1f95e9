/*
 * Holds one process-wide service provider; Initialize must run before GetRequiredService, which
 * treats the stored provider as non-null.
 */
using Microsoft.Extensions.DependencyInjection;

namespace NorraVio.WinUI.Composition;

public static class WinUIAppServices
{
    private static IServiceProvider? _services;

    public static void Initialize(IServiceProvider services)
    {
        _services = services;
    }

    public static T GetRequiredService<T>()
    {
        return _services!.GetRequiredService<T>();
    }
}
