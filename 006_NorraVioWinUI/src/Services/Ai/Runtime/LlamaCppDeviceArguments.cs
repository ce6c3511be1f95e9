/*
 * Builds llama.cpp device arguments: "--device none" for CPU, or the given device followed by
 * "-ngl" and a layer count.
 */
using System.Globalization;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class LlamaCppDeviceArguments
{
    public static IReadOnlyList<string> Build(bool isCpu, string deviceId, int gpuLayers)
    {
        // A blank deviceId throws even when isCpu is true.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        var arguments = new List<string>
        {
            "--device",
            isCpu ? "none" : deviceId
        };

        if (!isCpu)
        {
            arguments.Add("-ngl");
            // Any negative count becomes "-1", so -5 gives "-1" and 12 gives "12".
            arguments.Add(gpuLayers < 0 ? "-1" : gpuLayers.ToString(CultureInfo.InvariantCulture));
        }

        return arguments;
    }
}
