/*
 * Builds a machine identity record from a random key kept in a text file under the runtime store
 * folder, plus the OS version, a hashed CPU summary and the install location. Each call to
 * GetOrCreateIdentity reads the key file and creates it if it is missing or invalid. If file
 * access fails, it returns an unsaved key starting with "volatile-", which differs on every call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class LocalRuntimeMachineIdentityService : ILocalRuntimeMachineIdentityService
{
    /// <summary>
    /// Static, so every instance shares one lock and cannot race on the same key file.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _identityPath;

    public LocalRuntimeMachineIdentityService()
    {
        var root = LocalMachineRuntimeStore.GetDefaultStoreFolderPath();
        // Creating the folder here keeps the later key write from failing on a missing directory.
        Directory.CreateDirectory(root);
        _identityPath = Path.Combine(root, "machine_key.txt");
    }

    public LocalRuntimeMachineIdentity GetOrCreateIdentity()
    {
        var machineKey = ReadOrCreateMachineKey();
        var version = Environment.OSVersion.Version;
        // The CPU hash falls back to the process architecture when PROCESSOR_IDENTIFIER is unset.
        // The GPU hash is always empty.
        return new LocalRuntimeMachineIdentity
        {
            MachineKey = machineKey,
            OsFamily = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : Environment.OSVersion.Platform.ToString(),
            OsVersionMajorMinor = $"{version.Major}.{version.Minor}",
            CpuSummaryHash = Hash(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString()),
            GpuSummaryHash = string.Empty,
            AppInstallKind = AppContext.BaseDirectory.Contains(ApplicationDataPaths.RootDirectory, StringComparison.OrdinalIgnoreCase) ? "LocalAppData" : "Desktop"
        };
    }

    private string ReadOrCreateMachineKey()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(_identityPath))
                {
                    var existing = File.ReadAllText(_identityPath).Trim();
                    // Unparseable content is overwritten with a fresh key, which changes the
                    // identity.
                    if (Guid.TryParse(existing, out _))
                    {
                        return existing;
                    }
                }

                var generated = Guid.NewGuid().ToString("N");
                File.WriteAllText(_identityPath, generated);
                return generated;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return "volatile-" + Guid.NewGuid().ToString("N");
            }
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, and null hashes like an empty string.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
}
