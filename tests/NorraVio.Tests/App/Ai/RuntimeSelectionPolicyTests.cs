using LocalInference.RuntimeSelection;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;
using Xunit;

namespace NorraVio.Tests.App.Ai;

/// <summary>
/// The built-in runtime-selection policy files beside the app, read by the shadow
/// run, the headless Evidence command and the install recommendation. The Windows hardware probe
/// cannot run here, so the machine's facts come as the app's own hardware snapshot of an x64
/// Windows PC without a GPU.
/// </summary>
public sealed class RuntimeSelectionPolicyTests
{
    [Fact]
    public void BuiltInPolicyFilesLoadAndValidate()
    {
        using var app = new AppServices();

        var policy = app.Get<RuntimeSelectionPolicyProvider>().Load();

        Assert.Contains(policy.Resolver.Rules.SelectMany(x => x.Candidates), x => x.RuntimeFamilyId == TaiRuntimeFamily.Cpu);
    }

    [Fact]
    public async Task EvidenceCommandSucceedsAndWritesItsReport()
    {
        using var app = new AppServices(configure: CpuOnlyMachine);
        var startup = app.Get<AiRuntimeStartupService>();

        var result = await startup.RunDiagnosticCommandAsync(AiRuntimeStartupService.ParseDiagnosticCommand(["--runtime-selection-evidence"]));

        Assert.True(result.Success, $"{result.FailureStage} {result.ExceptionType} {result.Message}");
        Assert.True(File.Exists(result.OutputPath));
    }

    [Fact]
    public async Task CpuOnlyMachineIsRecommendedTheCpuRuntime()
    {
        using var app = new AppServices(configure: CpuOnlyMachine);

        var recommendation = await app.Get<RuntimeSelectionInstallRecommendationService>().EvaluateAsync([]);

        // No signed package is offered, so the CPU family can only come from the resolver's rules.
        Assert.Equal([TaiRuntimeFamily.Cpu], recommendation.RankedFamilies);
    }

    private static void CpuOnlyMachine(IServiceCollection services) => services.AddSingleton<IHardwareProbe>(new FixedHardwareProbe());

    private sealed class FixedHardwareProbe : IHardwareProbe
    {
        public ValueTask<HardwareSnapshot> CaptureAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(new HardwareSnapshot(
            1, "cpu-only", DateTimeOffset.UtcNow,
            new HostSnapshot(new OsSnapshot("windows", "10.0.22631", "22631"), "x64", "x64", 16L << 30, 8L << 30,
                new CpuSnapshot("GenuineIntel", "x64", "6", "154", "Intel Core", ["sse2", "avx2"])),
            []));
    }
}
