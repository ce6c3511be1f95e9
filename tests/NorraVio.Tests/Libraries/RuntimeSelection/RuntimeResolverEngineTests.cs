/*
 * Checks which runtime candidate the resolver engine reports as current and optimal for a fixed
 * Windows host and one GPU device. Each test builds a resolver document with a host CPU rule and
 * an NVIDIA CUDA rule, optionally adds one extra rule or an override, and runs it through an
 * engine backed by in-memory inventory, package and health maps.
 */
using System.Text.Json;
using LocalInference.RuntimeSelection;
using Xunit;

namespace NorraVio.Tests.Libraries.RuntimeSelection;

public sealed class RuntimeResolverEngineTests
{
    private static readonly HostSnapshot Host = new(new OsSnapshot("windows", "10.0.22631", "22631"), "x64", "x64", 32L << 30, 16L << 30,
        new CpuSnapshot("GenuineIntel", "x64", "6", "154", "Intel Core", ["avx2"]));

    /// <summary>
    /// Each row gives the device vendor, its one backend interface, whether llama-cuda is installed
    /// and the unknown-hardware mode, then the expected status, current and optimal ids and
    /// rejection code. A CUDA interface with CUDA installed is ready-optimal on cuda. With only
    /// vulkan, cuda is rejected as BACKEND.NOT_AVAILABLE and cpu is current and optimal. AMD
    /// matches no device rule. Without CUDA installed, cuda stays optimal while cpu is current.
    /// skipUnknownHardware leaves cpu for both.
    /// </summary>
    [Theory]
    [InlineData("nvidia", "cuda", true, "allowGenericRules", "ready-optimal", "cuda", "cuda", null)]
    [InlineData("nvidia", "vulkan", true, "allowGenericRules", "verification-required", "cpu", "cpu", "BACKEND.NOT_AVAILABLE")]
    [InlineData("amd", "cuda", true, "allowGenericRules", "verification-required", "cpu", "cpu", null)]
    [InlineData("nvidia", "cuda", false, "allowGenericRules", "ready-suboptimal", "cpu", "cuda", null)]
    [InlineData("nvidia", "cuda", true, "skipUnknownHardware", "verification-required", "cpu", "cpu", null)]
    public async Task Resolve_PicksRuntimeForDevice(string vendor, string backend, bool cudaInstalled, string unknownHardware, string status, string current, string optimal, string? rejection)
    {
        // Device writes the vendor in lower case while the nvidia rule tests for NVIDIA, so the
        // cuda rows expect the equals condition to match regardless of case.
        var result = await ResolveAsync(Device(vendor, backend), cudaInstalled, unknownHardware);

        Assert.Equal((status, current, optimal), (result.Status, result.CurrentSelection?.CandidateId, result.OptimalSelection?.CandidateId));
        // SingleOrDefault gives null when nothing was rejected, matching the null rows, and throws
        // if more than one candidate was. Single requires exactly one reason code.
        Assert.Equal(rejection, result.RejectedCandidates.SingleOrDefault()?.ReasonCodes.Single());
    }

    [Fact]
    public async Task Resolve_RuleConditionThatCannotBeEvaluated_IsRejected()
    {
        // A host rule cannot read device facts, so its condition fails instead of matching.
        var broken = new RuntimeResolverRule("broken", "host", 5, Leaf("device.vendor", "nvidia"), [Cpu]);

        // The broken rule joins the two base rules. The test expects it to be the only rejected
        // candidate while the nvidia rule still yields cuda as optimal.
        var result = await ResolveAsync(Device("nvidia", "cuda"), extra: broken);

        var rejected = Assert.Single(result.RejectedCandidates);
        Assert.Equal(("broken", "CONDITION.EVALUATION_FAILED"), (rejected.CandidateId, rejected.ReasonCodes.Single()));
        Assert.Equal("cuda", result.OptimalSelection.CandidateId);
    }

    [Fact]
    public async Task Resolve_DemoteOverride_DemotesTheCandidateOfEveryRuleThatEmitsIt()
    {
        // A second device rule emits the CUDA candidate again, so it exists twice until dedup.
        var again = new RuntimeResolverRule("nvidia-again", "device", 10, Leaf("device.vendor", "NVIDIA"),
            [new RuntimeCandidateDefinition("cuda", "currentDevice", "cuda12", "llama-cuda", 10, "supported", "allowed")]);
        // The condition tests the host architecture for x64, which the shared Host satisfies. The
        // action targets candidates by backend family cuda12 rather than by id, and both the
        // nvidia and nvidia-again candidates carry it.
        var demote = new RuntimeOverride("demote-cuda", 0, Leaf("host.processArchitecture", "x64"), [new RuntimeOverrideAction("demoteCandidate", BackendFamily: "cuda12")]);
        var overrides = new RuntimeOverridesDocument(1, "overrides", "llm", "1", "active", null, [], [demote]);
        var snapshot = new HardwareSnapshot(1, "snapshot", DateTimeOffset.UnixEpoch, Host, [Device("nvidia", "cuda")]);

        var result = await Engine(true).ResolveAsync(new RuntimeResolutionRequest(snapshot, Capabilities(), Resolver("allowGenericRules", again), overrides));

        Assert.Equal("cpu", result.OptimalSelection?.CandidateId);
    }

    [Fact]
    public async Task Resolve_UnsupportedSchemaVersion_Throws()
    {
        var snapshot = new HardwareSnapshot(2, "s", DateTimeOffset.UnixEpoch, Host, []);
        var request = new RuntimeResolutionRequest(snapshot, Capabilities(), Resolver("allowGenericRules"));

        await Assert.ThrowsAsync<UnsupportedSchemaVersionException>(() => Engine(true).ResolveAsync(request).AsTask());
    }

    private static readonly RuntimeCandidateDefinition Cpu = new("cpu", "host", "cpu", "llama-cpu", 100, "supported", "allowed");

    private static ResolverConditionExpression Leaf(string path, string value) =>
        new(path, "equals", JsonSerializer.SerializeToElement(value));

    private static ComputeDeviceSnapshot Device(string vendor, string backend) =>
        new("gpu0", "gpu", vendor, "10DE", "2684", "0", "GPU", "ada", false, 8L << 30, null, "560.94",
            Interfaces: [new BackendInterfaceSnapshot(backend, true)]);

    private static HardwareCapabilityMatchResult Capabilities() => new("registry", "1", [], [], []);

    /// <summary>
    /// The two base rules come first and any extra rules are spread after them. unknownHardware
    /// becomes the resolution contract's last field, which is how the theory switches modes.
    /// </summary>
    private static RuntimeResolverDocument Resolver(string unknownHardware, params RuntimeResolverRule[] extra) =>
        new(1, "resolver", "llm", "1", "active", null, "", new RuntimeApplicability(),
            new ResolutionContract("device", "all", "key", "higher", "lower", unknownHardware), [],
            [
                new RuntimeResolverRule("host-cpu", "host", 0, Leaf("host.processArchitecture", "x64"), [Cpu]),
                new RuntimeResolverRule("nvidia", "device", 10, Leaf("device.vendor", "NVIDIA"),
                    [new RuntimeCandidateDefinition("cuda", "currentDevice", "cuda12", "llama-cuda", 10, "supported", "allowed", Gates: [new RuntimeGate("backendAvailability")])]),
                .. extra
            ]);

    /// <summary>
    /// llama-cpu is always installed and llama-cuda only when cudaInstalled is true. Both packages
    /// are available, health is recorded only for llama-cuda, and the gates are backend
    /// availability and memory fit.
    /// </summary>
    private static RuntimeResolverEngine Engine(bool cudaInstalled) => new(
        new ConditionEvaluator(),
        new InMemoryRuntimeInventory(new Dictionary<string, RuntimeInventoryState> { ["llama-cpu"] = new(true), ["llama-cuda"] = new(cudaInstalled) }),
        new InMemoryPackageAvailabilityProvider(new Dictionary<string, PackageAvailability> { ["llama-cpu"] = new(true), ["llama-cuda"] = new(true) }),
        new InMemoryRuntimeHealthProvider(new Dictionary<string, RuntimeHealthState> { ["llama-cuda"] = new(true) }),
        new RuntimeCandidateGateEvaluator([new BackendAvailabilityGate(), new MemoryFitGate()]));

    private static async Task<SelectionResult> ResolveAsync(ComputeDeviceSnapshot device, bool cudaInstalled = true, string unknownHardware = "allowGenericRules", RuntimeResolverRule? extra = null)
    {
        var snapshot = new HardwareSnapshot(1, "snapshot", DateTimeOffset.UnixEpoch, Host, [device]);
        // The ternary keeps a null extra out of the rule list, which otherwise would gain a null
        // entry through the params parameter.
        var request = new RuntimeResolutionRequest(snapshot, Capabilities(), extra is null ? Resolver(unknownHardware) : Resolver(unknownHardware, extra));
        return await Engine(cudaInstalled).ResolveAsync(request);
    }
}
