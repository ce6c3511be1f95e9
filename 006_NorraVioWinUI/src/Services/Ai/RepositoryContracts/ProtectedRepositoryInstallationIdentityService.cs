using System.Security.Cryptography;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Keeps one ECDSA P-256 key per installation. The private key is stored under Application,
/// protected for the current Windows user (DPAPI), and is created on first use. Proof signatures
/// are fixed-width r||s over SHA-256, the form the broker and the offline proof check verify.
/// </summary>
public sealed class ProtectedRepositoryInstallationIdentityService : IRepositoryInstallationIdentityService
{
    private static readonly byte[] Entropy = "NorraVio.RepositoryInstallationIdentity.v1"u8.ToArray();
    private readonly string _keyPath;
    private readonly object _gate = new();
    private ECDsa? _key;

    public ProtectedRepositoryInstallationIdentityService()
        : this(Path.Combine(ApplicationDataPaths.ApplicationDirectory, "repository-installation-key.bin"))
    {
    }

    public ProtectedRepositoryInstallationIdentityService(string keyPath)
    {
        _keyPath = keyPath;
    }

    public RepositoryInstallationIdentity GetOrCreate()
        => new(Convert.ToBase64String(LoadOrCreateKey().ExportSubjectPublicKeyInfo()));

    public byte[] SignProofOfPossession(ReadOnlySpan<byte> challenge)
        => LoadOrCreateKey().SignData(challenge.ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    private ECDsa LoadOrCreateKey()
    {
        lock (_gate)
        {
            if (_key is not null)
            {
                return _key;
            }

            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            if (File.Exists(_keyPath))
            {
                var privateKey = Unprotect(File.ReadAllBytes(_keyPath));
                try
                {
                    key.ImportPkcs8PrivateKey(privateKey, out _);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(privateKey);
                }
            }
            else
            {
                var privateKey = key.ExportPkcs8PrivateKey();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
                    File.WriteAllBytes(_keyPath, Protect(privateKey));
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(privateKey);
                }
            }

            _key = key;
            return key;
        }
    }

    private static byte[] Protect(byte[] data)
        => OperatingSystem.IsWindows() ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser) : throw new PlatformNotSupportedException("The installation key needs Windows data protection.");

    private static byte[] Unprotect(byte[] data)
        => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser) : throw new PlatformNotSupportedException("The installation key needs Windows data protection.");
}
