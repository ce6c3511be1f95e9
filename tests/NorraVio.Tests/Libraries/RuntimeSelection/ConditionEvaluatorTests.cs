using LocalInference.RuntimeSelection;
using Xunit;

namespace NorraVio.Tests.Libraries.RuntimeSelection;

public sealed class ConditionEvaluatorTests
{
    private static readonly ResolutionContext Context = new(
        new HostSnapshot(new OsSnapshot("windows", "10.0.22631", "22631"), "x64", "x64", 32L << 30, null, new CpuSnapshot("GenuineIntel", "x64", "6", "154", "Intel Core", ["avx2"])),
        new ComputeDeviceSnapshot("gpu0", "gpu", "nvidia", "10DE", "2684", "0", "GPU", "ada", false, 8L << 30, null, "560.94", new NvidiaDeviceFacts(8.9)),
        null, null, null, null, null,
        new Dictionary<string, object?> { ["limits"] = new Dictionary<string, object?> { ["maxGb"] = 8 } });

    [Theory]
    [InlineData("{'path':'device.nvidia.computeCapability','op':'gte','value':8.6}", true, null)]
    [InlineData("{'path':'host.os.version','op':'versionAtLeast','value':'10.0.22000'}", true, null)]
    [InlineData("{'path':'device.driverVersion','op':'semverSatisfies','value':'>=550 <560.90'}", false, null)]
    [InlineData("{'path':'host.cpu.instructionSets','op':'contains','value':'AVX2'}", true, null)]
    [InlineData("{'path':'device.vendor','op':'in','value':['amd','intel']}", false, null)]
    [InlineData("{'not':{'path':'device.vendor','op':'equals','value':'NVIDIA'}}", false, null)]
    [InlineData("{'path':'policy.limits.maxGb','op':'lte','value':16}", true, null)]
    [InlineData("{'path':'workload.contextTokens','op':'exists'}", false, null)]
    [InlineData("{'any':[]}", false, "InvalidCondition")]
    [InlineData("{'all':[{'path':'device.kind','op':'equals','value':'gpu'},{'path':'gpu.kind','op':'equals','value':'x'}]}", false, "UnknownPath")]
    [InlineData("{'path':'workload.contextTokens','op':'gt','value':1}", false, "MissingValue")]
    [InlineData("{'path':'device.vendor','op':'gt','value':3}", false, "WrongType")]
    public void Evaluate_ReportsMatchOrFailure(string json, bool matched, string? error)
    {
        var expression = RuntimeSelectionJson.Deserialize<ResolverConditionExpression>(json.Replace('\'', '"'));

        var result = new ConditionEvaluator().Evaluate(expression, Context);

        Assert.Equal((error is null, matched, error), (result.Succeeded, result.Matched, result.ErrorCode));
    }
}
