using System.Runtime.InteropServices;

namespace NorraVio.Tests.Support;

/// <summary>
/// Finds the executable (apphost) of a stand-in in stubs/: the test project builds each stand-in
/// through a ProjectReference without referencing its assembly, so its newest build is looked up
/// under stubs/NAME/bin, from the test assembly's folder upwards to the folder holding NorraVio.sln.
/// </summary>
public static class StandInExecutable
{
    public static string Find(string standInName)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "NorraVio.sln")))
        {
            directory = directory.Parent;
        }

        var bin = directory is null ? null : Path.Combine(directory.FullName, "stubs", standInName, "bin");
        var dll = bin is not null && Directory.Exists(bin)
            ? Directory.EnumerateFiles(bin, standInName + ".dll", SearchOption.AllDirectories).Select(path => new FileInfo(path)).OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (dll is null)
        {
            throw new FileNotFoundException($"stubs/{standInName} is not built; build tests/NorraVio.Tests (it builds the stand-ins).");
        }

        var executable = Path.Combine(dll.DirectoryName!, OperatingSystem.IsWindows() ? standInName + ".exe" : standInName);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException($"stubs/{standInName} has no executable next to " + dll.FullName, executable);
        }

        // The apphost finds the .NET runtime through DOTNET_ROOT when it is not in the default
        // place; the app's own launches inherit this process's environment.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_ROOT")))
        {
            Environment.SetEnvironmentVariable("DOTNET_ROOT", Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", "..")));
        }

        return executable;
    }
}
