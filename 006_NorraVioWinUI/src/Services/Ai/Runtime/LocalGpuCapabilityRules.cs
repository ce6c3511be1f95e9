/*
 * Maps a reported device name, optionally with a backend name, to one rule from a fixed table of
 * GPU and CPU capability rules. Match keeps rules whose backend list allows the backend and whose
 * name patterns match via WildcardMatches. It then picks the highest RelativeRank, breaking ties
 * by the rule's longest literal pattern. Discrete GPUs rank above integrated ones and CPU ranks
 * lowest, so a name caught by both a specific and a generic rule gets the higher-ranked rule.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Settable data for one device family. Every string and array defaults to empty rather than null.
/// </summary>
public sealed class LocalGpuCapabilityRule
{
    public string Id { get; set; } = string.Empty;

    public string[] NamePatterns { get; set; } = Array.Empty<string>();

    public string Vendor { get; set; } = string.Empty;

    public string DeviceClass { get; set; } = string.Empty;

    public string[] PreferredBackends { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Higher wins in Match. Discrete GPUs use 43,000 to 50,000, integrated ones 7,000 to 12,000,
    /// and CPU is negative.
    /// </summary>
    public int RelativeRank { get; set; }

    public string MemoryKind { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;
}

public static class LocalGpuCapabilityRules
{
    /// <summary>
    /// List order matters only when rank and longest-pattern length both tie, because LINQ ordering
    /// is stable.
    /// </summary>
    private static readonly IReadOnlyList<LocalGpuCapabilityRule> Rules =
    [
        new()
        {
            // Outranks the generic Radeon RX rule, 50,000 against 46,000. "AMD Radeon RX 7600S"
            // matches both, and this rule is returned.
            Id = "amd-radeon-rx-7600s-v0",
            NamePatterns = ["AMD Radeon RX 7600S", "Radeon RX 7600S"],
            Vendor = "AMD",
            DeviceClass = "DiscreteGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 50_000,
            MemoryKind = "Dedicated",
            Reason = "Prefer discrete AMD Radeon RX 7600S over integrated Radeon 780M for llama.cpp text and vision workloads.",
        },
        new()
        {
            Id = "amd-radeon-rx-v0",
            NamePatterns = ["AMD Radeon RX *", "Radeon RX *"],
            Vendor = "AMD",
            DeviceClass = "DiscreteGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 46_000,
            MemoryKind = "Dedicated",
            Reason = "AMD Radeon RX devices are discrete GPUs and should be preferred over integrated Radeon graphics.",
        },
        new()
        {
            Id = "nvidia-rtx-v0",
            NamePatterns = ["NVIDIA RTX *", "GeForce RTX *", "RTX *"],
            Vendor = "NVIDIA",
            DeviceClass = "DiscreteGpu",
            PreferredBackends = ["CUDA", "Vulkan"],
            RelativeRank = 48_000,
            MemoryKind = "Dedicated",
            Reason = "NVIDIA RTX devices are discrete GPUs; CUDA is preferred when available.",
        },
        new()
        {
            Id = "nvidia-gtx-v0",
            NamePatterns = ["NVIDIA GTX *", "GeForce GTX *", "GTX *"],
            Vendor = "NVIDIA",
            DeviceClass = "DiscreteGpu",
            PreferredBackends = ["CUDA", "Vulkan"],
            RelativeRank = 43_000,
            MemoryKind = "Dedicated",
            Reason = "NVIDIA GTX devices are discrete GPUs; CUDA is preferred when available.",
        },
        new()
        {
            Id = "amd-radeon-780m-v0",
            NamePatterns = ["AMD Radeon 780M Graphics", "AMD Radeon 780M", "Radeon 780M Graphics", "Radeon 780M"],
            Vendor = "AMD",
            DeviceClass = "IntegratedGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 12_000,
            MemoryKind = "UMA",
            Reason = "Radeon 780M is integrated graphics; use it as a fallback when a discrete GPU is unavailable or unhealthy.",
        },
        new()
        {
            Id = "amd-radeon-680m-v0",
            NamePatterns = ["AMD Radeon 680M Graphics", "AMD Radeon 680M", "Radeon 680M Graphics", "Radeon 680M"],
            Vendor = "AMD",
            DeviceClass = "IntegratedGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 11_000,
            MemoryKind = "UMA",
            Reason = "Radeon 680M is integrated graphics; prefer discrete GPUs first.",
        },
        new()
        {
            Id = "amd-radeon-660m-v0",
            NamePatterns = ["AMD Radeon 660M Graphics", "AMD Radeon 660M", "Radeon 660M Graphics", "Radeon 660M"],
            Vendor = "AMD",
            DeviceClass = "IntegratedGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 10_000,
            MemoryKind = "UMA",
            Reason = "Radeon 660M is integrated graphics; prefer discrete GPUs first.",
        },
        new()
        {
            Id = "intel-uhd-v0",
            NamePatterns = ["Intel UHD *", "UHD Graphics *"],
            Vendor = "Intel",
            DeviceClass = "IntegratedGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 7_000,
            MemoryKind = "Shared",
            Reason = "Intel UHD is integrated graphics and should be a fallback for llama.cpp GPU workloads.",
        },
        new()
        {
            Id = "intel-iris-v0",
            NamePatterns = ["Intel Iris *", "Iris Xe *"],
            Vendor = "Intel",
            DeviceClass = "IntegratedGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 8_000,
            MemoryKind = "Shared",
            Reason = "Intel Iris graphics are integrated GPUs and should be below discrete GPUs.",
        },
        new()
        {
            Id = "intel-xe-v0",
            NamePatterns = ["Intel Xe *", "Xe Graphics *"],
            Vendor = "Intel",
            DeviceClass = "IntegratedGpu",
            PreferredBackends = ["Vulkan"],
            RelativeRank = 8_000,
            MemoryKind = "Shared",
            Reason = "Intel Xe graphics are integrated GPUs and should be below discrete GPUs.",
        },
        new()
        {
            Id = "cpu-v0",
            NamePatterns = ["CPU", "CPU only", "none"],
            Vendor = "CPU",
            DeviceClass = "CPU",
            PreferredBackends = ["CPU"],
            RelativeRank = -10_000,
            MemoryKind = "System",
            Reason = "CPU is the final stable fallback.",
        },
    ];

    /// <summary>
    /// Returns null for a null or whitespace-only name, and also when no rule matches. A null or
    /// blank backend lets every rule through.
    /// </summary>
    public static LocalGpuCapabilityRule? Match(string? deviceName, string? backendKind)
    {
        var name = deviceName?.Trim() ?? string.Empty;
        var backend = backendKind?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return null;
        }

        // For "NVIDIA GeForce RTX 4070" with backend "CUDA", all AMD and Intel rules fail the
        // backend check first. nvidia-rtx-v0 passes through "GeForce RTX *" and is returned.
        return Rules
            .Where(rule => BackendMatches(rule, backend) && rule.NamePatterns.Any(pattern => WildcardMatches(name, pattern)))
            .OrderByDescending(rule => rule.RelativeRank)
            .ThenByDescending(rule => rule.NamePatterns.Max(pattern => pattern.Replace("*", string.Empty, StringComparison.Ordinal).Length))
            .FirstOrDefault();
    }

    /// <summary>
    /// A rule with no preferred backends accepts any backend. Otherwise case is ignored, so
    /// "vulkan" matches "Vulkan".
    /// </summary>
    private static bool BackendMatches(LocalGpuCapabilityRule rule, string backend)
    {
        return rule.PreferredBackends.Length == 0
            || string.IsNullOrWhiteSpace(backend)
            || rule.PreferredBackends.Any(candidate => string.Equals(candidate, backend, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive and anchored at neither end.
    /// </summary>
    private static bool WildcardMatches(string value, string pattern)
    {
        if (pattern.Length == 0)
        {
            return false;
        }

        // Without '*' the pattern only has to occur somewhere in the value, so "CPU" matches any
        // name containing "cpu" in any case.
        if (!pattern.Contains('*', StringComparison.Ordinal))
        {
            return value.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        }

        var cursor = 0;
        // Parts are trimmed and empty ones dropped, so "Intel UHD *" yields the single part "Intel
        // UHD". A pattern made only of '*' yields no parts and matches every name.
        foreach (var part in pattern.Split('*', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each part must start at or after the end of the previous part. "Intel(R) UHD
            // Graphics 620" fails "Intel UHD *" because "(R)" splits the words, but passes "UHD
            // Graphics *".
            var index = value.IndexOf(part, cursor, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }

            cursor = index + part.Length;
        }

        return true;
    }
}
