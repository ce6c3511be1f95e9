/*
 * Builds the app's service collection on a data root that an AppContext value points at a temp
 * folder. It then checks resolution, the shipped trust anchors and one context flow through the
 * resolved services. WinUI-bound services are skipped by reflection. NeedsWinUi follows the
 * constructor the container would pick through registered implementations, CallsWinUi scans that
 * constructor's IL, and both judge types with IsWinUiType.
 */
using NorraVio.Tests.Support;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Ai.RepositoryV2;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Startup;

/// <summary>
/// Builds the service provider the way App does on a fresh data folder and resolves every
/// registration whose construction needs no window or other WinUI object.
/// </summary>
public sealed class ServiceRegistryTests : IDisposable
{
    /// <summary>
    /// Each instance sets this value to its own temp folder in the constructor and clears it in
    /// Dispose, so tests outside this class do not inherit the root.
    /// </summary>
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
        var services = AddServicesAsAppDoes();

        using var provider = services.BuildServiceProvider();
        // Factory and instance registrations carry no ImplementationType, so they drop out of this
        // lookup and NeedsWinUi inspects their service type itself.
        var implementations = services
            .Where(descriptor => descriptor.ImplementationType is not null)
            .ToLookup(descriptor => descriptor.ServiceType, descriptor => descriptor.ImplementationType!);
        var failures = new List<string>();
        var resolved = 0;
        foreach (var serviceType in services.Select(descriptor => descriptor.ServiceType).Distinct())
        {
            // Open generic definitions can't be resolved directly. IStudentDataProtector is
            // skipped because GetServices builds every registration of a type, not only the
            // pass-through one added last.
            if (serviceType.IsGenericTypeDefinition
                || NeedsWinUi(serviceType, implementations, [])
                || serviceType == typeof(IStudentDataProtector))
                continue;
            try
            {
                // A failure in any registration is caught and collected rather than stopping the
                // loop, so one run reports every broken service at once.
                Assert.All(provider.GetServices(serviceType), Assert.NotNull);
                resolved++;
            }
            catch (Exception exception)
            {
                failures.Add($"{serviceType.FullName}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        // Requiring more than 100 resolved types makes the test fail if the skip rules leave too
        // little to resolve.
        Assert.True(resolved > 100, $"only {resolved} services were resolved");
    }

    [Fact]
    public void ShippedRepositoryTrustAnchorsTrustNoKey()
    {
        using var provider = AddServicesAsAppDoes().BuildServiceProvider();

        // Asked for an Ed25519 key under a catalog key id, neither trust store resolves one, and
        // the out key comes back empty.
        Assert.False(provider.GetRequiredService<NorraVio.WinUI.Services.Ai.RepositoryContracts.IContractsRepositoryTrustStore>()
            .TryResolve("catalog-key", "Ed25519", 1, DateTimeOffset.UtcNow, out var publicKey));
        Assert.Empty(publicKey);
        Assert.False(provider.GetRequiredService<IAiRepositoryTrustStore>()
            .TryResolve("catalog-key", "Ed25519", DateTimeOffset.UtcNow, out _));
    }

    [Fact]
    public async Task QuickTeachingContext_CreatesTheTypedLevelsAndTheShellShowsThem()
    {
        using var provider = AddServicesAsAppDoes().BuildServiceProvider();
        provider.GetRequiredService<UserProfileRepository>().Insert(
            new UserProfile { Id = "teacher", DisplayName = "Teacher", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });

        var completion = await provider.GetRequiredService<QuickTeachingContextService>().CreateOrActivateAsync(
            new QuickTeachingContextRequest(null, "7b", "History", null, "Romans", "The republic", null, "The senate", null));

        // The service's message serves as the assert message, so a failed creation shows its
        // reason.
        Assert.True(completion.Context.Success, completion.Message);
        var shell = provider.GetRequiredService<ShellViewModel>();
        shell.RefreshContextLabels();
        Assert.Equal(("7b", "Romans", "The senate"), (shell.ClassroomContextLabel, shell.SequenceContextLabel, shell.LessonContextLabel));
    }

    private ServiceCollection AddServicesAsAppDoes()
    {
        var store = new ApplicationBootstrapStore(Path.Combine(_root, "Application", "application_state.sqlite"));
        Assert.Equal(BootstrapState.Ready, store.Initialize().State);
        var preparation = ApplicationStartupHost.Prepare(
            store, _root, DistributionState.DirectInstaller, "Stable", "1.0.0",
            Path.Combine(_root, "TeachingData", "solderenassistant.db"));
        Assert.True(preparation.DatabaseUsable);
        var services = new ServiceCollection();
        // The database path is the one Prepare settled on, so the registry opens the same file
        // that was checked as usable.
        WinUIServiceRegistry.AddSoldeRenServices(services, preparation.TeachingDatabasePath, store, preparation.StartupEvidence);
        // DPAPI exists only on Windows; the vault gets a pass-through protector here.
        services.AddSingleton<IStudentDataProtector, PassThroughStudentDataProtector>();
        return services;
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
        // visiting breaks cycles between constructor parameters: a type already on the walk counts
        // as not needing WinUI, and its first visit decides.
        if (!visiting.Add(type))
            return false;
        // When a type has several registered implementations, it needs WinUI if any one of them
        // does.
        var candidates = implementations.Contains(type) ? implementations[type] : [type];
        foreach (var candidate in candidates)
        {
            if (IsWinUiType(candidate))
                return true;
            // Interfaces and abstract classes have no constructor to inspect, so they are skipped.
            if (candidate.IsInterface || candidate.IsAbstract)
                continue;
            // The container prefers the constructor with the most parameters it can satisfy, and
            // taking the longest public one follows that choice.
            var constructor = candidate.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor is not null
                && (CallsWinUi(constructor) || constructor.GetParameters().Any(parameter => NeedsWinUi(parameter.ParameterType, implementations, visiting))))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Looks for a call or object creation of a WinUI or WinRT member in the constructor's own
    /// body, such as asking for the UI thread's dispatcher queue. Touching WinRT here loads a
    /// runtime module whose finalizer fails off Windows.
    /// </summary>
    private static bool CallsWinUi(ConstructorInfo constructor)
    {
        // A constructor without a method body yields an empty array, so the scan finds nothing and
        // returns false. The generic arguments let tokens from a generic declaring type resolve.
        var il = constructor.GetMethodBody()?.GetILAsByteArray() ?? [];
        var typeArguments = constructor.DeclaringType?.GetGenericArguments();
        // The loop steps one byte at a time rather than by instruction, so operand bytes are tried
        // as opcodes too, and the catch below drops tokens that don't resolve. i + 4 < length
        // keeps four token bytes after the opcode: with 5 bytes, only i = 0 runs and reads bytes 1
        // to 4.
        for (var i = 0; i + 4 < il.Length; i++)
        {
            // call, callvirt and newobj take a four-byte member token.
            if (il[i] is not (0x28 or 0x6F or 0x73))
                continue;
            try
            {
                if (constructor.Module.ResolveMember(BitConverter.ToInt32(il, i + 1), typeArguments, null)?.DeclaringType is { } type
                    && IsWinUiType(type))
                    return true;
            }
            catch (Exception exception) when (exception is ArgumentException or BadImageFormatException)
            {
            }
        }

        return false;
    }

    private static bool IsWinUiType(Type type)
    {
        // The walk covers the whole base-type chain, so a class derived from a WinUI type counts
        // as WinUI too.
        for (var current = type; current is not null; current = current.BaseType)
        {
            var ns = current.Namespace ?? string.Empty;
            if (ns.StartsWith("Microsoft.UI", StringComparison.Ordinal) || ns.StartsWith("Windows.", StringComparison.Ordinal))
                return true;
        }

        // A generic type counts through its type arguments, checked recursively, such as a list
        // whose element is a WinUI type.
        return type.IsGenericType && type.GetGenericArguments().Any(IsWinUiType);
    }
}
