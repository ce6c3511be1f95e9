using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Startup;

/// <summary>
/// Builds the service provider the way App does on a fresh data folder and resolves every
/// registration whose construction needs no window or other WinUI object.
/// </summary>
public sealed class ServiceRegistryTests : IDisposable
{
    private const string DataRootSwitch = "NorraVio.IsolatedTestDataRoot";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "norravio-registry-" + Guid.NewGuid().ToString("N"));

    public ServiceRegistryTests() => AppContext.SetData(DataRootSwitch, _root);

    public void Dispose()
    {
        AppContext.SetData(DataRootSwitch, null);
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void EveryServiceWithoutAWinUiDependencyResolves()
    {
        var store = new ApplicationBootstrapStore(Path.Combine(_root, "Application", "application_state.sqlite"));
        Assert.Equal(BootstrapState.Ready, store.Initialize().State);
        var preparation = ApplicationStartupHost.Prepare(
            store, _root, DistributionState.DirectInstaller, "Stable", "1.0.0",
            Path.Combine(_root, "TeachingData", "solderenassistant.db"));
        Assert.True(preparation.DatabaseUsable);
        var services = new ServiceCollection();
        WinUIServiceRegistry.AddSoldeRenServices(services, preparation.TeachingDatabasePath, store, preparation.StartupEvidence);

        using var provider = services.BuildServiceProvider();
        var implementations = services
            .Where(descriptor => descriptor.ImplementationType is not null)
            .ToLookup(descriptor => descriptor.ServiceType, descriptor => descriptor.ImplementationType!);
        var failures = new List<string>();
        var resolved = 0;
        foreach (var serviceType in services.Select(descriptor => descriptor.ServiceType).Distinct())
        {
            if (serviceType.IsGenericTypeDefinition || NeedsWinUi(serviceType, implementations, []))
                continue;
            try
            {
                Assert.All(provider.GetServices(serviceType), Assert.NotNull);
                resolved++;
            }
            catch (Exception exception)
            {
                failures.Add($"{serviceType.FullName}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        Assert.Empty(failures);
        Assert.True(resolved > 100, $"only {resolved} services were resolved");
    }

    /// <summary>
    /// A type needs WinUI when it is a WinUI or WinRT type itself, or when the constructor the
    /// container would pick takes one, directly or through the registered implementation of a
    /// parameter.
    /// </summary>
    private static bool NeedsWinUi(Type type, ILookup<Type, Type> implementations, HashSet<Type> visiting)
    {
        if (IsWinUiType(type))
            return true;
        if (!visiting.Add(type))
            return false;
        var candidates = implementations.Contains(type) ? implementations[type] : [type];
        foreach (var candidate in candidates)
        {
            if (IsWinUiType(candidate))
                return true;
            if (candidate.IsInterface || candidate.IsAbstract)
                continue;
            var constructor = candidate.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor?.GetParameters().Any(parameter => NeedsWinUi(parameter.ParameterType, implementations, visiting)) == true)
                return true;
        }

        return false;
    }

    private static bool IsWinUiType(Type type)
    {
        for (var current = type; current is not null; current = current.BaseType)
        {
            var ns = current.Namespace ?? string.Empty;
            if (ns.StartsWith("Microsoft.UI", StringComparison.Ordinal) || ns.StartsWith("Windows.", StringComparison.Ordinal))
                return true;
        }

        return type.IsGenericType && type.GetGenericArguments().Any(IsWinUiType);
    }
}
