using System.Security.Cryptography;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Key material for one export or import. Disposing clears the salts held here.
/// </summary>
public sealed class TeachingDataSourceMaterial : IDisposable
{
    public string DatabaseKeyHex { get; init; } = string.Empty;
    public byte[] PersistedPasswordSalt { get; init; } = [];
    public int PersistedPasswordVersion { get; init; }
    public byte[] SourcePasswordSalt { get; init; } = [];
    public int SourcePasswordVersion { get; init; }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(PersistedPasswordSalt);
        CryptographicOperations.ZeroMemory(SourcePasswordSalt);
    }
}
