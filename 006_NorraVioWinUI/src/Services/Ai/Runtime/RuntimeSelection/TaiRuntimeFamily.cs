/*
 * Translates TAI backend names, package metadata and legacy package IDs into the canonical
 * selector family strings below, and maps a family back to its backend name. Each Try method first
 * sets family to empty and returns true only when it assigned a non-empty family. On arm64 only
 * the CPU and Adreno families can result.
 */
using System;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>TAI's runtime family vocabulary. Aliases are normalized to selector family IDs.</summary>
public static class TaiRuntimeFamily
{
    // Canonical selector values. TAI aliases are normalized by the methods below.
    public const string Cpu = "llama.windows.x64.cpu";
    public const string Vulkan = "llama.windows.x64.vulkan";
    public const string Cuda12 = "llama.windows.x64.cuda12";
    public const string Cuda13 = "llama.windows.x64.cuda13";
    public const string Sycl = "llama.windows.x64.sycl";
    public const string Rocm = "llama.windows.x64.rocm";
    public const string ArmCpu = "llama.windows.arm64.cpu";
    public const string ArmAdreno = "llama.windows.arm64.opencl-adreno";
    /// <summary>
    /// Input is trimmed and lowercased; a null or unknown backend yields false. On arm64 only "cpu"
    /// maps, and "hip" and "rocm" both give Rocm. A bare "cuda" has no version and maps to nothing.
    /// </summary>
    public static bool TryFromBackend(string backend, string architecture, out string family)
    {
        family = string.Empty;
        bool arm = string.Equals(architecture, "arm64", StringComparison.OrdinalIgnoreCase);
        string normalized = backend?.Trim().ToLowerInvariant() ?? string.Empty;
        string selected = arm ? normalized == "cpu" ? ArmCpu : string.Empty : normalized switch { "cpu"=>Cpu, "vulkan"=>Vulkan, "cuda12"=>Cuda12, "cuda13"=>Cuda13, "sycl"=>Sycl, "hip" or "rocm"=>Rocm, _=>string.Empty };
        family = selected;
        return family.Length > 0;
    }
    /// <summary>
    /// GPU families are matched case-insensitively by suffix, and the Adreno family reports
    /// "opencl". CPU matches only by exact ordinal equality with the two constants, so an
    /// upper-case CPU family string returns null.
    /// </summary>
    public static string? Backend(string? family) => family?.EndsWith(".vulkan", StringComparison.OrdinalIgnoreCase) == true ? "vulkan" : family?.EndsWith(".cuda12", StringComparison.OrdinalIgnoreCase) == true ? "cuda12" : family?.EndsWith(".cuda13", StringComparison.OrdinalIgnoreCase) == true ? "cuda13" : family?.EndsWith(".sycl", StringComparison.OrdinalIgnoreCase) == true ? "sycl" : family?.EndsWith(".rocm", StringComparison.OrdinalIgnoreCase) == true ? "rocm" : family?.EndsWith(".opencl-adreno", StringComparison.OrdinalIgnoreCase) == true ? "opencl" : family == Cpu || family == ArmCpu ? "cpu" : null;

    public static bool TryFromPackageMetadata(string runtimeType, string backend, string os, string architecture, out string family)
    {
        family = string.Empty;
        // A non-Windows OS or a blank runtimeType fails at once.
        if (!string.Equals(os, "windows", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(runtimeType)) return false;
        var arm = string.Equals(architecture, "arm64", StringComparison.OrdinalIgnoreCase);
        // Substring checks run on the joined, lowercased runtimeType and backend, so a version
        // such as "cuda12" may come from either field.
        var value = (runtimeType + " " + backend).ToLowerInvariant();
        if (arm)
        {
            // Adreno needs both an adreno hint in the text and a backend of opencl or adreno.
            if (string.Equals(backend, "cpu", StringComparison.OrdinalIgnoreCase)) family = ArmCpu;
            else if (value.Contains("adreno") || runtimeType.Contains("opencl-adreno", StringComparison.OrdinalIgnoreCase))
                if (string.Equals(backend, "opencl", StringComparison.OrdinalIgnoreCase) || string.Equals(backend, "adreno", StringComparison.OrdinalIgnoreCase))
                    family = ArmAdreno;
            return family.Length > 0;
        }
        // cuda13 is tested before cuda12. A bare "cuda" or "opencl" backend without a version hint
        // returns false, and anything else is delegated to TryFromBackend, using runtimeType when
        // backend is null.
        if (value.Contains("cuda13")) family = Cuda13;
        else if (value.Contains("cuda12")) family = Cuda12;
        else if (string.Equals(backend, "cuda", StringComparison.OrdinalIgnoreCase)) return false;
        else if (string.Equals(backend, "opencl", StringComparison.OrdinalIgnoreCase)) return false;
        else return TryFromBackend(backend ?? runtimeType, architecture, out family);
        return true;
    }

    /// <summary>
    /// The order of the substring tests decides overlaps. For example, "llama-cuda12-vulkan" gives
    /// Cuda12 because cuda is checked before vulkan, and "cpu" is tested last on each branch.
    /// </summary>
    public static bool TryFromLegacyPackageId(string packageId, string architecture, out string family)
    {
        family = string.Empty;
        var value = packageId.ToLowerInvariant();
        if (string.Equals(architecture, "arm64", StringComparison.OrdinalIgnoreCase))
        {
            if (value.Contains("adreno") || value.Contains("opencl-adreno")) family = ArmAdreno;
            else if (value.Contains("cpu")) family = ArmCpu;
        }
        else if (value.Contains("cuda13")) family = Cuda13;
        else if (value.Contains("cuda12")) family = Cuda12;
        else if (value.Contains("vulkan")) family = Vulkan;
        else if (value.Contains("sycl")) family = Sycl;
        else if (value.Contains("rocm") || value.Contains("hip")) family = Rocm;
        else if (value.Contains("cpu")) family = Cpu;
        return family.Length > 0;
    }
}
