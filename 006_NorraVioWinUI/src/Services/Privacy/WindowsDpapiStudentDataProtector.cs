using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Protects vault keys with Windows DPAPI for the current user, so a key wrapped here can only be
/// unwrapped by the same Windows account. The fixed entropy binds the blobs to this purpose.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiStudentDataProtector : IStudentDataProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorraVio.StudentDataVault.v1");

    public byte[] Protect(ReadOnlySpan<byte> plaintext) =>
        ProtectedData.Protect(plaintext.ToArray(), Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(ReadOnlySpan<byte> ciphertext) =>
        ProtectedData.Unprotect(ciphertext.ToArray(), Entropy, DataProtectionScope.CurrentUser);
}
